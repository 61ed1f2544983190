/*
 * Starts the agent as a single instance and runs its startup checks behind a splash screen, then
 * polls the server on a timer and shows the results in a status window. The constructor sets the
 * en-AU culture, hooks the fatal-error handler and applies the Debugger setting, then calls main.
 * main takes a machine-wide named mutex, shows the splash and starts loadingTasks_DoWork on a
 * worker thread. That worker waits for a network, initialises configuration, checks the server and
 * starts auto discovery, then posts back to the UI thread to arm the timer, build the windows and
 * connect. Each tick runs parallelTask, which shares state with the rest of the program through
 * the static fields of ConfigClass, UserSettings and WindowsHelper.
 */
using System;
using System.Globalization;
using System.Threading;
using System.Windows;
using System.Windows.Threading;
using System.Net.NetworkInformation;
using GalaSoft.MvvmLight.Ioc;
using qualavex.agent.net.splasher;
using qualavex.agent.net.mvvm.ViewModel;
using qualavex.agent.net.config;
using System.Collections.Generic;
using qualavex.agent.net.helper;
using qualavex.agent.net.messaging;
using qualavex.agent.net.logging;
using System.Timers;
using System.ComponentModel;
using qualavex.agent.net.settings;
using qualavex.agent.net.Common;
using qualavex.agent.net.SettingsWizard;
using qualavex.agent.net.Views;
using System.Windows.Markup;
using qualavex.agent.net.WindowsIntefaces;
using qualavex.agent.net.AutoDiscovery;
using System.Configuration;
using qualavex.agent.net.debug;
using System.Threading.Tasks;
using System.Diagnostics;
using Microsoft.Win32;  
using System.Windows.Interop;
using Newtonsoft.Json;

