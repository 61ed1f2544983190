using System.Windows.Controls;

namespace qualavex.agent.net.SettingsWizard
{
    /// <summary>
    /// Interaction logic for Page1_introduction.xaml
    /// </summary>
    public partial class Page1_introduction : UserControl
    {
        /// <summary>
        /// Introduction page of the wizard; its XAML holds only an empty grid.
        /// </summary>
        public Page1_introduction()
        {
            InitializeComponent();
        }
    }
}
