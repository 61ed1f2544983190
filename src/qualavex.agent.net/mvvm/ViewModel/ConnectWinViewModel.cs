/*
 * Runs the server-connection window. It shows the discovered server list and lets the user pick an
 * entry or type an address. On connect it validates the address, switches the shared connection to
 * it and checks that the server has a configuration. Shared state lives in ConfigClass: before
 * switching, the current serverIP and fullServerIPandName are copied into their temp fields, so
 * revertConnection can restore them if the new server has no configuration. A finished switch
 * opens a login window or hides the windows to the tray, and IsChecked separately writes or clears
 * the cServerHost app-config entry.
 */
using System;
using System.Linq;
using System.Collections.ObjectModel;
using qualavex.agent.net.config;
using qualavex.agent.net.Common;
using qualavex.agent.net.controls;
using qualavex.agent.net.Views;
using qualavex.agent.net.helper;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using Hardcodet.Wpf.TaskbarNotification;
using qualavex.agent.net.Properties;
using System.Net;
using qualavex.agent.net.messaging;
using System.Windows;

namespace qualavex.agent.net.mvvm.ViewModel
{
    public class ConnectWinViewModel : ViewModelBase
    {
        #region variables

        /// <summary>
        /// The selection setter expects each entry to contain a '(' after its address text.
        /// </summary>
        private ObservableCollection<string> _serverList;
        private string _lbFoundServers_Selected = null;
        private string _serverText = null;
        private bool _isChecked = false;
        #endregion

        #region constructor

        public ConnectWinViewModel()
        {
            //ICommands
            GetListBoxContents = new RelayCommand(getAvailableServers, () => true);
            GetSelectedIndex = new RelayCommand(getSelectedIndex, () => true);
            SetServerText = new RelayCommand(setServerText, () => true);
            RefreshServerList = new RelayCommand(refreshList, () => true);
            ConnectServer = new RelayCommand(connServer, () => true);
            CheckedBox = new RelayCommand(isCheckBoxChecked, () => true);
            cancelConnWindow = new RelayCommand(cancelConnWindowEvent, () => true);
        }

        #endregion

        #region ICommands

        public System.Windows.Input.ICommand GetListBoxContents
        {
            get;
            private set;
        }
        public System.Windows.Input.ICommand GetSelectedIndex
        {
            get;
            private set;
        }
        public System.Windows.Input.ICommand SetServerText
        {
            get;
            private set;
        }
        public System.Windows.Input.ICommand RefreshServerList
        {
            get;
            private set;
        }
        public System.Windows.Input.ICommand ConnectServer
        {
            get;
            private set;
        }
        public System.Windows.Input.ICommand CheckedBox
        {
            get;
            private set;
        }
        public System.Windows.Input.ICommand cancelConnWindow
        {
            get;
            private set;
        }
        #endregion

        #region Commands

        /// <summary>
        /// While the status window is visible, closing only hides this window; otherwise the whole
        /// process exits with code 1.
        /// </summary>
        private void cancelConnWindowEvent()
        {
            if (WindowsHelper.statusWindow.Visibility == System.Windows.Visibility.Visible)
            {
                WindowsHelper.connectionWindow.Hide();
            }
            else
            {
                System.Environment.Exit(1);
            }
        }

        private void getAvailableServers()
        {
            // Assigns the shared collection instance itself, so later changes to
            // ConfigClass.availableServers reach the view without another assignment.
            ServerList = ConfigClass.availableServers;
        }

        public ObservableCollection<string> ServerList
        {
            get
            {
                return _serverList;
            }
            set
            {
                _serverList = value;
                RaisePropertyChanged("ServerList");
            }
        }

        public string lbFoundServers_Selected
        {
            get
            {
                return _lbFoundServers_Selected;
            }
            set
            {
                _lbFoundServers_Selected = value;

                if (value != null)
                {
                    string serverAlias = value.Substring(0, (value.IndexOf('(') - 1));
                    serverText = serverAlias;
                }

                RaisePropertyChanged("lbFoundServers_Selected");
            }
        }

        public void getSelectedIndex()
        {
            // Selects the first listed server, which through the setter also fills serverText with
            // its trimmed address.
            lbFoundServers_Selected = ServerList[0];
        }

