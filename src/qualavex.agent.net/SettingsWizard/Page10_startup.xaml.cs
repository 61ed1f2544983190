/*
 * Code-behind for a wizard page; the constructor only loads its XAML.
 */
using System.Windows.Controls;

namespace qualavex.agent.net.SettingsWizard
{
    public partial class Page10_startup : UserControl
    {
        public Page10_startup()
        {
            InitializeComponent();
        }
    }
}
