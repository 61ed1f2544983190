/*
 * Password gate popup for the settings wizard: the entered password goes to the connected client
 * as a CheckPassword request, and a reply of true moves the wizard to page 3 and closes the popup.
 * The isOK flag links the OK handler to the closing handler. Any other way of closing (Cancel or
 * the window's close button) resets the wizard to page 2 and tears down the client connection.
 */
using System.Windows;
using System.Windows.Controls;
using MahApps.Metro.Controls;

using qualavex.agent.net.config;
using qualavex.agent.net.messaging;

using Microsoft.Win32;

namespace qualavex.agent.net.Views
{
    /// <summary>
    /// Interaction logic for SettingsLogin.xaml
    /// </summary>
    public partial class SettingsLogin : MetroWindow
    {
        /// <summary>
        /// Becomes true only after a successful password check, so the closing handler then skips
        /// the reset and disconnect.
        /// </summary>
        private bool isOK = false;
        public SettingsLogin()
        {
            InitializeComponent();
        }

        private void btnOK_Click(object sender, RoutedEventArgs e)
        {
            // An empty password is rejected locally, without a round trip to the client.
            if (txtPassword.Password == "")
            {
                MessageBox.Show("Password is required.", "Password", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                return;
            }

            // check the password
            bool result = bool.Parse(ConfigClass.client.requestReplyMessage("CheckPassword", txtPassword.Password).ToString());

            // display next step or error message   
            if (result == true)
            {
                // enable the Next button            
                SettingsWizardListener.Instance.ReceiveNextButtonText("Finish");
                // clear the incorrect password message
                SettingsWizardListener.Instance.ReceiveConnectResults("");
                // display next page       
                WindowsHelper.SetupPageNo = 3;
                // The wizard's main window is cast to the Win8 type to reach its page transition
                // control, which shows the page stored at index 3.
                SettingsWizard.SettingsWizardMain_Win8 wizardWindow = (SettingsWizard.SettingsWizardMain_Win8)WindowsHelper.SettingsWizardMain;
                wizardWindow.pageTransitionControl.ShowPage(WindowsHelper.SetupPages[3]);
                // close this popup
                isOK = true;
                this.Close();
               
            }
            else
            {
                MessageBox.Show("Incorrect password. Please try again.", "Incorrect Password", MessageBoxButton.OK, MessageBoxImage.Asterisk);
            }
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            // Window_Closing also sets page 2 and disconnects, since isOK is still false here.
            WindowsHelper.SetupPageNo = 2;
            this.Close();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            if (ConfigClass.serverStatus)
            {
                txtSiteCode.Text = ConfigClass.client.requestReplyMessage("GetConfigKeyValue", "siteCode").ToString();                
            }
        }

        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // Null check lets a second close attempt skip teardown.
            if (!isOK)
            {
                WindowsHelper.SetupPageNo = 2;
                if (ConfigClass.client != null)
                {
                    // The graceful flag is raised only around disconnect and then cleared, and the
                    // client is nulled so later code sees no connection.
                    ConfigClass.client.gracefulDisconnect = true;
                    ConfigClass.client.disconnect();
                    ConfigClass.client.gracefulDisconnect = false;
                    ConfigClass.client = null;
                }
            }
        }
    }       
}
