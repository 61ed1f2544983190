/*
 * Window for connection details that is hidden rather than closed, so it can be shown again later
 * without creating a new one.
 */
using System.Windows;
using System.Windows.Controls;
using qualavex.agent.net.controls;
using System.ComponentModel;
using Hardcodet.Wpf.TaskbarNotification;
using GalaSoft.MvvmLight.Messaging;
using qualavex.agent.net.messaging;
using qualavex.agent.net.settings;
using MahApps.Metro.Controls;


namespace qualavex.agent.net
{
    /// <summary>
    /// Interaction logic for ConnectionWindow.xaml
    /// </summary>
    public partial class ConnectionWindow : MetroWindow
    {
        public ConnectionWindow()
        {
            InitializeComponent();
        }

        protected override void OnClosing(CancelEventArgs e)
        {
            // Cancelling the close keeps the window object alive, and the instance held by
            // WindowsHelper.connectionWindow is hidden instead, so the close button acts as hide.
            e.Cancel = true;
            WindowsHelper.connectionWindow.Hide();
        }
    }
}