        public string serverText
        {
            get
            {
                return _serverText;
            }
            set
            {
                _serverText = value;
                RaisePropertyChanged("serverText");
            }
        }

        public void setServerText()
        {
            // Copies the whole selected entry, name part included, unlike the selection setter,
            // which trims it.
            serverText = lbFoundServers_Selected;
        }

        private void refreshList()
        {
            // App.Metro decides which of the two window variants WindowsHelper.connectionWindow
            // holds, and the cast in each branch must match it.
            if (App.Metro)
            {
                ConnectionWindow connWindow;
                ConnectionWindowControl connControl;

                connWindow = (ConnectionWindow)WindowsHelper.connectionWindow;

                connControl = connWindow.ctlConnWindow;
                // Clearing ItemsSource first forces the list box to rebind, even when the same
                // collection instance is assigned again.
                connControl.lbFoundServers.ItemsSource = null;
                connControl.lbFoundServers.ItemsSource = ConfigClass.availableServers;
                connControl.UpdateLayout();
            }
            else
            {
                ConnectionWindow_nonWin8 connWindow;
                ConnectionWindowControl_nonWin8 connControl;

                connWindow = (ConnectionWindow_nonWin8)WindowsHelper.connectionWindow;

                connControl = connWindow.ctlConnWindow;
                connControl.lbFoundServers.ItemsSource = null;
                connControl.lbFoundServers.ItemsSource = ConfigClass.availableServers;
                connControl.UpdateLayout();
            }
        }

