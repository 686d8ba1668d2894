using System.Windows;

namespace RallaVia.CustomWindow
{
    /// <summary>
    /// Tells that no suitable Java runtime is installed.
    /// </summary>
    public partial class JREAlarmWindow : Window
    {
        public JREAlarmWindow()
        {
            InitializeComponent();
        }
    }
}
