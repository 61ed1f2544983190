/*
 * Asks for a site password for the server currently set in ConfigClass, sending requests through
 * ConfigClass.client. A correct password refreshes the patient results, updates the server display
 * on WindowsHelper.win8 and closes with successClose set. Any other close, including Cancel and a
 * server with no config, goes through Window_Closing into resetConnection, which restores the
 * saved default server and reconnects to it.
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
    /// Interaction logic for Login.xaml
    /// </summary>
    public partial class Login : MetroWindow
    {
        /// <summary>
        /// Set just before a successful close so Window_Closing skips the revert; it is cleared
        /// there so a later close of the same instance reverts.
        /// </summary>
        private bool successClose = false;

        public Login()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Every path that keeps the window open turns the button and spinner back, while the
        /// closing paths leave them as set.
        /// </summary>
        private void btnOK_Click(object sender, RoutedEventArgs e)
        {
            btnOK.IsEnabled = false;
            spinner1.Visibility = System.Windows.Visibility.Visible;
            lblConnecting.Visibility = System.Windows.Visibility.Visible;

            if (txtPassword.Password == "")
            {
                System.Windows.MessageBox.Show("Password is required.", "Password", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
                btnOK.IsEnabled = true;
                spinner1.Visibility = System.Windows.Visibility.Hidden;
                lblConnecting.Visibility = System.Windows.Visibility.Hidden;
                return;
            }

            // check first if server has data
            bool hasConfig = bool.Parse(ConfigClass.client.requestReplyMessage("HasConfig", null).ToString());
            // The reply goes through bool.Parse, which takes only True or False in any letter case
            // and throws on anything else. With no config, Close runs Window_Closing while
            // successClose is false, so the app reverts to the default server.
            if (!hasConfig)
            {
                this.Close();
                return;
            }

            //try credentials
            bool chkPassword = bool.Parse(ConfigClass.client.requestReplyMessage("CheckPassword", txtPassword.Password).ToString());
            // A correct password keeps the newly selected server; saving it to cServerHost is
            // optional, and the dialog's default button is No.
            if (chkPassword)
            {
                // ask to save as default
                var result = System.Windows.MessageBox.Show("Do you want to save this as the default site login?", "Save Default Login", System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Question, System.Windows.MessageBoxResult.No);
                if (result == System.Windows.MessageBoxResult.Yes)
                    Helper.writeToAppConfig("cServerHost", ConfigClass.serverIP);

                // renew list of patient results
                ViewResultListener.Instance.ListOfPatientResults = null;
                // The cached list is cleared before the page count is fetched and page 1 is
                // loaded, so the list starts again from the first page.
                ViewResultListener.Instance.GetPageCount("Result", true);
                ViewResultListener.Instance.GetListOfPatients(1);  
                     
                //update server ip display on flyout

                WindowsHelper.win8.txtServerIP.Text = Helper.trimText(ConfigClass.fullServerIPandName); WindowsHelper.win8.txtServerIP.ToolTip = ConfigClass.fullServerIPandName;
                // Flips the first flyout: an open one is closed and a closed one is opened.
                WindowsHelper.win8.Flyouts[0].IsOpen = !WindowsHelper.win8.Flyouts[0].IsOpen;
                WindowsHelper.connectionWindow.Hide();

                // The tray balloon is shown only when the status window is off screen.
                if (WindowsHelper.statusWindow.Visibility == System.Windows.Visibility.Collapsed || WindowsHelper.statusWindow.Visibility == System.Windows.Visibility.Hidden)
                    Helper.setBalloonNotificationTip("Contoso Labs Results Delivery", "Application has been minimised to system tray.", Hardcodet.Wpf.TaskbarNotification.BalloonIcon.Info, true);                

                // Must be set before Close, because Close raises Window_Closing, which reads it.
                successClose = true;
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
            this.Close();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            if (ConfigClass.serverStatus)
            {
               txtSiteCode.Text =  ConfigClass.client.requestReplyMessage("GetConfigKeyValue", "siteCode").ToString();
            }
        }

        /// <summary>
        /// Cancel, the title-bar button and the no-config path all land here with successClose
        /// false and revert the connection.
        /// </summary>
        private void Window_Closing(object sender, CancelEventArgs e)
        {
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
        /// isSelectingDifferentServer stays true for the whole switch and is false again when this
        /// returns.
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
                // gracefulDisconnect is raised only around disconnect, and the client reference is
                // dropped before Common.Server.connectServer runs.
                ConfigClass.client.gracefulDisconnect = true;
                ConfigClass.client.disconnect();
                ConfigClass.client.gracefulDisconnect = false;
                ConfigClass.client = null;
            }
            
            Common.Server.connectServer(false, true);
            ConfigClass.isSelectingDifferentServer = false;
        }
    }
}
