/*
 * Wizard page code-behind whose constructor just loads the page's XAML layout.
 */
using System.Windows.Controls;

namespace qualavex.agent.net.SettingsWizard
{
    public partial class Page11_request : UserControl
    {
        public Page11_request()
        {
            InitializeComponent();
        }
    }
}
