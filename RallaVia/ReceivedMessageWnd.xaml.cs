/*
 * Code-behind for a WPF window whose constructor only loads the content defined in its XAML.
 */
using System.Windows;
using System.Windows.Controls;

namespace RallaVia
{
    /// <summary>
    /// ReceivedMessageWnd.xaml 的互動邏輯
    /// </summary>
    public partial class ReceivedMessageWnd : Window
    {
        public ReceivedMessageWnd()
        {
            InitializeComponent();
        }
    }
}
