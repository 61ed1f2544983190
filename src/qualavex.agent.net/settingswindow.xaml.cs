/*
 * Code-behind for the settings window: a hyperlink click opens its target URI, and each download
 * radio button reports to the shared SettingsWindowListener singleton, setting one mode true and
 * the other false.
 */
using System.Windows;
using System.Windows.Documents;
using qualavex.agent.net.messaging;
using qualavex.agent.net.settings;

namespace qualavex.agent.net
{
    /// <summary>
    /// Interaction logic for settingswindow.xaml
    /// </summary>
    public partial class SettingsWindow
    {
        public SettingsWindow()
        {
            InitializeComponent();
        }

        private void Hyperlink_Click(object sender, RoutedEventArgs e)
        {
            // The NavigateUri string goes to Process.Start, so the system's default handler opens
            // it; Handled stops further routing.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(((Hyperlink)e.OriginalSource).NavigateUri.ToString()));
            e.Handled = true;
        }
        //keep the state of download auto and manual radio buttons
        //connect the listener
        private void rdDownloadManually_Checked(object sender, RoutedEventArgs e)
        {
            SettingsWindowListener.Instance.RadioDownloadManual(true);
            SettingsWindowListener.Instance.RadioDownloadAuto(false);
        }

        private void rdDownloads_Checked(object sender, RoutedEventArgs e)
        {
            SettingsWindowListener.Instance.RadioDownloadManual(false);
            SettingsWindowListener.Instance.RadioDownloadAuto(true);
            // Choosing automatic downloads restores the schedule combo box to the index saved in
            // UserSettings.cbSchedule.
            cbSchedules.SelectedIndex = UserSettings.cbSchedule;
        }
    }
}
