using System.Windows;
using System.Windows.Controls;

namespace RallaVia
{
    /// <summary>
    /// TransWindow.xaml에 대한 상호 작용 논리
    /// </summary>
    public partial class TransWindow : Window
    {
        /// <summary>
        /// Holds only an empty grid and has no behavior beyond loading its markup.
        /// </summary>
        public TransWindow()
        {
            InitializeComponent();
        }
    }
}
