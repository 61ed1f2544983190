/*
 * Code-behind for a Metro-styled log window that loads its XAML layout and hands itself out
 * through the window-switching interface.
 */
using qualavex.agent.net.controls;
using qualavex.agent.net.WindowsIntefaces;
using MahApps.Metro.Controls;
using System.Windows;

namespace qualavex.agent.net
{
    /// <summary>
    /// Interaction logic for ViewLog_Win8.xaml
    /// </summary>
    public partial class ViewLog_Win8 : MetroWindow, IWindowsSwitcher
    {
        public ViewLog_Win8()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Returns this instance itself.
        /// </summary>
        public Window getWindow() {
            return this;
        }
    }
}
