/*
 * Backs the settings window and its Metro flyout variant with commands bound from the view, each
 * wired in the constructor to a private handler. Most handlers forward requests to the background
 * service through ConfigClass.client, either with sendMessage and no reply awaited, or with
 * requestReplyMessage waiting for a result. They then push results into singleton listeners and
 * open, hide or toggle windows held by WindowsHelper. App.Metro chooses between classic windows
 * and flyouts on the win8 window. Two bool properties track whether startup and desktop shortcuts
 * exist, creating or deleting them when set.
 */
#region

using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Windows;
using System.Windows.Forms;
using System.Windows.Input;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using qualavex.agent.net.config;
using qualavex.agent.net.helper;
using qualavex.agent.net.logging;
using qualavex.agent.net.messaging;
using qualavex.agent.net.settings;
using GalaSoft.MvvmLight.Messaging;
using qualavex.agent.net.Properties;
using IWshRuntimeLibrary;
using File = System.IO.File;
using Path = System.IO.Path;
using MessageBox = System.Windows.MessageBox;
using qualavex.agent.net.BrowserHelper;

#endregion

namespace qualavex.agent.net.mvvm.ViewModel
{
    public class SettingsWindowViewModel : ViewModelBase
    {
        /// <summary>
        /// Created on first read by GetBrowserClass and kept for this view model's life, so every
        /// remote folder browse reuses one instance.
        /// </summary>
        private BrowserClass _browserClass;

        /// <summary>
        /// selectedEvent and closeWindow are typed commands, so the view's event args pass through
        /// to their handlers.
        /// </summary>
        public SettingsWindowViewModel()
        {
            #region command links

            saveSettingsWindow = new RelayCommand(saveSettingsWindowEvent);
            cancelSettingsWindow = new RelayCommand(cancelSettingsWindowEvent);
            startupApp = new RelayCommand(chkStartupChecked);
            browseWindow = new RelayCommand(openBrowserWindow);
            settingsWindow = new RelayCommand(settingsWindowEvent);
            downloadEvent = new RelayCommand(downloadResultsEvent);
            showCollSite = new RelayCommand(showCollectionWebSite);
            aboutWindow = new RelayCommand(aboutWindowEvent);
            qualavexWebSiteLink = new RelayCommand(qualavexWebEvent);
            hideWindow = new RelayCommand(hideWindowEvent);
            selectedEvent = new RelayCommand<MouseButtonEventArgs>(s => getSelectedEvent(s));
            closeWindow = new RelayCommand<CancelEventArgs>((s) => windowClosing(s));
            viewLogs = new RelayCommand(viewLogsEvent);
            minimiseWindow = new RelayCommand(minimiseWindowEvent);
            viewResults = new RelayCommand(viewResultsEvent);
            btnBackup = new RelayCommand(btnBackupEvent);
            btnGenerateKeyPair = new RelayCommand(btnGenerateKeyPairEvent);
            btnSendKey = new RelayCommand(btnSendKeyEvent);
            btnChooseServer = new RelayCommand(btnChooseServerEvent);
            chkMetro = new RelayCommand(chkMetroEvent);
            chkDebugger = new RelayCommand(chkDebuggerEvent);
            btnReset = new RelayCommand(btnResetEvent);
            btnImport = new RelayCommand(btnImportEvent);
            #endregion

        }

        public ICommand saveSettingsWindow { get; private set; }
        public ICommand cancelSettingsWindow { get; private set; }
        public ICommand enableProxySettings { get; private set; }
        public ICommand startupApp { get; private set; }
        public ICommand browseWindow { get; private set; }
        public ICommand settingsWindow { get; private set; }
        public ICommand downloadEvent { get; private set; }
        public ICommand showCollSite { get; private set; }
        public ICommand aboutWindow { get; private set; }
        public ICommand qualavexWebSiteLink { get; private set; }
        public ICommand hideWindow { get; private set; }
        public ICommand selectedEvent { get; private set; }
        public ICommand closeWindow { get; private set; }
        public ICommand viewLogs { get; private set; }
        public ICommand minimiseWindow { get; private set; }
        public ICommand viewResults { get; private set; }
        public ICommand btnBackup { get; private set; }
        public ICommand btnSendKey { get; private set; }
        public ICommand btnGenerateKeyPair { get; private set; }
        public ICommand btnChooseServer { get; private set; }
        public ICommand chkMetro { get; private set; }
        public ICommand chkDebugger { get; private set; }
        public ICommand btnReset { get; private set; }
        public ICommand btnImport { get; private set; }
        #region Events

