/*
 * Asks for a site password for the server currently set in ConfigClass, using ConfigClass.client
 * requests. A correct password refreshes the patient results, updates the server display on
 * WindowsHelper.winNorm, hides the settings and connection windows and closes with successClose
 * set. Every other close goes through Window_Closing into resetConnection, which restores the
 * default server, reconnects and hides the settings window. Cancel also brings back the status
 * window and reopens settings modally.
 */
using MahApps.Metro.Controls;
using System.Windows;
using System.Windows.Controls;

using System.ComponentModel;
using qualavex.agent.net.config;
using qualavex.agent.net.helper;
using System.Windows.Forms;
using qualavex.agent.net.messaging;

namespace qualavex.agent.net.Views
{
    /// <summary>
    /// Interaction logic for Login_nonWin8.xaml
    /// </summary>
    public partial class Login_nonWin8 : Window
    {
        /// <summary>
        /// Tells Window_Closing that the close follows a correct password, so no revert happens; it
        /// is reset there for the next close.
        /// </summary>
        private bool successClose = false;

        public Login_nonWin8()
        {
            InitializeComponent();
        }

        private void btnOK_Click(object sender, RoutedEventArgs e)
        {
            btnOK.IsEnabled = false;
            spinner1.Visibility = System.Windows.Visibility.Visible;
            lblConnecting.Visibility = System.Windows.Visibility.Visible;

            // An empty password stops here without sending anything to the server.
            if (txtPassword.Password == "")
            {
                System.Windows.MessageBox.Show("Password is required.", "Password", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
                spinner1.Visibility = System.Windows.Visibility.Hidden;
                lblConnecting.Visibility = System.Windows.Visibility.Hidden;
                btnOK.IsEnabled = true;
                return;
            }
            
            // check first if server has data
            bool hasConfig = bool.Parse(ConfigClass.client.requestReplyMessage("HasConfig", null).ToString());
            // bool.Parse throws unless the reply reads True or False. Closing here with
            // successClose false sends the app back to the default server.
            if (!hasConfig)
            {
                this.Close();
                return;
            }

            //try credentials
            bool chkPassword = bool.Parse(ConfigClass.client.requestReplyMessage("CheckPassword", txtPassword.Password).ToString());
            if (chkPassword)
            {
                // ask to save as default
                var result = System.Windows.MessageBox.Show("Do you want to save this as the default site login?", "Save Default Login", System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Question, System.Windows.MessageBoxResult.No);
                // Only a Yes answer writes the selected IP to cServerHost; the dialog's default
                // button is No.
                if (result == System.Windows.MessageBoxResult.Yes)
                    Helper.writeToAppConfig("cServerHost", ConfigClass.serverIP);

                // renew list of patient results
                ViewResultListener.Instance.ListOfPatientResults = null;
                ViewResultListener.Instance.GetPageCount("Result", true);
                // The list is cleared, the page count fetched and page 1 requested, in that order.
                ViewResultListener.Instance.GetListOfPatients(1);
                
                //update server ip display

                WindowsHelper.winNorm.txtServerIP.Text = Helper.trimText(ConfigClass.fullServerIPandName); WindowsHelper.winNorm.txtServerIP.ToolTip = ConfigClass.fullServerIPandName;
                WindowsHelper.settingsWindow.Hide();
                WindowsHelper.connectionWindow.Hide();
                // Set before Close below, since Window_Closing reads it during that call.
                successClose = true;

                // Unlike Login, only Hidden is checked here, so a Collapsed status window gets no
                // balloon.
                if (WindowsHelper.statusWindow.Visibility == System.Windows.Visibility.Hidden)
                    Helper.setBalloonNotificationTip("Contoso Labs Results Delivery", "Application has been minimised to system tray.", Hardcodet.Wpf.TaskbarNotification.BalloonIcon.Info, true);                

                this.Close();
                return;
           }
            else
            {
                System.Windows.MessageBox.Show("Incorrect password. Please try again.", "Incorrect Password", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
                spinner1.Visibility = System.Windows.Visibility.Hidden;
                lblConnecting.Visibility = System.Windows.Visibility.Hidden;
                btnOK.IsEnabled = true;
                return;
            }
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            // Close runs first, so Window_Closing reverts the connection and hides settings before
            // the windows below are shown.
            this.Close();
            WindowsHelper.statusWindow.Show();
            WindowsHelper.connectionWindow.Hide();
            // ShowDialog blocks this handler until the settings window closes, so Activate runs
            // only after that.
            WindowsHelper.settingsWindow.ShowDialog();
            WindowsHelper.settingsWindow.Activate();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            if (ConfigClass.serverStatus)
            {
                txtSiteCode.Text = ConfigClass.client.requestReplyMessage("GetConfigKeyValue", "siteCode").ToString();
            }
        }

        private void Window_Closing(object sender, CancelEventArgs e)
        {
            // Any close without a correct password falls through to the revert below.
            if (successClose)
            {
                ConfigClass.isSelectingDifferentServer = false;
                successClose = false;
                return;
            }

            //path "must logout" = server connected is other than default
            resetConnection();

            ConfigClass.shutdown = false;
        }

        /// <summary>
        /// Restores serverIP and fullServerIPandName from their temp copies, writes that IP back to
        /// cServerHost and replaces the client; isSelectingDifferentServer stays true until the
        /// end.
        /// </summary>
        private void resetConnection() // revert back to default server ip
        {
            ConfigClass.isSelectingDifferentServer = true;
            ConfigClass.serverIP = ConfigClass.tempServerIP;
            ConfigClass.fullServerIPandName = ConfigClass.tempFullServerIPandName;
            //write
            Helper.writeToAppConfig("cServerHost", ConfigClass.serverIP);
            //reconnect
            if (ConfigClass.client != null)
            {
                // gracefulDisconnect is true only for the disconnect call, and the client is
                // cleared before the new connection is made.
                ConfigClass.client.gracefulDisconnect = true;
                ConfigClass.client.disconnect();
                ConfigClass.client.gracefulDisconnect = false;
                ConfigClass.client = null;
            }
            Common.Server.connectServer(false, true);
            // Hides settings after reconnecting, which is also why Cancel must reopen it.
            WindowsHelper.settingsWindow.Hide();
            ConfigClass.isSelectingDifferentServer = false;
        }
    }
}
