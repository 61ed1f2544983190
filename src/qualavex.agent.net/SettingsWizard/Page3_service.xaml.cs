/*
 * Wizard page code-behind; the constructor loads its XAML layout only.
 */
using System.Windows.Controls;

namespace qualavex.agent.net.SettingsWizard
{
    public partial class Page3_service : UserControl
    {
        public Page3_service()
        {
            InitializeComponent();
        }
    }
}
