/*
 * Lets the user type a server IP and, if it parses, makes it the only entry in
 * ConfigClass.availableServers before closing.
 */
using qualavex.agent.net.config;
using MahApps.Metro.Controls;
using System.Net;

using System.Windows;
using System.Windows.Controls;

namespace qualavex.agent.net.Views
{
    /// <summary>
    /// Interaction logic for ServerIP.xaml
    /// </summary>
    public partial class ServerIP : MetroWindow
    {
        public ServerIP()
        {
            InitializeComponent();
        }

        private void btnOK_Click(object sender, RoutedEventArgs e)
        {
            // Empty input gets the same message as bad input, and the window stays open.
            if (this.txtIPAddress.Text == "")
            {
                MessageBox.Show("Please provide a valid IP address.");
                return;
            }
            IPAddress ipAdd;
            bool isIpValid = IPAddress.TryParse(this.txtIPAddress.Text, out ipAdd);
            if (isIpValid)
            {
                ConfigClass.availableServers.Clear();
                ConfigClass.availableServers.Add(this.txtIPAddress.Text + " (" + this.txtIPAddress.Text + ")");
                this.Close();
                return;
            }
            else
            {
                MessageBox.Show("Please provide a valid IP address.");
                return;
            }            
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            // Cancel leaves availableServers unchanged.
            this.Close();
        }
    }
}
