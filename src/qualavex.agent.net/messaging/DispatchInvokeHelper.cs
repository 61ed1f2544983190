/*
 * Lets code on any thread change the WPF user interface. Each method queues a lambda on
 * Application.Current.Dispatcher with BeginInvoke and returns at once, without waiting for the
 * lambda to run. Most lambdas forward a value to the MessageListener or ConnWindowListener
 * singletons. The rest touch windows held by WindowsHelper directly, picking the win8 or winNorm
 * window according to App.Metro. Some methods call DispatcherHelper.DoEvents before queuing. The
 * priority argument orders the queued work: calls without one use Normal, which runs ahead of
 * Background, and ApplicationIdle runs after both.
 */
using qualavex.agent.net.config;
using qualavex.agent.net.helper;
using System;
using System.Windows;
using System.Windows.Threading;

namespace qualavex.agent.net.messaging
{
    public static class DispatchInvokeHelper
    {
        #region Window visibility

        /// <summary>
        /// The lambda reads ConfigClass.availableServers when it runs, not when this is called, so
        /// a collection replaced in between is the one delivered to the connection window listener.
        /// </summary>
        public static void setConnWindowListener()
        {
            DispatcherHelper.DoEvents();
            Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Background, new System.Action(()
            => {
                ConnWindowListener.Instance.ReceiveListServer(ConfigClass.availableServers);
            }));
        }

        public static void setStatusWindowMessage(string text)
        {
            DispatcherHelper.DoEvents();
            Application.Current.Dispatcher.BeginInvoke(new System.Action(()
            => {
                MessageListener.Instance.ReceiveMessage(text);
            }));
        }

        public static void setSiteCodeText(string text)
        {
            DispatcherHelper.DoEvents();
            Application.Current.Dispatcher.BeginInvoke(new System.Action(()
            => {
                MessageListener.Instance.ReceiveSiteCodeMessage(text);
            }));
        }

        /// <summary>
        /// true shows the connection window and hides the settings window; false hides only the
        /// connection window and leaves the settings window as it is.
        /// </summary>
        public static void showConnectionWindow(bool showHide)
        {
            DispatcherHelper.DoEvents();
            Application.Current.Dispatcher.BeginInvoke(new System.Action(() =>
            {
                if (showHide)
                {
                    WindowsHelper.connectionWindow.Show();
                    WindowsHelper.settingsWindow.Hide();
                }
                else
                {
                    WindowsHelper.connectionWindow.Hide();
                }
            }));
        }

        /// <summary>
        /// Activate after Show brings the status window forward when it was already open behind
        /// other windows.
        /// </summary>
        public static void showStatusWindow(bool showHide)
        {
            DispatcherHelper.DoEvents();
            Application.Current.Dispatcher.BeginInvoke(new System.Action(()
            => {
                if (showHide)
                {
                    WindowsHelper.statusWindow.Show();
                    WindowsHelper.statusWindow.Activate();
                }
                else
                {
                    WindowsHelper.statusWindow.Hide();
                }
            }));
        }

        /// <summary>
        /// Hides the results window, then shows a modal error box on the UI thread; the lambda does
        /// not finish until the user closes the box.
        /// </summary>
        public static void gracefulShutdown()
        {
            DispatcherHelper.DoEvents();
            Application.Current.Dispatcher.BeginInvoke(new System.Action(()
           => {
               WindowsHelper.ViewResultsWindow.Hide();

               MessageBox.Show("Unexpected error occurred, please reconnect.", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
           }));
        }

        public static void showLoadingWindow(string message, bool showHide)
        {
            DispatcherHelper.DoEvents();
            Application.Current.Dispatcher.BeginInvoke(new System.Action(()
           => {
               if (showHide)
               {
                   MessageListener.Instance.ReceiveMessage(message);
                   Helper.sleep(2000);
               }
               else
               {
                   MessageListener.Instance.ReceiveMessage(message);
                   Helper.sleep(2000);
               }
           }));
        }

        #endregion Window visibility

        #region Icon settings

        /// <summary>
        /// Sets the orange icon unconditionally. setInternetStatusIcon, by contrast, keeps an icon
        /// that is already green while internet status holds.
        /// </summary>
        public static void setOrangeInternetStatusIcon()
        {
            Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Background, new System.Action(()
            => {
                if (!App.Metro)
                    WindowsHelper.winNorm.imgInternetStatus.Source = ConfigClass.getOrangeInternetIcon();
                else
                    WindowsHelper.win8.imgInternetStatus.Source = ConfigClass.getOrangeInternetIcon();
            }));
        }

