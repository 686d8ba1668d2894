/*
 * Dialog that lets the user pick a mode with radio buttons; the caller reads SelectedMode after
 * ShowDialog returns true.
 */
using System.Windows;
using System.Windows.Controls;

namespace RallaVia
{
    public partial class StartWindow : Window
    {
        public int SelectedMode = 1;

        public StartWindow()
        {
            InitializeComponent();
        }

        private void btnLeft_Click(object sender, RoutedEventArgs e)
        {
            // Any state other than rb1 checked, including null, maps to mode 2.
            if (rb1.IsChecked == true)
            {
                SelectedMode = 1;
            }
            else
            {
                SelectedMode = 2;
            }
            this.DialogResult = true;
        }

        private void btnRight_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = false;
        }
    }
}
