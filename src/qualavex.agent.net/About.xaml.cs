/*
 * Shows version information: once loaded, it fills a label from the running assembly, and a
 * hyperlink click opens a fixed web page.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace qualavex.agent.net
{
    /// <summary>
    /// Interaction logic for About.xaml
    /// </summary>
    public partial class About : Window
    {
        public About()
        {
            InitializeComponent();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // The version string has all four parts, for example 1.2.0.0.
            lblVersion.Content = "Version: " + System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString();
        }

        private void Hyperlink_Click(object sender, RoutedEventArgs e)
        {
            System.Diagnostics.Process.Start("http://www.pathology-service.example");
        }
    }
}
