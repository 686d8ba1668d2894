// Stand-in for the Extended WPF Toolkit's MessageBox (the package is not served here): only the
// overload that the control panel calls, handing on to WPF's own MessageBox.
using System.Windows;

namespace Xceed.Wpf.Toolkit
{
    public static class MessageBox
    {
        public static MessageBoxResult Show(Window owner, string messageText, string caption, MessageBoxButton button, MessageBoxImage icon)
        {
            return System.Windows.MessageBox.Show(owner, messageText, caption, button, icon);
        }
    }
}