namespace qualavex.agent.net
{
    public partial class App : Application
    {
        /// <summary>
        /// Set to true only after this process has taken the instance mutex. The UI-thread
        /// continuation in loadingTasks_DoWork checks it before it starts the timer and builds the
        /// windows.
        /// </summary>
        public static bool mutexCreated = false;
        /// <summary>
        /// Copied from the Metro setting in InitializeWindows. It decides which family of windows
        /// is built, and which status window (win8 or winNorm) parallelTask writes to. Only the
        /// window of that family is ever created.
        /// </summary>
        public static bool Metro = false;
        /// <summary>
        /// Has AutoReset set to false, so each tick fires once. timerCallBack restarts it after the
        /// check, and checks therefore never overlap.
        /// </summary>
        private static System.Timers.Timer timer;
        /// <summary>
        /// Runs backworker_DoWork a single time, to show the checking state and arm the timer.
        /// </summary>
        private static BackgroundWorker backworker;
        /// <summary>
        /// Built near the end of loadingTasks_DoWork. Only its constructor is called in this class.
        /// </summary>
        public static AutoDiscoveryProgram autoDiscovery;
        /// <summary>
        /// The name is Global\ followed by the application name, so the check covers every session
        /// on the machine. The handle is kept in this static field for the life of the process.
        /// </summary>
        public static System.Threading.Mutex _instanceMutex;
        public StatusWindow sWin;
        public ConnectionWindow cWin;
        public qualavex.agent.net.SystemTray.SystemTrayClass SysTrayApp;
        /// <summary>
        /// Called from the App constructor rather than used as the entry point, so it runs on the
        /// thread that created App, which is the UI thread.
        /// </summary>
        [STAThread]
        private static void main()
        {
            // Both settings apply only to this thread. The worker, timer and task threads keep
            // their own culture.
            Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo("en-AU");
            Thread.CurrentThread.CurrentUICulture = new System.Globalization.CultureInfo("en-AU");
            string appName = qualavex.agent.net.Properties.Resources.ApplicationName;
            bool createdNew;
            // The first argument, true, asks for ownership at creation. createdNew is false when
            // another process already holds a mutex with this name.
            _instanceMutex = new System.Threading.Mutex(true, @"Global\" + appName, out createdNew);
            if (!createdNew)
            {
                // A second copy warns the user, releases its handle and asks the application to
                // shut down. It returns before any splash or worker is started.
                System.Windows.MessageBox.Show("Another Instance of the application is already running.", "Alert", MessageBoxButton.OK, MessageBoxImage.Warning);
                _instanceMutex.Close();
                System.Windows.Application.Current.Shutdown();
                return;
            }
            // This is always true here, because the duplicate case has already returned.
            mutexCreated = createdNew;
            BackgroundWorker loadingTasks = new BackgroundWorker();
            loadingTasks.WorkerReportsProgress = false;
            loadingTasks.WorkerSupportsCancellation = false;
            loadingTasks.DoWork += new DoWorkEventHandler(loadingTasks_DoWork);
            // The locator is registered under the key Locator in the application resources before
            // the splash or any other window is created.
            Application.Current.Resources.Add("Locator", new ViewModelLocator());
            Splasher.Splash = new qualavex.agent.net.splasher.SplashScreen();
            Splasher.ShowSplash();
            // This returns at once. The constructor completes while the checks run on a pool
            // thread.
            loadingTasks.RunWorkerAsync();

            // Keeps the mutex reachable up to this point. The static field holds it after that.
            GC.KeepAlive(_instanceMutex);
        }

        /// <summary>
        /// Order matters here. The Language override and the exception handler are set before main
        /// creates the first window, and main runs last.
        /// </summary>
        public App()
        {
            CultureInfo culInfo = new CultureInfo("en-AU");
            // Overrides the default Language of every FrameworkElement to en-AU, so bindings in
            // all windows format values with that culture.
            FrameworkElement.LanguageProperty.OverrideMetadata(typeof(FrameworkElement), new FrameworkPropertyMetadata(XmlLanguage.GetLanguage(culInfo.IetfLanguageTag)));
            // Any exception that is not caught on the UI thread during startup or later reaches
            // OnDispatcherUnhandledException.
            this.Dispatcher.UnhandledException += OnDispatcherUnhandledException;

            // Reloads appSettings from disk, so later ConfigurationManager reads see the current
            // file contents.
            ConfigurationManager.RefreshSection("appSettings");
            Configuration config = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
            AppSettingsSection appSettings = (AppSettingsSection)config.GetSection("appSettings");

            // The Debugger setting is passed to the listener and also controls the console and the
            // Advanced tab below.
            SettingsWindowListener.Instance.Debugger = qualavex.agent.net.Properties.Settings.Default.Debugger;

            if (qualavex.agent.net.Properties.Settings.Default.Debugger)
            {
                // In debugger mode, ConsoleManager.Show is called before the banner is written
                // with Console.WriteLine.
                ConsoleManager.Show();

                Console.WriteLine("Contoso Lab Results Delivery Debugger");
                SettingsWindowListener.Instance.AdvanceTabEnable("visible");
            }
            else
            {
                SettingsWindowListener.Instance.AdvanceTabEnable("hidden");
            }

            main();
        }
        /// <summary>
        /// Runs on a pool thread and reaches the UI only through DispatchInvokeHelper. The fixed
        /// one-second sleeps pace the splash messages, adding about 5 s on top of any wait for the
        /// network.
        /// </summary>
        private static void loadingTasks_DoWork(object source, DoWorkEventArgs e)
        {
            DispatchInvokeHelper.setStatusWindowMessage("Checking settings please wait ...");
            DispatchInvokeHelper.ReceiveLastCheckSpinnerVisible("hidden");          
            Thread.Sleep(1000);
            //check network
            DispatchInvokeHelper.setStatusWindowMessage("Checking for network connection ...");

            // Up to 5 checks two seconds apart. If the network is still down after about 10 s,
            // checksLeft reaches 0, the message shows and the process exits with code 1. The message
            // box blocks this worker until dismissed.
            int checksLeft = 5;
            while (!NetworkInterface.GetIsNetworkAvailable())
            {
                Thread.Sleep(2000);
                checksLeft--;
                if (checksLeft < 1)
                {
                    System.Windows.MessageBox.Show("Your network is unavailable please restart the Contoso Lab Results Delivery when you have internet connection.", "Network Unavailable", MessageBoxButton.OK, MessageBoxImage.Warning);
                    System.Environment.Exit(1);
                }
            }
            Thread.Sleep(1000);
            // Static configuration is loaded only once a network is known to be available, and
            // before the server check that may depend on it.
            ConfigClass.InitialiseStaticConfig();
            //check server 
            DispatchInvokeHelper.setStatusWindowMessage("Checking internet connection ...");
            qualavex.agent.net.helper.Helper.checkServerStatus();
            Thread.Sleep(1000);
            DispatchInvokeHelper.ReceiveIconMessage("internet");
            Thread.Sleep(1000);
            //auto discovery
            DispatchInvokeHelper.setStatusWindowMessage("Auto discovery is on ...");
            autoDiscovery = new AutoDiscoveryProgram();
            Thread.Sleep(1000);
            DispatchInvokeHelper.ReceiveIconMessage("server");
            DispatchInvokeHelper.ReceiveVersion();
            // The stored download count and the displayed value are both reset to 0 before polling
            // begins.
            ConfigClass.downloadCount = 0;
            DispatchInvokeHelper.ReceiveDownloadCount("0");
            // Windows must be created on the UI thread, so the rest of startup is queued there.
            // Inside, the timer is armed first, then the windows are built, then the server
            // connection starts.
            System.Windows.Application.Current.Dispatcher.BeginInvoke((System.Action)(() =>
            {
                // main sets mutexCreated before it starts this worker.
                if (!mutexCreated)
                {
                    return;
                }
                InitializeTimer();
                InitializeWindows();
                Server.connectServer(true, false);
                return;
            }));
        }
        /// <summary>
        /// Logs the message and stack trace, then tells the user. Setting Handled stops WPF's
        /// default crash handling, and the process then ends with exit code 1.
        /// </summary>
        private void OnDispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
        {
            string logMessage = "Fatal error occurred. An unhandled exception occurred: " + e.Exception.Message + " : " + e.Exception.StackTrace;
            EventLoggingClass.LogMsg(logMessage, "F", "C");
            System.Windows.MessageBox.Show("A fatal error has occurred. Please restart your application.", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            e.Handled = true;
            // Runs a collection and waits for pending finalizers before Environment.Exit ends the
            // process.
            System.GC.Collect();
            System.GC.WaitForPendingFinalizers();
            Environment.Exit(1);
        }
        /// <summary>
        /// timerCount = 10 gives an interval of 10 × 1000 = 10,000 ms once backworker_DoWork arms
        /// the timer.
        /// </summary>
        private static void InitializeTimer()
        {
            ConfigClass.timerCount = 10;
            timer = new System.Timers.Timer();
            // One tick at a time: timerCallBack starts the timer again once its check has ended.
            timer.AutoReset = false;
            // With no SynchronizingObject, Elapsed is raised on a thread-pool thread, so
            // timerCallBack and parallelTask run off the UI thread.
            timer.Elapsed += new ElapsedEventHandler(timerCallBack);
            backworker = new BackgroundWorker();
            backworker.WorkerReportsProgress = false;
            backworker.WorkerSupportsCancellation = false;
            backworker.DoWork += backworker_DoWork;
            // Arming happens on this worker, not inline. The first tick comes about 10 s later,
            // after InitializeWindows has filled WindowsHelper.
            backworker.RunWorkerAsync();
        }
        /// <summary>
        /// Creates every window once and stores it in a WindowsHelper static field. The shared
        /// windows are built first, then the set for the chosen theme.
        /// </summary>
        private static void InitializeWindows()
        {
            WindowsHelper.loadingSplash = new LoadingSplash();
            WindowsHelper.settingsWindow = new SettingsWindow();
            WindowsHelper.BrowserWindow = new Browser();
            WindowsHelper.LogDetailsWindow = new ViewLogDetails();
            WindowsHelper.SettingsWizardMain = new SettingsWizardMain_Win8();

            Metro = qualavex.agent.net.Properties.Settings.Default.Metro;
            SettingsWindowListener.Instance.MetroTheme = Metro;

            WindowsHelper.helpWin = new qualavex.agent.net.Views.Help();
            // statusWindow is whatever the chosen window's getWindow returns. The typed reference
            // (win8 or winNorm) is also kept, so parallelTask can reach its controls directly.
            IWindowsSwitcher windowSwitcher;
            if (Metro)
            {
                WindowsHelper.connectionWindow = new ConnectionWindow();
                WindowsHelper.win8 = new StatusWindow_Win8();
                windowSwitcher = WindowsHelper.win8;
                WindowsHelper.statusWindow = windowSwitcher.getWindow();
                WindowsHelper.LogWindow = new ViewLog_Win8();
                WindowsHelper.vprWin8 = new ViewPatientResults_Win8();
                WindowsHelper.ViewResultsWindow = WindowsHelper.vprWin8;
                WindowsHelper.ResultPreviewWindow = new ResultPreview();
            }
            else
            {
                WindowsHelper.connectionWindow = new ConnectionWindow_nonWin8();
                WindowsHelper.winNorm = new StatusWindow();
                windowSwitcher = WindowsHelper.winNorm;
                WindowsHelper.statusWindow = windowSwitcher.getWindow();
                WindowsHelper.LogWindow = new ViewLog();
                WindowsHelper.vprNorm = new ViewPatientResults();
                WindowsHelper.ViewResultsWindow = WindowsHelper.vprNorm;
                WindowsHelper.ResultPreviewWindow = new ResultPreview_nonWin8();
            }
            
        }
        /// <summary>
        /// Shows the checking tooltip and the orange internet icon. It sets checkInternetCount to 1
        /// and clears readOnce so the first tick reloads configuration, then starts the one-shot
        /// timer.
        /// </summary>
        private static void backworker_DoWork(object source, DoWorkEventArgs e)
        {
            DispatchInvokeHelper.setIconToolTip("Checking ...", "internet");
            DispatchInvokeHelper.setOrangeInternetStatusIcon();
            Helper.checkInternetCount = 1;
            UserSettings.readOnce = false;
            timer.Interval = ConfigClass.timerCount * 1000;
            timer.Enabled = true;
            timer.Start();
        }
        /// <summary>
        /// Runs parallelTask on a Task and blocks this timer thread until it ends. The value 1000
        /// is the task's state object. The interval is then read again from timerCount, so a
        /// changed count applies from the next tick.
        /// </summary>
        private static void timerCallBack(Object source, ElapsedEventArgs e)
        {
            var checkTask = new Task(obj =>
            {
                parallelTask();
            }, 1000);
            checkTask.Start();
            // parallelTask catches its own exceptions, so Wait returns normally and the timer is
            // always restarted.
            checkTask.Wait();
            timer.Stop();
            timer.Interval = ConfigClass.timerCount * 1000;
            timer.Start();
            checkTask.Dispose();
        }

        /// <summary>
        /// Runs each tick. Without a configuration it asks the server for one and fills the status
        /// window. With one it fills the window once and shows the server address while
        /// MessageListener has no server. Exceptions thrown inside the BeginInvoke callbacks happen
        /// on the UI thread, outside this try, and reach OnDispatcherUnhandledException.
        /// </summary>
        private static void parallelTask()
        {
            try
            {
                Helper.checkServerStatus();
                if (ConfigClass.hasConfig == false)
                {
                    if (ConfigClass.serverStatus)
                    {
                        // A reply that is not a boxed bool throws here and is handled by the catch
                        // below.
                        ConfigClass.hasConfig = (bool)ConfigClass.client.requestReplyMessage("HasConfig", "");
                        if (ConfigClass.hasConfig && !ConfigClass.isSetup)
                        {
                            // readOnce is set before GetConfig is sent. If the request or the JSON
                            // parse into a string-to-string dictionary fails, the catch clears it
                            // again so the next tick retries.
                            if (!UserSettings.readOnce)
                            {
                                UserSettings.readOnce = true;
                                UserSettings.readConfigurationFromServer(JsonConvert.DeserializeObject<Dictionary<string, string>>(ConfigClass.client.requestReplyMessage("GetConfig", "").ToString()));
                                DispatchInvokeHelper.ReceiveEnableButtons(true);
                            }

                            // Queued at Background priority, so it may run after this method
                            // returns. It reads UserSettings as they are at that moment.
                            System.Windows.Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Background,
                            (System.Action)(() =>
                            {
                                if (!Metro)
                                {
                                    WindowsHelper.winNorm.txtSiteCode.Text = UserSettings.txtSiteCode;
                                    WindowsHelper.winNorm.txtSaveTo.Text = Helper.trimText(UserSettings.txtSavePath);
                                    WindowsHelper.winNorm.txtSaveTo.ToolTip = UserSettings.txtSavePath;
                                    WindowsHelper.winNorm.spinner2.Visibility = Visibility.Hidden;
                                    ConfigClass.readyState = true;
                                }
                                else
                                {
                                    WindowsHelper.win8.txtSiteCode.Text = UserSettings.txtSiteCode;
                                    WindowsHelper.win8.txtSaveTo.Text = Helper.trimText(UserSettings.txtSavePath);
                                    WindowsHelper.win8.txtSaveTo.ToolTip = UserSettings.txtSavePath;
                                    WindowsHelper.win8.spinner2.Visibility = Visibility.Hidden;
                                    // This request is made inside the callback, so it runs on the
                                    // UI thread.
                                    string count = ConfigClass.client.requestReplyMessage("GetTotalCount", "").ToString();
                                    WindowsHelper.win8.btnDownload.Count = count;
                                    try
                                    {
                                        // A reply of "12" stores 12. An empty or non-numeric reply
                                        // throws, and the count falls back to 0.
                                        ConfigClass.downloadCount = int.Parse(count);
                                    }
                                    catch
                                    {
                                        ConfigClass.downloadCount = 0;
                                    }
                                    ConfigClass.readyState = true;
                                }

                            }));
                            // internetStatus is set only on this path, when the configuration has
                            // just been found and setup is not running.
                            ConfigClass.internetStatus = true;
                        }
                        // The tooltip holds the full "address (host name)" string and the text box
                        // holds its trimText form. fullServerIPandName keeps the untrimmed value.
                        if (ConfigClass.availableHosts.ContainsKey(ConfigClass.serverIP))
                        {
                            System.Windows.Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Background, (System.Action)(() =>
                            {
                                if (!Metro)
                                {
                                    WindowsHelper.winNorm.spinner1.Visibility = Visibility.Hidden;
                                    WindowsHelper.winNorm.txtServerIP.ToolTip = ConfigClass.serverIP.ToString() + " (" + ConfigClass.availableHosts[ConfigClass.serverIP].ToString() + ")";
                                    WindowsHelper.winNorm.txtServerIP.Text = Helper.trimText(WindowsHelper.winNorm.txtServerIP.ToolTip.ToString());
                                    ConfigClass.fullServerIPandName = WindowsHelper.winNorm.txtServerIP.ToolTip != null ? WindowsHelper.winNorm.txtServerIP.ToolTip.ToString() : "";
                                    ConfigClass.readyState = true;
                                }
                                else
                                {
                                    WindowsHelper.win8.spinner1.Visibility = Visibility.Hidden;
                                    WindowsHelper.win8.txtServerIP.ToolTip = ConfigClass.serverIP.ToString() + " (" + ConfigClass.availableHosts[ConfigClass.serverIP].ToString() + ")";
                                    WindowsHelper.win8.txtServerIP.Text = Helper.trimText(WindowsHelper.win8.txtServerIP.ToolTip.ToString());
                                    ConfigClass.fullServerIPandName = WindowsHelper.win8.txtServerIP.ToolTip != null ? WindowsHelper.win8.txtServerIP.ToolTip.ToString() : "";
                                    ConfigClass.readyState = true;
                                }

                            }));
                        }
                        else if (ConfigClass.availableHosts.ContainsKey(Helper.getLocalIPAddress()) && Helper.getLocalIPAddress() == ConfigClass.serverIP.ToString())
                        {
                            System.Windows.Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Background, (System.Action)(() =>
                            {
                                if (!Metro)
                                {
                                    WindowsHelper.winNorm.spinner1.Visibility = Visibility.Hidden;
                                    WindowsHelper.winNorm.txtServerIP.ToolTip = ConfigClass.serverIP.ToString() + " (" + ConfigClass.availableHosts[Helper.getLocalIPAddress()].ToString() + ")";
                                    WindowsHelper.winNorm.txtServerIP.Text = Helper.trimText(ConfigClass.serverIP.ToString() + " (" + ConfigClass.availableHosts[Helper.getLocalIPAddress()].ToString() + ")");
                                    ConfigClass.fullServerIPandName = WindowsHelper.winNorm.txtServerIP.ToolTip.ToString();
                                    ConfigClass.readyState = true;
                                }
                                else
                                {
                                    WindowsHelper.win8.spinner1.Visibility = Visibility.Hidden;
                                    WindowsHelper.win8.txtServerIP.ToolTip = ConfigClass.serverIP.ToString() + " (" + ConfigClass.availableHosts[Helper.getLocalIPAddress()].ToString() + ")";
                                    WindowsHelper.win8.txtServerIP.Text = Helper.trimText(WindowsHelper.win8.txtServerIP.ToolTip.ToString());
                                    ConfigClass.fullServerIPandName = WindowsHelper.win8.txtServerIP.ToolTip.ToString();
                                    ConfigClass.readyState = true;
                                }

                            }));
                        }
                    }
                }
                else
                {
                    // With a configuration already in place, the whole update runs on the UI
                    // thread. The fields are filled only while readOnce is false, which
                    // backworker_DoWork and the catch below reset.
                    System.Windows.Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Background,
                    (System.Action)(() =>
                    {
                        if (!UserSettings.readOnce)
                        {
                            if (!Metro)
                            {
                                WindowsHelper.winNorm.txtSiteCode.Text = UserSettings.txtSiteCode;
                                WindowsHelper.winNorm.txtSaveTo.Text = Helper.trimText(UserSettings.txtSavePath);
                                WindowsHelper.winNorm.txtSaveTo.ToolTip = UserSettings.txtSavePath;
                                WindowsHelper.winNorm.spinner2.Visibility = Visibility.Hidden;
                                ConfigClass.readyState = true;
                            }
                            else
                            {
                                WindowsHelper.win8.txtSiteCode.Text = UserSettings.txtSiteCode;
                                WindowsHelper.win8.txtSaveTo.Text = Helper.trimText(UserSettings.txtSavePath);
                                WindowsHelper.win8.txtSaveTo.ToolTip = UserSettings.txtSavePath;
                                WindowsHelper.win8.spinner2.Visibility = Visibility.Hidden;
                                string count = ConfigClass.client.requestReplyMessage("GetTotalCount", "").ToString();
                                WindowsHelper.win8.btnDownload.Count = count;
                                try
                                {
                                    ConfigClass.downloadCount = int.Parse(count);
                                }
                                catch
                                {
                                    ConfigClass.downloadCount = 0;
                                }
                                ConfigClass.readyState = true;
                            }
                            DispatchInvokeHelper.ReceiveEnableButtons(true);

                            UserSettings.readOnce = true;
                        }
                        // The server address is written only while MessageListener has no server
                        // value. The last two cases queue a further UI callback, while the
                        // local-machine case writes at once.
                        if ((MessageListener.Instance.Server == null || MessageListener.Instance.Server == ""))
                        {
                            if (!Metro)
                            {
                                WindowsHelper.winNorm.spinner1.Visibility = Visibility.Hidden;
                                ConfigClass.readyState = true;
                                if (ConfigClass.availableHosts.ContainsKey(Helper.getLocalIPAddress()) && Helper.getLocalIPAddress() == ConfigClass.serverIP.ToString())
                                {
                                    WindowsHelper.winNorm.txtServerIP.ToolTip = ConfigClass.serverIP.ToString() + " (" + ConfigClass.availableHosts[Helper.getLocalIPAddress()].ToString() + ")";
                                    WindowsHelper.winNorm.txtServerIP.Text = Helper.trimText(WindowsHelper.winNorm.txtServerIP.ToolTip.ToString());
                                }
                                else if (ConfigClass.availableHosts.ContainsKey(ConfigClass.serverIP))
                                {
                                    System.Windows.Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Background,
                                    (System.Action)(() =>
                                    {
                                        WindowsHelper.winNorm.txtServerIP.ToolTip = ConfigClass.serverIP.ToString() + " (" + ConfigClass.availableHosts[ConfigClass.serverIP].ToString() + ")";
                                        WindowsHelper.winNorm.txtServerIP.Text = Helper.trimText(WindowsHelper.winNorm.txtServerIP.ToolTip.ToString());
                                    }));
                                }
                                else
                                {
                                    System.Windows.Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Background,
                                    (System.Action)(() =>
                                    {
                                        WindowsHelper.winNorm.txtServerIP.ToolTip = ConfigClass.serverIP.ToString();
                                        WindowsHelper.winNorm.txtServerIP.Text = Helper.trimText(WindowsHelper.winNorm.txtServerIP.ToolTip.ToString());
                                    }));
                                }
                            }
                            else
                            {
                                WindowsHelper.win8.spinner1.Visibility = Visibility.Hidden;
                                ConfigClass.readyState = true;
                                if (ConfigClass.availableHosts.ContainsKey(Helper.getLocalIPAddress()) && Helper.getLocalIPAddress() == ConfigClass.serverIP.ToString())
                                {
                                    WindowsHelper.win8.txtServerIP.ToolTip = ConfigClass.serverIP.ToString() + " (" + ConfigClass.availableHosts[Helper.getLocalIPAddress()].ToString() + ")";
                                    WindowsHelper.win8.txtServerIP.Text = Helper.trimText(WindowsHelper.win8.txtServerIP.ToolTip.ToString());
                                }
                                else if (ConfigClass.availableHosts.ContainsKey(ConfigClass.serverIP))
                                {
                                    System.Windows.Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Background,
                                    (System.Action)(() =>
                                    {
                                        WindowsHelper.win8.txtServerIP.ToolTip = ConfigClass.serverIP.ToString() + " (" + ConfigClass.availableHosts[ConfigClass.serverIP].ToString() + ")";
                                        WindowsHelper.win8.txtServerIP.Text = Helper.trimText(WindowsHelper.win8.txtServerIP.ToolTip.ToString());
                                    }));
                                }
                                else
                                {
                                    // With no known host name, only the address is shown. This
                                    // Metro branch puts it in the text box untrimmed, while the
                                    // other theme passes it through trimText.
                                    System.Windows.Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Background,
                                    (System.Action)(() =>
                                    {
                                        WindowsHelper.win8.txtServerIP.ToolTip = ConfigClass.serverIP.ToString();
                                        WindowsHelper.win8.txtServerIP.Text = ConfigClass.serverIP.ToString();
                                    }));
                                }
                            }
                        }
                        return;
                    }));
                }
            }
            catch (Exception ex)
            {
                // A configuration that failed to load is asked for again on the next tick.
                ConfigClass.hasConfig = false;
                UserSettings.readOnce = false;
                EventLoggingClass.LogMsg("Error at loading the configuration from the server: " + ex.Message, "E");
            }
        }
    }
}
