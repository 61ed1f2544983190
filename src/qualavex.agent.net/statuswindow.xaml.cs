/*
 * Code-behind for the status window, which implements IWindowsSwitcher so that getWindow hands
 * callers this window instance as a plain Window.
 */
using System.Windows;
using System.Windows.Controls;
using qualavex.agent.net.WindowsIntefaces;
using qualavex.agent.net.controls;
using qualavex.agent.net.settings;

namespace qualavex.agent.net
{
    /// <summary>
    /// Interaction logic for StatusWindow.xaml
    /// </summary>
    public partial class StatusWindow : IWindowsSwitcher
    {
        public StatusWindow()
        {
            InitializeComponent();
        }
        public Window getWindow()
        {
            return this;
        }

    }
}
