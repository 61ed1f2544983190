/*
 * Holds the agent's global state in static properties shared by discovery, the TCP client and the
 * windows, and derives the status icons from it. InitialiseStaticConfig resets the flags, creates
 * availableHosts and the event list, starts the broker, and queues two jobs on the UI dispatcher.
 * Those jobs build the green, orange and red dot images and the tray icon with its Show/Hide and
 * Exit menu. The icon getters return those images, so they give null until the queued work has
 * run. showWindowEvent, wired to the tray menu, toggles the status or connection window according
 * to the connection flags.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading;
using System.Windows;
using System.Windows.Threading;
using qualavex.agent.net.Broker;
using qualavex.agent.net.logging;
using qualavex.agent.net.messaging;
using qualavex.agent.net.tcpclient;
using System.Collections.Concurrent;
using Hardcodet.Wpf.TaskbarNotification;
using System.Windows.Media.Imaging;
using System.Windows.Interop;
using qualavex.agent.net.Properties;
using System.Windows.Media;
using System.Windows.Controls;
using qualavex.agent.net.BrowserHelper;
using System.Diagnostics;
using System.Threading.Tasks;

namespace qualavex.agent.net.config
{
    public static class ConfigClass
    {
        #region Properties
        public static bool internetStatus { get; set; }
        /// <summary>
        /// True while connected to a server. Discovery reads it to choose its broadcast interval,
        /// and the icon and window logic read it too.
        /// </summary>
        public static bool serverStatus { get; set; }
        public static int timerCount { get; set; }
        public static string serverIP { get; set; }
        public static int tcpPortNo { get; set; }
        public static string hostName { get; set; }
        public static TCPClient client { get; set; }
        public static bool mainWindowShow { get; set; }
        /// <summary>
        /// Holds entries of the form "ip (name)", which discovery adds on the UI thread.
        /// </summary>
        public static ObservableCollection<string> availableServers { get; set; }
        /// <summary>
        /// Maps a server ip to its name. Every InitialiseStaticConfig call replaces it with an
        /// empty dictionary, while availableServers is created only when it is null.
        /// </summary>
        public static Dictionary<String, String> availableHosts { get; set; }
        public static bool hasConfig { get; set; }
        public static bool isSetup { get; set; }
        public static TaskbarIcon notificationIcon { get; set; }
        public static bool showWindow { get; set; }
        public static List<string> recentEventList { get; set; }
        public static BrowserClass browserClass { get; set; }
        // A field, so the receiving and dispatcher threads can count with Interlocked.
        public static int downloadCount;
        public static bool shutdown { get; set; }
        public static ImageSource green { get; set; }
        public static ImageSource orange { get; set; }
        public static ImageSource red { get; set; }
        public static string fullServerIPandName { get; set; }
        public static string tempServerIP { get; set; }
        public static string tempFullServerIPandName { get; set; }
        public static bool isSelectingDifferentServer { get; set; }
        public static int reconnectCount { get; set; }
        /// <summary>
        /// Cleared by InitialiseStaticConfig; showWindowEvent polls it before it swaps the splash
        /// for the status window.
        /// </summary>
        public static bool readyState { get; set; }
        #endregion

        /// <summary>
        /// Works like getInternetIcon but gives orange instead of red when offline.
        /// </summary>
        public static ImageSource getOrangeInternetIcon()
        {
            if (!internetStatus)
                return ConfigClass.orange;
            else
                return ConfigClass.green;
        }

        public static ImageSource getInternetIcon()
        {
            if (!internetStatus)
                return ConfigClass.red;
            else
                return ConfigClass.green;
        }

        /// <summary>
        /// Gives orange when servers have been discovered but none is connected, green when
        /// connected, and red otherwise. For example, two listed servers with serverStatus false
        /// give orange. A null list ends in the catch and returns null.
        /// </summary>
        public static ImageSource getServerIcon()
        {
            try
            {
                if (availableServers.Count > 0 && !serverStatus)
                {
                    return ConfigClass.orange;
                }
                else if (serverStatus)
                {
                    return ConfigClass.green;
                }
                else
                {
                    return ConfigClass.red;
                }
            }
            catch (Exception ex)
            {
                EventLoggingClass.LogMsg("Error occurred at loading server icon: " + ex.StackTrace, "E");
                return null;
            }
        }

        /// <summary>
        /// Counts discovered servers only; it does not check whether any of them is connected.
        /// </summary>
        public static bool isServerAvailable()
        {
            if (availableServers.Count > 0)
                return true;
            else
                return false;
        }


        /// <summary>
        /// Application.Current must exist when this runs, because the image and tray setup is
        /// queued on its dispatcher.
        /// </summary>
        public static void InitialiseStaticConfig()
        {
            // Created only on the first call; later calls keep the entries it already has.
            if (availableServers == null)
                availableServers = new ObservableCollection<string>();

            serverStatus = false;
            internetStatus = false;
            serverIP = "";
            hasConfig = false;
            ClientBroker.initialiseBroker();
            availableHosts = new Dictionary<string, string>();
            showWindow = false;
            recentEventList = new List<string>();
            isSelectingDifferentServer = false;
            reconnectCount = 0;
            readyState = false;

            // Runs later on the UI thread, so green, orange, red and notificationIcon stay null
            // until the dispatcher gets to it.
            Application.Current.Dispatcher.BeginInvoke(
                            new Action(() =>
                {
                    // Each GDI bitmap and its source are freed once copied.
                    System.Drawing.Bitmap bitmap = Resources.greendot;
                    // GetHbitmap returns a GDI handle that the caller must free.
                    // CreateBitmapSourceFromHBitmap copies the pixels, so the handle can be
                    // deleted right after.
                    IntPtr bmpPt = bitmap.GetHbitmap();
                    green = Imaging.CreateBitmapSourceFromHBitmap(bmpPt, System.IntPtr.Zero, System.Windows.Int32Rect.Empty, System.Windows.Media.Imaging.BitmapSizeOptions.FromEmptyOptions());
                    helper.Helper.DeleteObject(bmpPt);
                    bitmap.Dispose();

                    bitmap = Resources.orangedot;
                    bmpPt = bitmap.GetHbitmap();
                    orange = Imaging.CreateBitmapSourceFromHBitmap(bmpPt, System.IntPtr.Zero, System.Windows.Int32Rect.Empty, System.Windows.Media.Imaging.BitmapSizeOptions.FromEmptyOptions());
                    helper.Helper.DeleteObject(bmpPt);
                    bitmap.Dispose();

                    bitmap = Resources.reddot;
                    bmpPt = bitmap.GetHbitmap();
                    red = Imaging.CreateBitmapSourceFromHBitmap(bmpPt, System.IntPtr.Zero, System.Windows.Int32Rect.Empty, System.Windows.Media.Imaging.BitmapSizeOptions.FromEmptyOptions());
                    helper.Helper.DeleteObject(bmpPt);

                    bitmap.Dispose();
                    bmpPt = IntPtr.Zero;
                    // create notification icon.
                    notificationIcon = new TaskbarIcon();
                    notificationIcon.Width = 300;
                    notificationIcon.Height = 100;
                    notificationIcon.Icon = Resources.qualavex_icon;
                    notificationIcon.ToolTipText = Resources.ApplicationName;

                    ContextMenu cMenu = new ContextMenu();
                    cMenu.Name = "Menu";

                    MenuItem exitItem = new MenuItem();
                    exitItem.Header = "Exit";
                    exitItem.Click += menuItemExitEvent;

                    MenuItem showHideItem = new MenuItem();
                    showHideItem.Header = "Show/Hide";
                    showHideItem.Click += showWindowEvent;

                    cMenu.Items.Add(showHideItem);
                    cMenu.Items.Add(new Separator());
                    cMenu.Items.Add(exitItem);

                    notificationIcon.ContextMenu = cMenu;

                    
                }));
        }

        /// <summary>
        /// Ends the process at once with exit code 1 through Environment.Exit, rather than through
        /// Application.Shutdown.
        /// </summary>
        public static void menuItemExitEvent(object sender, RoutedEventArgs e)
        {
            // closes the application
            Environment.Exit(1);
        }
        // show hide window (based on reconnecting/disconnecting)
        public static void showWindowEvent(object sender, RoutedEventArgs e)
        {
            // While setup is running, no window is touched, but showWindow is still flipped at the
            // end.
            if (!isSetup)
            {
                // disconnected or suspect disconnected.
                if (mainWindowShow)
                {
                    // When the status window is visible it is hidden. Otherwise a splash is shown
                    // while a background task waits for readyState.
                    if (WindowsHelper.statusWindow.Visibility == Visibility.Visible)
                    {
                        WindowsHelper.statusWindow.Hide();
                    }
                    else
                    {
                        MessageListener.Instance.ReceiveMessage("Initiating please wait...");
                        WindowsHelper.loadingSplash.Show();
                        WindowsHelper.loadingSplash.Activate();
                        // Polling runs off the UI thread so the splash stays responsive. App.Metro
                        // only changes the poll interval, 1 s against 100 ms.
                        Task.Factory.StartNew(() =>
                        {
                            if (App.Metro)
                            {
                                while (!readyState) Thread.Sleep(1000);
                            }
                            else
                            {
                                while (!readyState)
                                {
                                    Thread.Sleep(100);
                                }
                            }
                            // WPF windows belong to the UI thread, so the swap goes back through
                            // the dispatcher.
                            Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() =>
                            {
                                WindowsHelper.loadingSplash.Hide();
                                WindowsHelper.statusWindow.Show();
                                WindowsHelper.statusWindow.Activate();
                            }));
                        });
                    }
                }
                // not connected to server. show connection window.
                if (!serverStatus)
                {
                    // showWindow decides between Hide and Show, and because it is flipped on every
                    // call, clicks alternate between the two.
                    if (showWindow)
                    {
                        WindowsHelper.connectionWindow.Hide();
                    }
                    else
                    {
                        WindowsHelper.connectionWindow.Show();
                        WindowsHelper.connectionWindow.Activate();
                    }
                }
            }
            // Flipped on every call, whichever branch ran.
            showWindow = (!showWindow) ? true : false;
        }
    }
}
