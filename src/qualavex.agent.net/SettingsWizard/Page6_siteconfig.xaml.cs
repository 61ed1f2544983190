/*
 * Wizard page whose password box copies each change into SettingsWindowListener's txtPassword.
 */
using System.Windows.Controls;

namespace qualavex.agent.net.SettingsWizard
{
    public partial class Page6_siteconfig : UserControl
    {
        public Page6_siteconfig()
        {
            InitializeComponent();
        }

        private void txtPassword_PasswordChanged(object sender, System.Windows.RoutedEventArgs e)
        {
            // PasswordBox.Password cannot be bound, so the value is copied here on every change.
            qualavex.agent.net.messaging.SettingsWindowListener.Instance.txtPassword = txtPassword.Password;
        }
    }
}
