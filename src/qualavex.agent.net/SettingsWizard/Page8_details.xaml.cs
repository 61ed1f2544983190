/*
 * Wizard page code-behind; its constructor only loads the XAML layout.
 */
using System.Windows.Controls;

namespace qualavex.agent.net.SettingsWizard
{
    public partial class Page8_details : UserControl
    {
        public Page8_details()
        {
            InitializeComponent();
        }
    }
}
