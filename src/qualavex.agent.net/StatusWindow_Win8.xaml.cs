/*
 * Main status window for Windows 8, which can hand itself out as a plain Window through
 * IWindowsSwitcher. Its two radio-button handlers pass the chosen download mode to the shared
 * SettingsWindowListener, turning one mode on and the other off. Choosing automatic downloads also
 * restores the saved schedule into the schedule combo box.
 */
using System.Windows;
using System.Windows.Controls;
using System.Timers;
using qualavex.agent.net.settings;
using System.ServiceProcess;
using qualavex.agent.net.controls;
using Hardcodet.Wpf.TaskbarNotification;
using GalaSoft.MvvmLight.Messaging;
using qualavex.agent.net.messaging;
using MahApps.Metro.Controls;
using System.Windows.Threading;
using qualavex.agent.net.WindowsIntefaces;

namespace qualavex.agent.net
{   
    /// <summary>
    /// 
    /// Main windows to keep all info shown in Windows 8
    /// 
    /// </summary>
    public partial class StatusWindow_Win8 : MetroWindow,IWindowsSwitcher
    {
        

        /// <summary>
        /// Get this control as window
        /// </summary>
        /// <returns></returns>
        public System.Windows.Window getWindow()
        {
            return this;
        }

       
        public StatusWindow_Win8()
        {
            InitializeComponent();
        }

        #region Radio buttions
            private void rdDownloadManually_Checked(object sender, RoutedEventArgs e)
            {
                // Both flags are sent on each change, so the listener gets the full choice and not
                // just the newly checked option.
                SettingsWindowListener.Instance.RadioDownloadManual(true);
                SettingsWindowListener.Instance.RadioDownloadAuto(false);
            }

            private void rdDownloads_Checked(object sender, RoutedEventArgs e)
            {
                SettingsWindowListener.Instance.RadioDownloadManual(false);
                SettingsWindowListener.Instance.RadioDownloadAuto(true);
                // Only the automatic mode restores the stored schedule selection from
                // UserSettings.
                cbSchedules.SelectedIndex = UserSettings.cbSchedule;
            }

        #endregion
    }
}