        private void btnImportEvent()
        {
            // No reply is awaited, so the message box confirms that the request was sent, not that
            // the import succeeded.
            ConfigClass.client.sendMessage("ImportFiles", "");
            MessageBox.Show("Files from: " + UserSettings.txtSavePath + " has been imported. You will see results/messages loaded in the next scheduled download.", "Import", MessageBoxButton.OK, MessageBoxImage.Asterisk);
        }

        private void btnResetEvent()
        {
            // Cancel is the default result, so only an explicit OK changes the stored settings.
            MessageBoxResult messageResult = MessageBox.Show("Are you sure you want to reset all your settings?\nYou will need to restart the application to take effect.", "Reset Settings", MessageBoxButton.OKCancel, MessageBoxImage.Warning, MessageBoxResult.Cancel);

            if (messageResult == MessageBoxResult.OK)
            {
                // Clears the stored server host and sets the setup flag in app config; as the
                // prompt says, this only takes effect after a restart.
                Helper.writeToAppConfig("cServerHost", "");
                Helper.writeToAppConfig("cSetup", true);
            }
        }

        private void chkDebuggerEvent()
        {
            SettingsWindowListener.Instance.Debugger = SettingsWindowListener.Instance.Debugger ? true : false;
            // Persists the listener's current Debugger flag under the "Debugger" key; the running
            // app is not reconfigured here, hence the restart notice.
            Helper.writeToAppConfig("Debugger", SettingsWindowListener.Instance.Debugger);

            MessageBox.Show("You must restart the application to take effect.", "Information", MessageBoxButton.OK, MessageBoxImage.Asterisk);
        }

        private void chkMetroEvent()
        {
            SettingsWindowListener.Instance.MetroTheme = SettingsWindowListener.Instance.MetroTheme ? true : false;
            // Same as the debugger handler, stored under the "Metro" key.
            Helper.writeToAppConfig("Metro", SettingsWindowListener.Instance.MetroTheme);

            MessageBox.Show("You must restart the application to take effect.", "Information", MessageBoxButton.OK, MessageBoxImage.Asterisk);
        }

        private void btnChooseServerEvent()
        {
            // Modal, so this handler blocks until the connection window closes.
            WindowsHelper.connectionWindow.ShowDialog();
        }

