/*
 * Shared, bindable state of the setup wizard's controls: the visibility, enabled state and text of
 * its buttons, the connection result, the server list's enabled state, and a tick and a cross for
 * each of three steps and three key checks. Each Receive method stores its argument through a
 * Set-backed property that notifies the bound controls; string states go through toVisibility.
 */
using System.Windows;

namespace qualavex.agent.net.messaging
{
    /// <summary>
    /// The setup wizard's state: its Previous and Next buttons, the ticks and crosses of its checks,
    /// the result of connecting and whether the list of servers can be used.
    /// </summary>
    public class SettingsWizardListener : Listener
    {
        /// <summary>
        /// The one shared instance, created when the class is first used.
        /// </summary>
        private static readonly SettingsWizardListener instance = new SettingsWizardListener();

        public static SettingsWizardListener Instance
        {
            get { return instance; }
        }

        /// <summary>
        /// Unlike the ticks it has no initializer, so it starts as Visibility.Visible until
        /// ReceivePrevButtonState runs.
        /// </summary>
        private Visibility prevButtonVisibility;
        /// <summary>
        /// Starts false, so Next is disabled until ReceiveNextButtonState(true) is called.
        /// </summary>
        private bool nextButtonEnabled;
        /// <summary>
        /// Starts as "Next" so the button has text before any caller changes it.
        /// </summary>
        private string _nextButtonText = "Next";
        private string connectResults;
        /// <summary>
        /// Starts false, so the server list is disabled until ReceiveServerListBoxState(true) is
        /// called.
        /// </summary>
        private bool serverListBoxState;
        /// <summary>
        /// Every tick and cross starts Hidden, so no check result shows before its Receive method
        /// runs; tick and cross are separate values, and nothing here hides one when the other is
        /// shown.
        /// </summary>
        private Visibility _step1Tick = Visibility.Hidden;
        private Visibility _step1Cross = Visibility.Hidden;
        private Visibility _step2Tick = Visibility.Hidden;
        private Visibility _step2Cross = Visibility.Hidden;
        private Visibility _step3Tick = Visibility.Hidden;
        private Visibility _step3Cross = Visibility.Hidden;
        private Visibility _gpg1Tick = Visibility.Hidden;
        private Visibility _gpg1Cross = Visibility.Hidden;
        private Visibility _gpg2Tick = Visibility.Hidden;
        private Visibility _gpg2Cross = Visibility.Hidden;
        private Visibility _gpg3Tick = Visibility.Hidden;
        private Visibility _gpg3Cross = Visibility.Hidden;

        public Visibility PrevButtonVisibility { get { return prevButtonVisibility; } set { Set(ref prevButtonVisibility, value); } }
        public bool NextButtonEnabled { get { return nextButtonEnabled; } set { Set(ref nextButtonEnabled, value); } }
        /// <summary>
        /// The property name is lower-case, and bindings must match it exactly.
        /// </summary>
        public string nextButtonText { get { return _nextButtonText; } set { Set(ref _nextButtonText, value); } }
        public string ConnectResults { get { return connectResults; } set { Set(ref connectResults, value); } }
        public bool ServerListBoxState { get { return serverListBoxState; } set { Set(ref serverListBoxState, value); } }
        public Visibility Step1Tick { get { return _step1Tick; } set { Set(ref _step1Tick, value); } }
        public Visibility Step1Cross { get { return _step1Cross; } set { Set(ref _step1Cross, value); } }
        public Visibility Step2Tick { get { return _step2Tick; } set { Set(ref _step2Tick, value); } }
        public Visibility Step2Cross { get { return _step2Cross; } set { Set(ref _step2Cross, value); } }
        public Visibility Step3Tick { get { return _step3Tick; } set { Set(ref _step3Tick, value); } }
        public Visibility Step3Cross { get { return _step3Cross; } set { Set(ref _step3Cross, value); } }
        public Visibility Gpg1Tick { get { return _gpg1Tick; } set { Set(ref _gpg1Tick, value); } }
        public Visibility Gpg1Cross { get { return _gpg1Cross; } set { Set(ref _gpg1Cross, value); } }
        public Visibility Gpg2Tick { get { return _gpg2Tick; } set { Set(ref _gpg2Tick, value); } }
        public Visibility Gpg2Cross { get { return _gpg2Cross; } set { Set(ref _gpg2Cross, value); } }
        public Visibility Gpg3Tick { get { return _gpg3Tick; } set { Set(ref _gpg3Tick, value); } }
        public Visibility Gpg3Cross { get { return _gpg3Cross; } set { Set(ref _gpg3Cross, value); } }

        public void ReceivePrevButtonState(string state)
        {
            // Parsed without regard to case, so "collapsed" gives Visibility.Collapsed; an unknown
            // word or null throws and leaves the button as it was.
            PrevButtonVisibility = toVisibility(state);
        }

        public void ReceiveNextButtonState(bool enabled)
        {
            // Setting the same value again raises no change notice.
            NextButtonEnabled = enabled;
        }

        public void ReceiveNextButtonText(string text)
        {
            nextButtonText = text;
        }

        public void ReceiveConnectResults(string text)
        {
            // Stored as given for the bound text.
            ConnectResults = text;
        }

        public void ReceiveServerListBoxState(bool enabled)
        {
            ServerListBoxState = enabled;
        }

        public void ReceiveStep1Tick(string state)
        {
            // To show a step as passed, call ReceiveStep1Tick("Visible") and, if a cross showed
            // before, ReceiveStep1Cross("Hidden") as well.
            Step1Tick = toVisibility(state);
        }

        public void ReceiveStep1Cross(string state)
        {
            Step1Cross = toVisibility(state);
        }

        public void ReceiveStep2Tick(string state)
        {
            Step2Tick = toVisibility(state);
        }

        public void ReceiveStep2Cross(string state)
        {
            Step2Cross = toVisibility(state);
        }

        public void ReceiveStep3Tick(string state)
        {
            Step3Tick = toVisibility(state);
        }

        public void ReceiveStep3Cross(string state)
        {
            Step3Cross = toVisibility(state);
        }

        /// <summary>
        /// The three key checks follow the same tick and cross pattern as the steps.
        /// </summary>
        public void ReceiveGpg1Tick(string state)
        {
            Gpg1Tick = toVisibility(state);
        }

        public void ReceiveGpg1Cross(string state)
        {
            Gpg1Cross = toVisibility(state);
        }

        public void ReceiveGpg2Tick(string state)
        {
            Gpg2Tick = toVisibility(state);
        }

        public void ReceiveGpg2Cross(string state)
        {
            Gpg2Cross = toVisibility(state);
        }

        public void ReceiveGpg3Tick(string state)
        {
            Gpg3Tick = toVisibility(state);
        }

        public void ReceiveGpg3Cross(string state)
        {
            Gpg3Cross = toVisibility(state);
        }
    }
}
