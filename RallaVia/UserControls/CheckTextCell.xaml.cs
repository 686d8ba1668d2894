using System.Windows.Controls;

namespace RallaVia.UserControls
{
    /// <summary>
    /// One progress row of the update dialogs: a check box that only the code ticks.
    /// </summary>
    public partial class CheckTextCell : UserControl
    {
        public CheckTextCell()
        {
            InitializeComponent();
        }

        public bool? IsChecked
        {
            get { return checkBox.IsChecked; }
            set { checkBox.IsChecked = value; }
        }
    }
}