        private void connServer()
        {
            MessageListener.Instance.ReceiveMessage("Connecting ...");

            // A closed WPF window cannot be shown again, so a fresh splash replaces the old one.
            WindowsHelper.loadingSplash.Close();
            WindowsHelper.loadingSplash = new LoadingSplash();

            WindowsHelper.loadingSplash.Show();
            WindowsHelper.loadingSplash.Activate();

            // Set before any validation, so it is still true when the login branches below are
            // reached.
            ConfigClass.isSelectingDifferentServer = true;

            if (serverText == "")
            {
                // An empty entry restores serverIP from the saved temp value and stops. A null
                // serverText does not equal "" and instead fails the IP parse below.
                ConfigClass.serverIP = ConfigClass.tempServerIP;
                MessageBox.Show("Please select from available servers.", "Select available server", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                WindowsHelper.loadingSplash.Hide();
                return;
            }
            else
            {
                //check for valid ip-address
                IPAddress serverIPAddress;

                // Only literal IPv4 or IPv6 addresses pass, so host names are turned away here
                // before the ping check.
                if (!IPAddress.TryParse(serverText, out serverIPAddress))
                {
                    //no validA ip address. not continue.
                    WindowsHelper.loadingSplash.Hide();
                    MessageBox.Show("Please provide a valid IP address or select available server(s).", "Invalid Server IP", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                    return;
                }
                else
                {
                    //check if server is reachable by pinging to the server.
                    if (!Helper.PingHost(serverText))
                    {
                        WindowsHelper.loadingSplash.Hide();
                        MessageBox.Show(serverText + " is unreachable. Please check the server IP and try again.", "Server Unreachable", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                        return;
                    }
                }
            }

            // The current server is saved into the temp fields before being replaced, so
            // revertConnection can return to it.
            ConfigClass.tempServerIP = ConfigClass.serverIP;
            ConfigClass.tempFullServerIPandName = ConfigClass.fullServerIPandName;
            ConfigClass.serverIP = serverText;

            if (lbFoundServers_Selected != null)
            {
                ConfigClass.fullServerIPandName = lbFoundServers_Selected;

                //to make sure aliases also available for connection.
                if (!ConfigClass.fullServerIPandName.Contains(serverText))
                {
                    ConfigClass.fullServerIPandName = serverText;
                }
            }
            else
            {
                ConfigClass.fullServerIPandName = serverText;
            }

            //if client already connected, disconnect it first before trying to connect to new server
            if (ConfigClass.client != null)
            {
                //prevent the client to try to reconnect after forced disconnect from the server
                ConfigClass.client.gracefulDisconnect = true;

                // gracefulDisconnect is raised only around this call and reset afterwards. The
                // client is then set to null, and the connect call below must supply a new one.
                ConfigClass.client.disconnect();

                ConfigClass.client.gracefulDisconnect = false;
                ConfigClass.client = null;
            }

            //try connecting to new server.
            Server.connectServer(false, true);

            // Relies on Server.connectServer having assigned ConfigClass.client. The reply text
            // must parse as a boolean, otherwise Boolean.Parse throws.
            string hasConfigReply = ConfigClass.client.requestReplyMessage("HasConfig", null).ToString().ToLower();
            bool serverHasConfig = Boolean.Parse(hasConfigReply);

            if (serverHasConfig == false)
            {
                // A server without configuration is abandoned: the previous server is restored and
                // reconnected before the warning appears.
                revertConnection();
                MessageBox.Show("You cannot connect to a server which has no configurations.", "Warning", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                return;
            }

            // The login window for the current window variant is shown, owned by the settings or
            // status window when that one is visible, and the method returns.
            if (App.Metro == false && ConfigClass.isSelectingDifferentServer)  //fix to make sure application will prompt for logging after new connection is successful.
            {
                Login_nonWin8 windowLogin = new Login_nonWin8();

                if (WindowsHelper.settingsWindow != null)
                {
                    if (WindowsHelper.settingsWindow.Visibility == System.Windows.Visibility.Visible)
                    {
                        windowLogin.Owner = WindowsHelper.settingsWindow;
                    }
                }

                windowLogin.Show();

                return;
            }
            else if (App.Metro == true && ConfigClass.isSelectingDifferentServer)  //fix to make sure application will prompt for logging after new connection is successful.
            {
                Login windowLogin = new Login();

                if (WindowsHelper.statusWindow.Visibility == System.Windows.Visibility.Visible)
                {
                    windowLogin.Owner = WindowsHelper.statusWindow;
                }

                windowLogin.Show();

                return;
            }

            // Reached only if isSelectingDifferentServer was cleared during the calls above,
            // because this method set it to true; the windows then go to the tray.
            WindowsHelper.loadingSplash.Hide();
            WindowsHelper.connectionWindow.Hide();
            WindowsHelper.statusWindow.Hide();

            Helper.setBalloonNotificationTip("Medical Results Delivery", "Application has been minimised to system tray.", BalloonIcon.Info, true);
        }

        private void revertConnection()
        {
            ConfigClass.serverIP = ConfigClass.tempServerIP;
            ConfigClass.fullServerIPandName = ConfigClass.tempFullServerIPandName;
            // The restored address is written back to the cServerHost app-config entry before a
            // new connection to it is made.
            Helper.writeToAppConfig("cServerHost", ConfigClass.serverIP);

            Server.connectServer(false, true);

            // settingsWindow may be null, as in the login above.
            if (App.Metro == false && WindowsHelper.settingsWindow != null)
            {
                WindowsHelper.settingsWindow.Hide();
            }

            // Clearing the flag marks the server switch as finished.
            ConfigClass.isSelectingDifferentServer = false;
        }

        public bool IsChecked
        {
            get
            {
                return _isChecked;
            }
            set
            {
                _isChecked = value;
                // The check runs before PropertyChanged is raised and may re-enter this setter.
                isCheckBoxChecked();
                RaisePropertyChanged("IsChecked");
            }
        }

        private void isCheckBoxChecked()
        {
            if (IsChecked)
            {
                if (serverText != "" && serverText != null)
                {
                    Helper.writeToAppConfig("cServerHost", serverText);
                }
                else
                {
                    MessageBox.Show("Please select from available servers or type in the server ip or hostname.", "Select available server", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Asterisk);
                    // Re-enters the IsChecked setter with false, which runs the unchecked branch
                    // and clears a non-empty cServerHost. The outer setter then raises
                    // PropertyChanged with the value already false.
                    IsChecked = false;
                }
            }
            else
            {
                // Unchecking clears the saved host, skipping the write when the setting is already
                // empty.
                if (Settings.Default.cServerHost != "")
                {
                    Helper.writeToAppConfig("cServerHost", "");
                }
            }
        }
        #endregion
    }
}
