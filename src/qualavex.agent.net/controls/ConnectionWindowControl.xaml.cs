namespace qualavex.agent.net.controls
{
    using System.Windows;
    using System.Windows.Controls;

    using Microsoft.Win32;

    using qualavex.agent.net.messaging;
    using qualavex.agent.net.results;


    /// <summary>
    /// Interaction logic for ConnectionWindowControl.xaml
    /// </summary>
    public partial class ConnectionWindowControl : UserControl
    {
        public ConnectionWindowControl()
        {
            // Loads the XAML markup; elements named in the .xaml file stay null until this call.
            this.InitializeComponent();
        }
    }
}
