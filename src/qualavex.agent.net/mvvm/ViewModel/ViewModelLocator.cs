/*
 * Creates the eight view models and exposes each through a read-only property for binding. The
 * instances live in static fields, so each new locator replaces all of them, and every locator's
 * getters then return the newest set.
 */
#region

using qualavex.agent.net.helper;
using qualavex.agent.net.messaging;
using qualavex.agent.net.config;
using Newtonsoft.Json.Converters;
using qualavex.agent.net.BrowserHelper;
using qualavex.agent.net.model;
using qualavex.agent.net.results;

#endregion

namespace qualavex.agent.net.mvvm.ViewModel
{
    public class ViewModelLocator
    {
        static StatusWindowViewModel _StatusWindowViewModel;
        static ConnectWinViewModel _ConnectWinViewModel;
        static SettingsWindowViewModel _SettingsWindowViewModel;
        static BrowserViewModel _BrowserViewModel;
        static ViewLogViewModel _ViewLogViewModel;
        static SettingsWizardViewModel _SettingsWizardViewModel;
        static SetupPagesViewModel _SetupPagesViewModel;
        static PatientResultsViewModel _PatientResultsViewModel;
        /// <summary>
        /// Every construction builds fresh instances, so each view model constructor runs once per
        /// locator created.
        /// </summary>
        public ViewModelLocator()
        {
            _StatusWindowViewModel = new StatusWindowViewModel();
            _ConnectWinViewModel = new ConnectWinViewModel();
            _SettingsWindowViewModel = new SettingsWindowViewModel();
            _BrowserViewModel = new BrowserViewModel();
            _ViewLogViewModel = new ViewLogViewModel();
            _SettingsWizardViewModel = new SettingsWizardViewModel();
            _SetupPagesViewModel = new SetupPagesViewModel();
            _PatientResultsViewModel = new PatientResultsViewModel();
        }

        public StatusWindowViewModel statusWindowView
        {
            get { return _StatusWindowViewModel; }
        }

        public ConnectWinViewModel connWinViewModel
        {
            get { return _ConnectWinViewModel; }
        }

        public SettingsWindowViewModel settingsWindowView
        {
            get { return _SettingsWindowViewModel; }
        }

        public BrowserViewModel browserWindowView
        {
            get { return _BrowserViewModel; }
        }

        public ViewLogViewModel viewLogViewModel
        {
            get { return _ViewLogViewModel; }
        }

        public SettingsWizardViewModel settingsWizardViewModel
        {
            get { return _SettingsWizardViewModel; }
        }

        public SetupPagesViewModel setupPagesViewModel
        {
            get { return _SetupPagesViewModel; }
        }

        public PatientResultsViewModel patientResultsViewModel
        {
            get { return _PatientResultsViewModel; }
        }
    }
}