        public static void setInternetStatusIcon()
        {
            Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle, new System.Action(()
            => {
                if (!App.Metro)
                {
                    // Compares references: the icon is replaced unless it is the very
                    // ConfigClass.green object and internetStatus is true. Example: green shown
                    // and internetStatus false, so getInternetIcon() is assigned; green shown and
                    // true, so nothing changes.
                    if (WindowsHelper.winNorm.imgInternetStatus.Source != ConfigClass.green || !ConfigClass.internetStatus)
                        WindowsHelper.winNorm.imgInternetStatus.Source = ConfigClass.getInternetIcon();
                }
                else
                {
                    // Same rule for the win8 window.
                    if (WindowsHelper.win8.imgInternetStatus.Source != ConfigClass.green || !ConfigClass.internetStatus)
                        WindowsHelper.win8.imgInternetStatus.Source = ConfigClass.getInternetIcon();
                }
            }));
        }

        /// <summary>
        /// Queued at ApplicationIdle, so the icon refresh runs after pending Background and
        /// higher-priority work; checkConnectionStat calls this after every status check.
        /// </summary>
        public static void setStatusIcon()
        {
            Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle, new System.Action(()
            => {
                if (!App.Metro)
                {
                    // Same reference rule as setInternetStatusIcon, keyed on serverStatus and
                    // getServerIcon().
                    if (WindowsHelper.winNorm.imgServerConnStatus.Source != ConfigClass.green || !ConfigClass.serverStatus)
                        WindowsHelper.winNorm.imgServerConnStatus.Source = ConfigClass.getServerIcon();
                }
                else
                {
                    if (WindowsHelper.win8.imgServerConnStatus.Source != ConfigClass.green || !ConfigClass.serverStatus)
                        WindowsHelper.win8.imgServerConnStatus.Source = ConfigClass.getServerIcon();
                }
            }));
        }

        #endregion Icon settings

        #region GUI Tooltips

        public static void setIconToolTip(string text, string type)
        {
            Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle, new System.Action(()
            => {
                // Only the exact string "server" selects the server icon tooltip; any other type,
                // including null, updates the internet icon tooltip.
                if (type == "server")
                    MessageListener.Instance.ReceiveIconToolTip(text);
                else
                    MessageListener.Instance.ReceiveInternetIconToolTip(text);
            }));
        }

        #endregion GUI Tooltips

        /// <summary>
        /// TCPClient calls this from its message handler to add download, error and server events
        /// to the recent-events list.
        /// </summary>
        public static void setRecentEventList(string text)
        {
            Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Background, new System.Action(()
            => {
                MessageListener.Instance.ReceiveRecentEventList(text);
            }));
        }

        public static void setDownloadSpinnerStatus(string text)
        {
            Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Background, new System.Action(()
           => {
               MessageListener.Instance.ReceiveLastCheckSpinnerVisible(text);
           }));
        }

        public static void setLastCheckMessage(string text)
        {
            DispatcherHelper.DoEvents();
            Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Background, new System.Action(()
           => {
               MessageListener.Instance.ReceiveLastCheckMessage(text);
           }));
        }

        /// <summary>
        /// BeginInvoke returns before the request runs, so ConfigClass.hasConfig still holds its
        /// old value when this method returns; read it only after the queued request has completed.
        /// </summary>
        public static void getHasConfig()
        {
            Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Background, new System.Action(()
           => {
               // requestReplyMessage waits for the reply inside this dispatcher callback. Only a
               // JSON boolean reply, which Json.NET yields as a boxed bool, reads as true; a -1 or
               // "" return reads as false.
               ConfigClass.hasConfig = ConfigClass.client.requestReplyMessage("HasConfig", "") as bool? == true;
           }));
        }

        /// <summary>
        /// As with getHasConfig, ConfigClass.internetStatus changes only after the queued lambda
        /// has run and a reply or a disconnection has ended the wait.
        /// </summary>
        public static void checkInternet()
        {
            Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Background, new System.Action(()
            => {
                // Same rule as getHasConfig: only a JSON boolean true reads as true.
                ConfigClass.internetStatus = ConfigClass.client.requestReplyMessage("CheckInternet", "") as bool? == true;
            }));
        }

        /// <summary>
        /// Same effect as setDownloadSpinnerStatus: the string reaches the listener unchanged, and
        /// TCPClient passes "hidden" through that method.
        /// </summary>
        public static void ReceiveLastCheckSpinnerVisible(string message)
        {
            Application.Current.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, new System.Action(() =>
            {
                MessageListener.Instance.ReceiveLastCheckSpinnerVisible(message);
            }));
        }

        public static void ReceiveIconMessage(string message)
        {
            Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Background, new System.Action(()
            => {
                // The internet icon is read from ConfigClass when the lambda runs, not when this
                // method is called.
                MessageListener.Instance.ReceiveIconMessage(ConfigClass.getInternetIcon(), message);
            }));
        }

        public static void ReceiveVersion()
        {
            Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Background, new System.Action(()
            => {
                // Sends "Version: " followed by the executing assembly's four-part version number.
                MessageListener.Instance.ReceiveVersion("Version: " + System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString());
            }));
        }

        public static void ReceiveDownloadCount(string count)
        {
            Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Background, new System.Action(()
            => {
                MessageListener.Instance.ReceiveDownloadCount(count);
            }));
        }

        /// <summary>
        /// Enables or disables the download, settings and collection buttons together, on whichever
        /// main window App.Metro selects.
        /// </summary>
        public static void ReceiveEnableButtons(bool enabled)
        {
            Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Background, new System.Action(()
            => {
                if (App.Metro)
                {
                    WindowsHelper.win8.btnDownload.IsEnabled = enabled;
                    WindowsHelper.win8.btnSettings.IsEnabled = enabled;
                    WindowsHelper.win8.btnCollection.IsEnabled = enabled;
                }
                else
                {
                    WindowsHelper.winNorm.btnDownload.IsEnabled = enabled;
                    WindowsHelper.winNorm.btnCollection.IsEnabled = enabled;
                    WindowsHelper.winNorm.btnSettings.IsEnabled = enabled;
                }
            }));
        }
        /// <summary>
        /// Delivers the same call as setSiteCodeText, but queued at Background priority instead of
        /// Normal.
        /// </summary>
        public static void ReceiveSiteCodeMessage(string message)
        {
            DispatcherHelper.DoEvents();
            Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Background, new System.Action(()
            => {
                MessageListener.Instance.ReceiveSiteCodeMessage(message);
            }));
        }

        public static void ReceiveSaveToPathMessage(string message)
        {
            DispatcherHelper.DoEvents();
            Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Background, new System.Action(()
            => {
                MessageListener.Instance.ReceiveSaveToPathMessage(message);
            }));
        }

        /// <summary>
        /// Queued at Background, so it runs after any Normal-priority window changes already
        /// waiting in the queue.
        /// </summary>
        public static void ReceiveServerMessage(string message)
        {
            DispatcherHelper.DoEvents();
            Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Background, new System.Action(()
            => {
                MessageListener.Instance.ReceiveServerMessage(message);
            }));
        }
    }
}
