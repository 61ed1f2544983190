using System.Windows;
using System.Windows.Controls;
using qualavex.agent.net.WindowsIntefaces;
using qualavex.agent.net.controls;

namespace qualavex.agent.net
{
    /// <summary>
    /// Interaction logic for Browser.xaml
    /// </summary>
    public partial class Browser : Window,IWindowsSwitcher
    {
        public Browser()
        {
            InitializeComponent();
        }
        /// <summary>
        /// Get this control as window
        /// </summary>
        /// <returns></returns>
        public System.Windows.Window getWindow()
        {
            // Returns itself so IWindowsSwitcher callers can handle it as a plain Window.
            return this; 
        }
    }
}
