/*
 * Wizard page code-behind whose constructor only loads its XAML layout.
 */
using System.Windows.Controls;

namespace qualavex.agent.net.SettingsWizard
{
    public partial class Page5_install : UserControl
    {
        public Page5_install()
        {
            InitializeComponent();
        }
    }
}