        private void btnSendKeyEvent()
        {
            try
            {
                // The reply is cast straight to bool; a null or non-bool reply throws, and the
                // catch shows the same error a false reply would.
                bool result = (bool)ConfigClass.client.requestReplyMessage("SendPublicKey", "");

                if (result)
                {
                    MessageBox.Show("Public Key has ben sent.", "Success", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                }
                else
                {
                    MessageBox.Show("Failed to send public key. See logs for further details.", "GPG Error", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
            catch (Exception ex)
            {
                EventLoggingClass.LogMsg("Failed to send public key: " + ex.Message + ": " + ex.StackTrace, "E", "C");

                MessageBox.Show("Failed to send public key. See logs for further details.", "GPG Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void btnGenerateKeyPairEvent()
        {
            try
            {
                bool result = (bool)ConfigClass.client.requestReplyMessage("GenerateKeyPair", "");

                if (result)
                {
                    // After a successful generation, asks the service again for the key id so the
                    // listener holds the new one.
                    SettingsWindowListener.Instance.GpgKeyIdSet(ConfigClass.client.requestReplyMessage("GetGPGKeyId", "").ToString());
                    MessageBox.Show("New Key Pair was successfully generated.", "Success", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                }
                else
                {
                    MessageBox.Show("Failed to generate new key pair. See logs for further details.", "GPG Error", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
            catch (Exception ex) 
            {
                EventLoggingClass.LogMsg("Failed to generate new key pair: " + ex.Message + ": " + ex.StackTrace, "E", "C");

                MessageBox.Show("Failed to generate new key pair. See logs for further details.", "GPG Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }

        }

        private void btnBackupEvent()
        {
            try
            {
                // Parsed from its string form, so "True" or "False" in any case works; any other
                // reply throws and is reported as a failed backup.
                bool success = bool.Parse(ConfigClass.client.requestReplyMessage("BackupDatabase", "").ToString());

                if (success)
                {
                    MessageBox.Show("Backup was successful. Backup file is stored in your installation folder:\nC:\\Program Files\\Lab Results Delivery\\Database\\Backups", "Backup success", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                }
                else
                {
                    MessageBox.Show("Unable to backup database. See log for details.", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
            catch (Exception ex)
            {
                // Unlike the key handlers, only the exception message is logged, without the stack
                // trace or third argument.
                EventLoggingClass.LogMsg("Unable to backup database: " + ex.Message, "E");
                MessageBox.Show("Unable to backup database. See log for details.", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }

        }

        private void minimiseWindowEvent()
        {
            // Records the hidden state in ConfigClass before hiding the status window.
            ConfigClass.showWindow = false;
            WindowsHelper.statusWindow.Hide();
        }

        private void viewResultsEvent()
        {
            // Clears the listener's search fields before the results window is shown.
            ViewResultListener.Instance.searchDesc = string.Empty;
            ViewResultListener.Instance.searchDob = string.Empty;
            ViewResultListener.Instance.searchfirstName = string.Empty;
            ViewResultListener.Instance.searchlastName = string.Empty;
            // A page size of 0 becomes 10; any other value set earlier is kept.
            if (ViewResultListener.Instance.maxDisplay == 0)
            {
                ViewResultListener.Instance.maxDisplay = 10;
            }
            ViewResultListener.Instance.TurnOnBusySpinner("Hidden");
            // Three blocking requests use the same command with different payloads; the two unread
            // counts get " unread" appended, so 5 shows as "5 unread", while the deleted count is
            // shown bare.
            ViewResultListener.Instance.ReceiveMessageUnreadCount(ConfigClass.client.requestReplyMessage("GetMessageCount", "GetMessageUnreadCount").ToString() + " unread");
            ViewResultListener.Instance.ReceiveResultUnreadCount(ConfigClass.client.requestReplyMessage("GetMessageCount", "GetResultUnreadCount").ToString() + " unread");
            ViewResultListener.Instance.ReceiveDeletedCount(ConfigClass.client.requestReplyMessage("GetMessageCount", "GetDeletedCount").ToString());
            // Setting the owner ties the results window to the status window, so it stays above it
            // and closes with it.
            WindowsHelper.ViewResultsWindow.Owner = WindowsHelper.statusWindow;
            WindowsHelper.ViewResultsWindow.Show();
        }

        private void viewLogsEvent()
        {
            var lw = (ViewLog_Win8)WindowsHelper.LogWindow;

            // Resets the shown log text to null and reloads the list of logs before the window
            // opens.
            ViewLogListener.Instance.ReceiveLogText(null);
            ViewLogListener.Instance.GetListOfLogs();
            WindowsHelper.LogWindow.Owner = WindowsHelper.statusWindow; ;
            WindowsHelper.LogWindow.Show();
        }

        private void windowClosing(CancelEventArgs s)
        {
            // In classic mode the close is cancelled and the window only hidden, so the same
            // instance can be shown again. In Metro mode closing is treated as quitting: the
            // shutdown flag is set, then the close prompt receives the event args.
            if (!App.Metro)
            {
                s.Cancel = true;
                WindowsHelper.settingsWindow.Hide();
            }
            else
            {
                ConfigClass.shutdown = true;

                Helper.closeApplicationPrompt(s);
            }
        }

        private void getSelectedEvent(MouseButtonEventArgs s)
        {
            EventLoggingClass.logViewer(s);
        }

        private void hideWindowEvent()
        {
            // Invokes the shared show/hide handler directly with null sender and args.
            qualavex.agent.net.config.ConfigClass.showWindowEvent(null, null);
        }

        private void qualavexWebEvent()
        {
            Process.Start("http://www.healthlab.example");
        }

        private void showCollectionWebSite()
        {
            // Process.Start opens the resource string with the shell's default handler.
            Process.Start(Resources.IMVSCOLLECTION);
        }

        private void settingsWindowEvent()
        {
            // Refreshes UserSettings, the GPG key id, the storage figures and the server name
            // shown before the settings appear.
            UserSettings.ResetSettings();
            SettingsWindowListener.Instance.GpgKeyIdSet(ConfigClass.client.requestReplyMessage("GetGPGKeyId", "").ToString());

            ViewResultListener.Instance.GetTotalNumbers();
            ViewResultListener.Instance.GetStorageCapacity();
            ViewResultListener.Instance.GetStorageLimit();
            ViewResultListener.Instance.GetStorageOn();
            ViewResultListener.Instance.GetDaysToKeepResults();
            MessageListener.Instance.ReceiveServerMessage(ConfigClass.fullServerIPandName);

            // Metro shows settings in flyout 0 of the win8 window and toggles it, so a second
            // click closes it; classic mode opens a modal dialog.
            if (App.Metro)
            {
                WindowsHelper.win8.Flyouts[0].IsOpen = !WindowsHelper.win8.Flyouts[0].IsOpen;
            }
            else
            {
                WindowsHelper.settingsWindow.ShowDialog();
            }
        }

        private void aboutWindowEvent()
        {
            // Toggles flyout 1 of the win8 window, the same way settings toggle flyout 0.
            WindowsHelper.win8.Flyouts[1].IsOpen = !WindowsHelper.win8.Flyouts[1].IsOpen;
        }

        /// <summary>
        /// Creates the BrowserClass on first read and returns that same instance on every later
        /// read.
        /// </summary>
        private BrowserClass GetBrowserClass
        {
            get
            {
                if (_browserClass == null)
                    _browserClass = new BrowserClass();

                return _browserClass;
            }
        }

        private void openBrowserWindow()
        {
            // When the server address is loopback or equals this machine's own address, a native
            // FolderBrowserDialog picks the path. Any other address uses the custom Browser window
            // with a tree built by BrowserClass.
            if (ConfigClass.serverIP == "127.0.0.1" || ConfigClass.serverIP == Helper.getLocalIPAddress())
            {
                var fbd = new FolderBrowserDialog();

                if (fbd.ShowDialog() == DialogResult.OK)
                {
                    // Only an OK result updates the save path, both in UserSettings and in the
                    // listener; cancelling leaves both unchanged.
                    UserSettings.txtSavePath = fbd.SelectedPath;
                    SettingsWindowListener.Instance.SavePath(UserSettings.txtSavePath);
                }
            }
            else
            {
                // The tree is built from the current save path, then the shared instance is
                // published through ConfigClass.browserClass.
                GetBrowserClass.SetTreeViewItems(UserSettings.txtSavePath);

                ConfigClass.browserClass = GetBrowserClass;

                var browser = (Browser)WindowsHelper.BrowserWindow;
                // Clearing first stops repeated opens from stacking trees; ListOfTrees is added as
                // one root item.
                browser.tvBrowser.Items.Clear();
                browser.tvBrowser.Items.Add(ConfigClass.browserClass.ListOfTrees);
                browser.tvBrowser.UpdateLayout();
                // The owner is the settings window in classic mode and the status window in Metro
                // mode.
                if (!App.Metro)
                {
                    browser.Owner = WindowsHelper.settingsWindow;
                }
                else
                {
                    browser.Owner = WindowsHelper.statusWindow;
                }

                WindowsHelper.BrowserWindow.ShowDialog();
            }
        }

        private void saveSettingsWindowEvent()
        {
            // Nothing happens unless the local settings save succeeds. After that, server settings
            // are saved with false passed, the view closes, and the storage settings are sent to
            // the service.
            if (UserSettings.SaveLocalSettings())
            {
                UserSettings.SaveServerSettings(false);
                if (!App.Metro)
                {
                    WindowsHelper.settingsWindow.Hide();
                }
                else
                {
                    WindowsHelper.win8.Flyouts[0].IsOpen = !WindowsHelper.win8.Flyouts[0].IsOpen;
                }
                DispatchInvokeHelper.setRecentEventList("Settings saved.");
                MessageListener.Instance.ReceiveSaveToPathMessage(UserSettings.txtSavePath);

                // dbStorageOn simply mirrors StorageOn.
                bool dbStorageOn = false;
                if (ViewResultListener.Instance.StorageOn)
                {
                    dbStorageOn = true;
                }
                // The days value read from the listener is normalised back into the listener
                // through SetDaysToKeepResults, but the raw read value is what gets sent.
                int daysToKeep = ViewResultListener.Instance.GetSaveDaysToKeepResults();
                ViewResultListener.Instance.DaysToKeepResults = ViewResultListener.Instance.SetDaysToKeepResults(daysToKeep);

                // The payload is "<bool>|<days>", so storage on with 30 days sends "True|30";
                // BroadcastSettings follows with an empty payload.
                ConfigClass.client.sendMessage("SaveDBSettings", dbStorageOn.ToString() + "|" + daysToKeep.ToString());
                ConfigClass.client.sendMessage("BroadcastSettings", "");
            }
        }

        private void cancelSettingsWindowEvent()
        {
            // Hides the classic window without saving anything.
            WindowsHelper.settingsWindow.Hide();
        }

        #endregion

        /// <summary>
        /// The _status flag records an explicit uncheck; while it is true, the getter no longer
        /// detects an existing shortcut.
        /// </summary>
        private bool _startupAppIsChecked = false;
        private bool _startupAppIsChecked_status = false;

        public bool startupAppIsChecked
        {
            get
            {
                var startupLocation = Environment.GetFolderPath(Environment.SpecialFolder.Startup) + "\\" + Resources.ApplicationName + ".lnk";

                // Until the user sets the value, the getter turns true when a startup-folder
                // shortcut named after the application has a non-empty target. For example, if the
                // shortcut is present and untouched, this reads true. If the user then unchecks,
                // the value is false and _status is true, so later reads stay false even while the
                // shortcut remains.
                if (_startupAppIsChecked == false && _startupAppIsChecked_status == false && Helper.GetShortcutTargetFile(startupLocation) != "")
                {
                    _startupAppIsChecked = true;
                }

                return _startupAppIsChecked;
            }
            set
            {
                _startupAppIsChecked = value;
                if (_startupAppIsChecked == true)
                {
                    _startupAppIsChecked_status = false;
                }
                else
                {
                    _startupAppIsChecked_status = true;
                }
                // chkStartupChecked reads the getter, which now returns the new value because
                // _status blocks re-detection after a false; true creates the shortcut and false
                // deletes it.
                chkStartupChecked();
                RaisePropertyChanged("startupAppIsChecked");
            }
        }

        private void chkStartupChecked()
        {
            // Also bound as the startupApp command, in which case it acts on whatever the getter
            // currently returns.
            if (startupAppIsChecked)
            {
                Helper.CreateShortcut("startup");
            }
            else
            {
                Helper.DeleteShortcuts(Resources.ApplicationName + ".lnk", "startup");
            }
        }

        private bool _desktopAppIsChecked = false;
        private bool _desktopAppIsChecked_status = false;

        public bool desktopAppIsChecked
        {
            get
            {
                var desktopLocation = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory) + "\\" + Resources.ApplicationName + ".lnk";

                // Same pattern as startupAppIsChecked, using the desktop directory and the
                // "desktop" shortcut kind.
                if (_desktopAppIsChecked == false && _desktopAppIsChecked_status == false && Helper.GetShortcutTargetFile(desktopLocation) != "")
                {
                    _desktopAppIsChecked = true;
                }

                return _desktopAppIsChecked;
            }
            set
            {
                _desktopAppIsChecked = value;
                if (_desktopAppIsChecked == true)
                {
                    _desktopAppIsChecked_status = false;
                }
                else
                {
                    _desktopAppIsChecked_status = true;
                }
                chkDesktopChecked();
                RaisePropertyChanged("desktopAppIsChecked");
            }
        }

        private void chkDesktopChecked()
        {
            if (desktopAppIsChecked)
            {
                Helper.CreateShortcut("desktop");
            }
            else
            {
                Helper.DeleteShortcuts(Resources.ApplicationName + ".lnk", "desktop");
            }
        }

        private void downloadResultsEvent()
        {
            // Starts a results download through ResultHelper.
            results.ResultHelper.getResults_win8();
        }

    }
}
