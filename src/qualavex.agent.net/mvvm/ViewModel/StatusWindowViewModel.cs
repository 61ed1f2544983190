/*
 * Backs the status window: each of the nine commands is a RelayCommand whose CanExecute always
 * returns true, and each forwards to a private handler. The handlers open or toggle other windows,
 * hide this one, start a download or pass events on. Before a window is shown, its handler fills
 * shared singleton listeners with values from synchronous ConfigClass.client request/reply calls,
 * so that filling must stay ahead of Show. Windows come from static WindowsHelper fields and are
 * owned by the status window. LastCheckMessage is the one bindable property.
 */
using System.Windows.Input;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using qualavex.agent.net.config;
using qualavex.agent.net.helper;
using qualavex.agent.net.logging;
using qualavex.agent.net.messaging;
using System.ComponentModel;
using System.Windows;
using qualavex.agent.net.results;
using qualavex.agent.net.settings;
using System.Windows.Controls;
using MahApps.Metro.Controls;
using System.Diagnostics;
using qualavex.agent.net.Properties;
namespace qualavex.agent.net.mvvm.ViewModel
{
    public class StatusWindowViewModel : ViewModelBase
    {
        /// <summary>
        /// Backing field for LastCheckMessage; it stays null until the setter first runs.
        /// </summary>
        private string _txtLastCheck;

        public ICommand showCollSite { get; private set; }
        public ICommand downloadEvent { get; private set; }
        public ICommand hideEvent { get; private set; }
        public ICommand settingsWindow { get; private set; }
        public ICommand viewLogs { get; private set; }
        public ICommand aboutWindow { get; private set; }
        public ICommand selectedEvent { get; private set; }
        public ICommand closeWindow { get; private set; }
        public ICommand viewResults { get; private set; }
        
        public StatusWindowViewModel()
        {
            showCollSite = new RelayCommand(
                () => { showCollectionWebSite(); },
                () => { return true; }
                );


            downloadEvent = new RelayCommand(
                () => { this.downloadResultsEvent(); },
                () => { return true; }
                );

            hideEvent = new RelayCommand(
                () => { this.hideWindowEvent(); },
                () => { return true; }
            );

            settingsWindow = new RelayCommand(
                () => { this.settingsWindowEvent(); },
                () => { return true; }
            );

            viewLogs = new RelayCommand(
                () => { this.viewLogsEvent(); },
                () => { return true; }
            );

            aboutWindow = new RelayCommand(
                () => { this.openAboutWindow(); },
                () => { return true; }
            );

            // The generic commands take the event arguments themselves as the command parameter
            // and pass them to their handlers unchanged.
            selectedEvent = new RelayCommand<System.Windows.Input.MouseButtonEventArgs>(
                 (s) => { this.getSelectedEvent(s); },
                 (s) => { return true; }
            );

            closeWindow = new RelayCommand<CancelEventArgs>(
                 (s) => { this.windowClosing(s); },
                 (s) => { return true; }
            );

            viewResults = new RelayCommand(
                () => { viewResultsEvent(); },
                () => { return true; }
            );
          
        }

        private void getSelectedEvent(MouseButtonEventArgs s)
        {
            EventLoggingClass.logViewer(s);
        }

        private void openAboutWindow()
        {
            // A new About window is built on each call and shown modally, so the status window is
            // blocked until it closes.
            About AboutWindow = new About();
            AboutWindow.Owner = WindowsHelper.statusWindow;
            AboutWindow.ShowDialog();
        }

        private void windowClosing(CancelEventArgs e)
        {
            // The shutdown flag is set before the prompt runs, so it is already true whatever the
            // user answers there.
            ConfigClass.shutdown = true;
            Helper.closeApplicationPrompt(e);
        }

        private void viewLogsEvent()
        {
            // Passing null clears the shown log text before the list of logs is loaded again.
            ViewLogListener.Instance.ReceiveLogText(null);
            ViewLogListener.Instance.GetListOfLogs();
            // Show is modeless, unlike the About dialog, so the status window stays usable while
            // the log window is open.
            WindowsHelper.LogWindow.Owner = WindowsHelper.statusWindow;
            WindowsHelper.LogWindow.Show();
        }

        private void viewResultsEvent()
        {
            // Clearing the four search fields makes the results window open with no filters
            // applied.
            ViewResultListener.Instance.searchDesc = "";
            ViewResultListener.Instance.searchDob = "";
            ViewResultListener.Instance.searchfirstName = "";
            ViewResultListener.Instance.searchlastName = "";

            // A zero page size counts as unset: 0 becomes 10, while a value such as 25 is kept.
            if (ViewResultListener.Instance.maxDisplay == 0)
            {
                ViewResultListener.Instance.maxDisplay = 10;
            }

            ViewResultListener.Instance.TurnOnBusySpinner("Hidden");
            // Three blocking request/reply calls fetch unread message, unread result and deleted
            // counts; the first two get a suffix, so 3 shows as "3 unread", while the deleted
            // count shows as the bare number.
            ViewResultListener.Instance.ReceiveMessageUnreadCount(ConfigClass.client.requestReplyMessage("GetMessageCount", "GetMessageUnreadCount").ToString() + " unread");            
            ViewResultListener.Instance.ReceiveResultUnreadCount(ConfigClass.client.requestReplyMessage("GetMessageCount", "GetResultUnreadCount").ToString() + " unread");
            ViewResultListener.Instance.ReceiveDeletedCount(ConfigClass.client.requestReplyMessage("GetMessageCount", "GetDeletedCount").ToString());            
            WindowsHelper.ViewResultsWindow.Owner = WindowsHelper.statusWindow;
            WindowsHelper.ViewResultsWindow.Show();
        }

        private void settingsWindowEvent()
        {
            // Settings are reset first, then the key id, totals, storage values, retention days
            // and server name are loaded before the settings view appears.
            UserSettings.ResetSettings();
            SettingsWindowListener.Instance.GpgKeyIdSet(ConfigClass.client.requestReplyMessage("GetGPGKeyId", "").ToString());
            ViewResultListener.Instance.GetTotalNumbers();
            ViewResultListener.Instance.GetStorageCapacity();
            ViewResultListener.Instance.GetStorageLimit();
            ViewResultListener.Instance.GetStorageOn();
            ViewResultListener.Instance.GetDaysToKeepResults();
            MessageListener.Instance.ReceiveServerMessage(ConfigClass.fullServerIPandName);

			if (App.Metro) // Metro App.
            {
                // In the Metro layout the first flyout is toggled, so a second click closes it;
                // otherwise the settings window opens modally.
                WindowsHelper.win8.Flyouts[0].IsOpen = !WindowsHelper.win8.Flyouts[0].IsOpen;
            }
            else
            {
                WindowsHelper.settingsWindow.ShowDialog();
            }
        }

        private void showCollectionWebSite()
        {
            // Starts the process named by the IMVSCOLLECTION resource string.
            System.Diagnostics.Process.Start(Resources.IMVSCOLLECTION);
        }

        private void hideWindowEvent()
        {
            // The flag is cleared and the window is only hidden, not closed, so it can be shown
            // again later.
            ConfigClass.showWindow = false;
            WindowsHelper.statusWindow.Hide();
        }

        private void downloadResultsEvent()
        {
            ResultHelper.getResults();
        }

        public string LastCheckMessage
        {
            get
            {
                return _txtLastCheck;
            }
            set
            {
                _txtLastCheck = value;
                // The name passed must match the property name exactly, or bindings will not
                // refresh.
                RaisePropertyChanged("LastCheckMessage");
            }
        }
    }
}
