/*
 * Hosts the settings wizard in a MahApps Metro-styled window and exposes it to callers through the
 * IWindowsSwitcher interface.
 */
using System.Windows;
using MahApps.Metro.Controls;
using qualavex.agent.net.WindowsIntefaces;

namespace qualavex.agent.net.SettingsWizard
{
    /// <summary>
    /// Interaction logic for SettingsWizardMain_Win8.xaml
    /// </summary>
    public partial class SettingsWizardMain_Win8 : MetroWindow, IWindowsSwitcher
    {
        public SettingsWizardMain_Win8()
        {
            InitializeComponent();
        }
        /// <summary>
        /// Returns this instance, so callers holding the interface can show or position the window.
        /// </summary>
        public Window getWindow()
        {
            return this;
        }
    }
}
