/*
 * Stops the connection window from being destroyed: a close request is cancelled and the shared
 * instance held by WindowsHelper is hidden instead, so it can be shown again.
 */
using MahApps.Metro.Controls;
using System.Windows;
using System.Windows.Controls;

using System.ComponentModel;
using qualavex.agent.net.config;
using System.Windows.Forms;

namespace qualavex.agent.net
{
    /// <summary>
    /// Interaction logic for ConnectionWindow_nonWin8.xaml
    /// </summary>
    public partial class ConnectionWindow_nonWin8 : Window
    {
        public ConnectionWindow_nonWin8()
        {
            InitializeComponent();
        }

        protected override void OnClosing(CancelEventArgs e)
        {
            e.Cancel = true;
            WindowsHelper.connectionWindow.Hide();
        }
    }
}
