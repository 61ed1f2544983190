/*
 * Wizard page code-behind; constructing it loads its XAML and nothing more.
 */
using System.Windows.Controls;

namespace qualavex.agent.net.SettingsWizard
{
    public partial class Page12_gpgpki : UserControl
    {
        public Page12_gpgpki()
        {
            InitializeComponent();
        }
    }
}
