/*
 * Wizard page code-behind whose constructor just loads its XAML layout.
 */
using System.Windows.Controls;

namespace qualavex.agent.net.SettingsWizard
{
    public partial class Page9_status : UserControl
    {
        public Page9_status()
        {
            InitializeComponent();
        }
    }
}
