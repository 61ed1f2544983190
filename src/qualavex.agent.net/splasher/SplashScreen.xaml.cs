using System.Windows;

namespace qualavex.agent.net.splasher
{
    /// <summary>
    /// Interaction logic for SplashScreen.xaml
    /// </summary>
    public partial class SplashScreen
    {
        /// <summary>
        /// Borderless, fixed-size window kept off the taskbar, showing a centred loading label.
        /// </summary>
        public SplashScreen()
        {
            InitializeComponent();
        }
    }
}
