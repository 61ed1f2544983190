/*
 * Connects the agent to its server over TCP and picks which window to show next: splash screens,
 * connection window, setup wizard or tray. The first overload serves three callers: start-up
 * (startUp true, closes Splasher.Splash), a manual reconnect (both flags false, creates a new
 * loadingSplash) and server selection (optionChooseServer true). The address comes from
 * ConfigClass.serverIP or the saved cServerHost, and the client is kept in ConfigClass.client.
 * Failures are retried by recursion, counted in the shared ConfigClass.reconnectCount. The string
 * overload makes one quiet attempt and returns success as a bool.
 */
using System;
using System.Threading;
using System.Windows;
using qualavex.agent.net.config;
using qualavex.agent.net.helper;
using qualavex.agent.net.logging;
using qualavex.agent.net.messaging;
using qualavex.agent.net.splasher;
using qualavex.agent.net.tcpclient;
using qualavex.agent.net.Properties;
using qualavex.agent.net.SettingsWizard;
using Hardcodet.Wpf.TaskbarNotification;

namespace qualavex.agent.net.Common
{
    public static class Server
    {
        public static void connectServer(bool startUp, bool optionChooseServer = false)
        {
            // Only the manual-reconnect path creates loadingSplash; the Hide calls on the other
            // non-startup paths rely on an instance made earlier.
            if (!startUp && !optionChooseServer)
            {
                WindowsHelper.loadingSplash = new LoadingSplash();
                MessageListener.Instance.ReceiveMessage("Please wait while attempting to connect ...");
                WindowsHelper.loadingSplash.Show();
                WindowsHelper.loadingSplash.Activate();
            }

            // With no saved host and no chosen address there is nothing to dial, so the user goes
            // to the setup wizard or the connection window instead.
            if (Settings.Default.cServerHost == "" && ConfigClass.serverIP == "")
            {
                if (startUp && !optionChooseServer)
                    Splasher.Splash.Close();
                else
                    WindowsHelper.loadingSplash.Hide();

                ConfigClass.mainWindowShow = false;
                // A pending first-run setup (cSetup) opens the wizard with its Prev button hidden,
                // unless a different server is being chosen, which uses the connection window.
                if (Settings.Default.cSetup && ConfigClass.isSelectingDifferentServer == false)
                {
                    SettingsWizardListener.Instance.ReceivePrevButtonState("hidden");
                    ConfigClass.isSetup = true;
                    WindowsHelper.SettingsWizardMain.Show();
                }
                else
                {
                    WindowsHelper.connectionWindow.Show();
                    WindowsHelper.connectionWindow.Activate();
                }
            }
            else
            {
                try
                {
                    // A serverIP already set, for example by the string overload, wins over the
                    // saved cServerHost, and it is filled in before the TCPClient is built.
                    ConfigClass.serverIP = (ConfigClass.serverIP == "") ? Settings.Default.cServerHost : ConfigClass.serverIP;
                    ConfigClass.client = new TCPClient();
                    ConfigClass.client.connect();
                    // The Setup reply is lowercased and parsed; bool.Parse accepts only true or
                    // false, so any other reply throws FormatException and counts as a failed
                    // attempt in the catch below.
                    ConfigClass.isSetup = bool.Parse(ConfigClass.client.requestReplyMessage("Setup", "").ToString().ToLower());

                    // A connect that did not throw can still report no connection here; that goes
                    // straight to the connection window without touching the retry counter.
                    if (ConfigClass.client.checkConnectionStat() == true)
                    {
                        if (startUp && !optionChooseServer) 
                            Splasher.Splash.Close();
                        else
                            WindowsHelper.loadingSplash.Hide();

                        if (!optionChooseServer) WindowsHelper.connectionWindow.Hide();

                        // isSetup false means the server is already configured, so the app drops
                        // to the tray; true means the wizard is needed, except while selecting a
                        // different server.
                        if (ConfigClass.isSetup == false)
                        {
                            ConfigClass.mainWindowShow = true;

                            if (!optionChooseServer)
                            {
                                WindowsHelper.statusWindow.Hide();
                                Helper.setBalloonNotificationTip("Contoso Diagnostics Results Delivery", "Application has been minimised to system tray.", BalloonIcon.Info, true);
                            }
                        }
                        else
                        {
                            if (ConfigClass.isSelectingDifferentServer == true) return;
                            ConfigClass.mainWindowShow = false;
                            SettingsWizardListener.Instance.ReceivePrevButtonState("hidden");
                            WindowsHelper.SettingsWizardMain.Show();
                        }
                    }
                    else
                    {
                        if (startUp && !optionChooseServer)
                            Splasher.Splash.Close();
                        else
                            WindowsHelper.loadingSplash.Hide();

                        ConfigClass.mainWindowShow = false;
                        WindowsHelper.connectionWindow.Show();
                        WindowsHelper.connectionWindow.Activate();
                    }
                }
                catch (Exception e)
                {
                    // reconnectCount lives across the recursive calls: starting from 0, failures
                    // at 0, 1 and 2 retry and the fourth failure gives up, warns and resets the
                    // counter to 0 for the next call.
                    if (ConfigClass.reconnectCount >= 3)
                    {
                        EventLoggingClass.LogMsg("Error occurred while trying to connect to the ServerHost IP address. Please check the configuration file. " + e.Message, "E");
                        MessageListener.Instance.ReceiveMessage("Can't connect to the server ...");
                        MessageBox.Show("Can't connect to the server ...", "Server not reachable", MessageBoxButton.OK, MessageBoxImage.Asterisk);

                        if (startUp && !optionChooseServer)
                            Splasher.Splash.Close();
                        else
                            WindowsHelper.loadingSplash.Close();

                        ConfigClass.reconnectCount = 0;
                        WindowsHelper.statusWindow.Hide();
                        WindowsHelper.connectionWindow.Show();
                        WindowsHelper.connectionWindow.Activate();
                    }
                    else
                    {
                        WindowsHelper.statusWindow.Hide();
                        ConfigClass.reconnectCount++;
                        EventLoggingClass.LogMsg("Error connecting to server retrying (" + ConfigClass.reconnectCount + ").", "E");
                        MessageListener.Instance.ReceiveMessage("Can't connect, retrying(" + ConfigClass.reconnectCount + ") ...");

                        // Only the path that created loadingSplash shows it; an earlier failure may
                        // have closed it.
                        if (!startUp && !optionChooseServer)
                        {
                            WindowsHelper.loadingSplash.Show();
                            WindowsHelper.loadingSplash.Activate();
                        }

                        // Thread.Sleep blocks the calling thread for 800 ms, then the whole method
                        // reruns with the same flags and a new TCPClient.
                        Thread.Sleep(800);
                        connectServer(startUp, optionChooseServer);
                    }
                }
            }
        }

        /// <summary>
        /// One attempt with no retries and no window changes; ConfigClass.serverIP and
        /// ConfigClass.client are replaced even on failure, both outcomes pause via
        /// Helper.sleep(1000), and any exception yields false.
        /// </summary>
        public static bool connectServer(string IPAddress)
        {
            try
            {
                ConfigClass.serverIP = IPAddress;
                ConfigClass.client = new TCPClient();
                ConfigClass.client.connect();
                if (ConfigClass.client.checkConnectionStat() == false)
                {
                    Helper.sleep(1000);
                    return false;
                }
                else
                {
                    Helper.sleep(1000);
                    return true;
                }
            }
            catch
            {
                return false;
            }
        }
    }
}
