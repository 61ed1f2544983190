/*
 * Code-behind for a wizard page whose constructor only loads its XAML.
 */
using System.Windows.Controls;

namespace qualavex.agent.net.SettingsWizard
{
    public partial class Page2_agreement : UserControl
    {
        public Page2_agreement()
        {
            InitializeComponent();
        }
    }
}
