/*
 * Help window that shows the signed-in Windows account name and hides, rather than closes, when
 * asked to close.
 */
using System.Windows;
using System.Windows.Controls;
using MahApps.Metro.Controls;
using System.Security.Principal;
namespace qualavex.agent.net.Views
{
    /// <summary>
    /// Interaction logic for Help.xaml
    /// </summary>
    public partial class Help : MetroWindow
    {
        public Help()
        {
            InitializeComponent();

		    this.txtUserName.Text = WindowsIdentity.GetCurrent().Name;
        }

        private void MetroWindow_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            e.Cancel = true;
            this.Hide();
        }
    }
}
