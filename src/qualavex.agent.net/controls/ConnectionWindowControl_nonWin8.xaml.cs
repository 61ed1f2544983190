namespace qualavex.agent.net.controls
{
    using System.Windows;
    using System.Windows.Controls;

    using Microsoft.Win32;

    using qualavex.agent.net.messaging;
    using qualavex.agent.net.results;


    /// <summary>
    /// Interaction logic for ConnectionWindowControl_nonWin8.xaml
    /// </summary>
    public partial class ConnectionWindowControl_nonWin8 : UserControl
    {
        public ConnectionWindowControl_nonWin8()
        {
            // Must run first so controls declared in ConnectionWindowControl_nonWin8.xaml exist
            // before any code touches them.
            this.InitializeComponent();
        }
    }
}
