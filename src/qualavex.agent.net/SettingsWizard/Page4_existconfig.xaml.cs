/*
 * Code-behind for a wizard page; its constructor only loads the XAML.
 */
using System.Windows.Controls;

namespace qualavex.agent.net.SettingsWizard
{
    public partial class Page4_existconfig : UserControl
    {
        public Page4_existconfig()
        {
            InitializeComponent();
        }
    }
}
