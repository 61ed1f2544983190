/*
 * Static helpers for a WPF tray agent, sharing state through static fields of ConfigClass,
 * WindowsHelper and UserSettings rather than through parameters. checkServerStatus asks
 * ConfigClass.client whether the internet is reachable and whether the connection is up. It shows
 * the answers as tooltips on whichever status window exists, trying winNorm before win8, and sets
 * ConfigClass.timerCount: 10 when the check runs to its end, 5 after an exception. The other
 * members save settings, show tray balloons, find a local IPv4 address, and create, resolve and
 * delete .lnk shortcuts through the Windows Script Host and Shell COM objects. They also confirm
 * application exit, pause while keeping the UI responsive, shorten text and ping a host.
 */
using System;
using System.Linq;
using System.IO;
using System.Net;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Controls;
using System.Windows.Threading;
using System.Threading.Tasks;
using System.Reflection;
using System.ComponentModel;

using Hardcodet.Wpf.TaskbarNotification;


using qualavex.agent.net.logging;
using qualavex.agent.net.config;
using qualavex.agent.net.messaging;
using qualavex.agent.net.settings;


namespace qualavex.agent.net.helper
{
    /// <summary>
    /// Holds only static members; checkInternetCount is the one mutable field it owns.
    /// </summary>
    class Helper 
    {
        /// <summary>
        /// Counts checkServerStatus calls made while ConfigClass.internetStatus is false. Nothing
        /// in this class resets it, so once it exceeds 3 the "Checking ..." branch is no longer
        /// taken.
        /// </summary>
        public static int checkInternetCount = 0;

		/// <summary>
		/// Sends CheckInternet with no payload and reads nothing back; checkServerStatus uses
		/// requestReplyMessage instead when it needs the answer.
		/// </summary>
		public static void checkInterConnection()
		{
			ConfigClass.client.sendMessage("CheckInternet", null);
		}
		
        /// <summary>
        /// Sends HasConfig with no payload; no reply is read here.
        /// </summary>
        public static void checkHasConfig()
        {
            ConfigClass.client.sendMessage("HasConfig", null);
        }
		
		/// <summary>
		/// Runs one status cycle. It can return early when no status window exists, during the
		/// first three offline cycles, or while serverStatus is false; otherwise it queries the
		/// internet state, updates icons and tooltips, and reports the connection state. Tooltip
		/// changes are queued with BeginInvoke, so they happen later on the UI thread, and
		/// exceptions inside those lambdas are not caught by this method's catch.
		/// </summary>
		public static void checkServerStatus()
        {
            try
            {
                // Without either window there is nothing to update, so the cycle ends and
                // timerCount keeps its previous value.
                if (WindowsHelper.win8 == null && WindowsHelper.winNorm == null)
                {
                    return;
                }

                // This first icon refresh runs before any early return; a second one follows once
                // internetStatus is re-read below.
                DispatchInvokeHelper.setStatusIcon();

                if (!ConfigClass.internetStatus)
                {
                    // Example with internetStatus false: calls 1, 2 and 3 post "Checking ..." and
                    // return here, while call 4 and later fall through to the server test.
                    checkInternetCount++;

                    if (checkInternetCount <= 3)
                    {
                        // BeginInvoke queues the change on the thread that owns the windows and
                        // does not wait for it; winNorm is tested again when the lambda runs.
                        Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.DataBind, new Action(() =>
                                                                            {
                                                                                if (WindowsHelper.winNorm != null)
                                                                                {
                                                                                    WindowsHelper.winNorm.imgInternetStatus.ToolTip = "Checking ...";
                                                                                }
                                                                                else
                                                                                {
                                                                                    WindowsHelper.win8.imgInternetStatus.ToolTip =
                                                                                        "Checking ...";
                                                                                }
                                                                                // This write to internetStatus also happens later,
                                                                                // when the lambda runs on the UI thread.
                                                                                ConfigClass.internetStatus = false;
                                                                            }));

                        return;
                    }
                }

                // While serverStatus is false, no reply is requested; the method shows the
                // unreachable tooltip and returns with timerCount unchanged.
                if (!ConfigClass.serverStatus)
                {
                    Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.DataBind, new Action(() =>
                                                                        {
                                                                            if (WindowsHelper.winNorm != null)
                                                                            {
                                                                                WindowsHelper.winNorm.imgInternetStatus.ToolTip = "Contoso Diagnostics Server is unreachable";
                                                                            }
                                                                            else
                                                                            {
                                                                                WindowsHelper.win8.imgInternetStatus.ToolTip =
                                                                                    "Contoso Diagnostics Server is unreachable";
                                                                            }
                                                                            ConfigClass.internetStatus = false;
                                                                        }));

                    return;
                }

                // Waits for the reply. Its ToString must read "True" or "False" in any case;
                // anything else makes bool.Parse throw, and a null reply throws too, both ending
                // in the catch with timerCount 5.
                var requestCheck = ConfigClass.client.requestReplyMessage("CheckInternet",null);
					
                ConfigClass.internetStatus = bool.Parse(requestCheck.ToString());

                DispatchInvokeHelper.setStatusIcon();

                if (ConfigClass.internetStatus)
                {
                    Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.DataBind, new Action(() =>
                                                                        {
                                                                            if (WindowsHelper.winNorm != null)
                                                                            {
                                                                                WindowsHelper.winNorm.imgInternetStatus.ToolTip = "Contoso Diagnostics Server is reachable";
                                                                            }
                                                                            else
                                                                            {
                                                                                WindowsHelper.win8.imgInternetStatus.ToolTip =
                                                                                    "Contoso Diagnostics Server is reachable";
                                                                            }
                                                                        }));

                    DispatchInvokeHelper.setInternetStatusIcon();
                }
                else
                {
                    Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.DataBind, new Action(() =>
                                                                        {
                                                                            if (WindowsHelper.winNorm != null)
                                                                            {
                                                                                WindowsHelper.winNorm.imgInternetStatus.ToolTip = "Contoso Diagnostics Server unreachable, you may experience timeouts from downloading.";
                                                                            }
                                                                            else
                                                                            {
                                                                                WindowsHelper.win8.imgInternetStatus.ToolTip =
                                                                                    "Contoso Diagnostics Server unreachable, you may experience timeouts from downloading.";
                                                                            }
                                                                        }));

                    DispatchInvokeHelper.setInternetStatusIcon();
                }

                ConfigClass.timerCount = 10;

                if (ConfigClass.client != null)
                {
                    // On failure both tooltips show offline. If serverStatus is false and
                    // availableServers is non-empty when the lambda runs, the internet tooltip is
                    // then overwritten with the "available but not connected" text.
                    if (!ConfigClass.client.checkConnectionStat())
                    {
                        Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.DataBind, new Action(() =>
                                                                            {
                                                                                if (WindowsHelper.winNorm != null)
                                                                                {
                                                                                    WindowsHelper.winNorm.imgInternetStatus.ToolTip = "Contoso Diagnostics Server is unreachable, you may experience timeouts from downloading.";

                                                                                    WindowsHelper.winNorm.imgServerConnStatus.ToolTip = "Offline: No server detected";
                                                                                }
                                                                                else
                                                                                {
                                                                                    WindowsHelper.win8.imgInternetStatus.ToolTip = "Contoso Diagnostics Server is unreachable, you may experience timeouts from downloading.";

                                                                                    WindowsHelper.win8.imgServerConnStatus.ToolTip = "Offline: No server detected";
                                                                                }

                                                                                if (!ConfigClass.serverStatus &&
                                                                                    ConfigClass.availableServers.Count > 0)
                                                                                {
                                                                                     if (WindowsHelper.winNorm != null)
                                                                                     {
                                                                                         WindowsHelper.winNorm.imgInternetStatus.ToolTip = "Servers available but not connected.";
                                                                                     }
                                                                                     else
                                                                                     {
                                                                                         WindowsHelper.win8.imgInternetStatus.ToolTip = "Servers available but not connected.";
                                                                                     }
                                                                                }
                                                                            }));
                    }
                    else
                    {
                        // ConfigClass.serverIP is read when the lambda runs, not when it is
                        // queued.
                        Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.DataBind, new Action(() =>
                                                                            {
                                                                                if (WindowsHelper.winNorm != null)
                                                                                {
                                                                                    WindowsHelper.winNorm.imgServerConnStatus.ToolTip = "Online: Connected to " + ConfigClass.serverIP;
                                                                                }
                                                                                else
                                                                                {
                                                                                    WindowsHelper.win8.imgServerConnStatus.ToolTip = "Online: Connected to " + ConfigClass.serverIP;
                                                                                }
                                                                            }));
                    }
                }

                // Also set before the connection test, so a completed cycle ends with 10 on either
                // branch.
                ConfigClass.timerCount = 10;
            }
            catch (Exception ex)
            {
                // Only exceptions thrown on this thread land here, for example from the reply
                // parse or the connection test; a shorter timerCount of 5 follows.
                Console.WriteLine("Occurred at checking internet service. " + ex.Message);

                ConfigClass.timerCount = 5;
            }
        }

		/// <summary>
		/// Saves one user setting. cServerHost is stored as a string and every other name as a bool
		/// parsed from settingValue.ToString(). A value like "yes" therefore throws
		/// FormatException, and a null value throws NullReferenceException, before Save is reached.
		/// </summary>
		public static void writeToAppConfig(string settingName, object settingValue)
		{
		    if (settingName == "cServerHost")
		    {
		        Properties.Settings.Default[settingName] = settingValue.ToString();
		    }
		    else
		    {
                Properties.Settings.Default[settingName] = bool.Parse(settingValue.ToString());
		    }
		    
		    // Save writes every setting of Settings.Default, not only the one just changed.
		    Properties.Settings.Default.Save();
		}

		/// <summary>
		/// Shows a balloon when UserSettings.notifyAlert is on. When it is off, only calls passing
		/// optionalStartup = true still show one.
		/// </summary>
		public static void setBalloonNotificationTip(string title,
		                                             string message,
		                                             Hardcodet.Wpf.TaskbarNotification.BalloonIcon iconType,
		                                             bool optionalStartup = false)
		{
			if (UserSettings.notifyAlert)
			{
				ConfigClass.notificationIcon.ShowBalloonTip(title, message, iconType);	
			}
			else
			{
				if (optionalStartup)
					ConfigClass.notificationIcon.ShowBalloonTip(title, message, iconType);
			}
		}

		/// <summary>
		/// Returns the last IPv4 address listed for the machine's host name; with two IPv4 entries
		/// the second wins. Errors from Dns.GetHostEntry are not caught and reach the caller.
		/// </summary>
		public static string getLocalIPAddress()
		{
		    string localIP = "";
            IPHostEntry host;
            host = Dns.GetHostEntry(Dns.GetHostName());

            foreach (var ip in host.AddressList)
            {
                // InterNetwork is the enum name for IPv4, so IPv6 entries are skipped by this text
                // comparison.
                if (ip.AddressFamily.ToString() == "InterNetwork")
                {
                    localIP = ip.ToString();
                }
            }

            // An empty result means no IPv4 entry was listed, and the loopback address is returned
            // so the caller still gets a parsable address.
            if (localIP == "" || localIP == null)
            {
                localIP = "127.0.0.1";
                Console.WriteLine("CONFIG SET ERROR: no ip found. Using loopback address ... ");
            }
			
			return localIP;
		}

	    /// <summary>
	    /// Writes a shortcut named after Resources.ApplicationName plus ".lnk", placed in the
	    /// user's Startup folder when type is "startup" and on the desktop for any other value,
	    /// including null. Any failure is logged with level "E" and shown in a message box, and
	    /// nothing is rethrown.
	    /// </summary>
	    public static void CreateShortcut(string type)
		{
			try
			{
				IWshRuntimeLibrary.WshShellClass wshShell = new IWshRuntimeLibrary.WshShellClass();
				IWshRuntimeLibrary.IWshShortcut shortcut;
				string startUpFolderPath = "";
				
				if (type == "startup") {
					startUpFolderPath = Environment.GetFolderPath(Environment.SpecialFolder.Startup);
				} else {
					startUpFolderPath = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
				}

	            shortcut =(IWshRuntimeLibrary.IWshShortcut) wshShell.CreateShortcut(startUpFolderPath +"\\" + qualavex.agent.net.Properties.Resources.ApplicationName + ".lnk");
	            // Target and working directory both come from the executing assembly's location,
	            // so the shortcut starts the program from its own folder.
	            shortcut.TargetPath = Assembly.GetExecutingAssembly().Location;
	            shortcut.WorkingDirectory = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
	            shortcut.Description = qualavex.agent.net.Properties.Resources.ApplicationName;

	            shortcut.Save();
        	}
			catch(Exception ex)
			{
				EventLoggingClass.LogMsg("Problem occurred trying to create shortcut: " +  ex.Message, "E");
				MessageBox.Show("Problem occurred trying to create shortcut.");
			}
		}

        /// <summary>
        /// Resolves a .lnk through the Shell COM object: the folder is opened by path, then the
        /// item is looked up by file name. When no item of that name exists, String.Empty is
        /// returned.
        /// </summary>
        public static string GetShortcutTargetFile(string shortcutFilename)
        {
            string pathOnly = System.IO.Path.GetDirectoryName(shortcutFilename);
            string filenameOnly = System.IO.Path.GetFileName(shortcutFilename);

            Shell32.Shell shell = new Shell32.ShellClass();
            Shell32.Folder folder = shell.NameSpace(pathOnly);
            Shell32.FolderItem folderItem = folder.ParseName(filenameOnly);
            if (folderItem != null)
            {
                // GetLink is read on the assumption that the item is a shortcut.
                Shell32.ShellLinkObject link = (Shell32.ShellLinkObject)folderItem.GetLink;
                return link.Path;
            }

            return String.Empty; // Not found
        }

		/// <summary>
		/// Removes the application's .lnk from the Startup folder when type is "startup", or from
		/// the desktop otherwise. The second test compares targetExeName with the expected shortcut
		/// name, not with the file's target. Example with ApplicationName "App": a file "app.LNK"
		/// is deleted when targetExeName is "App.lnk" or ".lnk", both compared case-insensitively,
		/// but not when it is "App.exe".
		/// </summary>
		public static void DeleteShortcuts(string targetExeName, string type)
        {
            string startUpFolderPath = "";
            if (type == "startup")
            {
                startUpFolderPath = Environment.GetFolderPath(Environment.SpecialFolder.Startup);
            }
            else
            {
                startUpFolderPath = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
            }
            DirectoryInfo di = new DirectoryInfo(startUpFolderPath);

            // Only the top folder is searched; subfolders are not.
            FileInfo[] files = di.GetFiles("*.lnk");

            foreach (FileInfo file in files)
            {
                string shortcutFileName = qualavex.agent.net.Properties.Resources.ApplicationName + ".lnk";
                if (file.Name.Equals(shortcutFileName, StringComparison.InvariantCultureIgnoreCase) &&
                    shortcutFileName.EndsWith(targetExeName, StringComparison.InvariantCultureIgnoreCase))
                {
                    File.Delete(file.FullName);
                }
            }
		}

	    /// <summary>
	    /// Asks for confirmation only while ConfigClass.shutdown is set; otherwise it returns
	    /// without touching e. On OK it disposes the tray icon, releases App._instanceMutex, clears
	    /// the flag and shuts the application down. On any other answer it clears the flag and,
	    /// when e is given, sets e.Cancel so a closing window stays open.
	    /// </summary>
	    public static void closeApplicationPrompt(CancelEventArgs e)
		{
			if (ConfigClass.shutdown)
		    {
				string strMsg = "Do you really want to quit?";
				string strTitle = "Contoso Diagnostics Results Delivery";
				// Cancel is the default button, so pressing Enter does not quit.
				MessageBoxResult result = MessageBox.Show(strMsg, strTitle, MessageBoxButton.OKCancel, MessageBoxImage.Exclamation, MessageBoxResult.Cancel);

				if (result == MessageBoxResult.OK)
		        {
		            ConfigClass.notificationIcon.Dispose();
                    App._instanceMutex.ReleaseMutex();
		            ConfigClass.shutdown = false;
		            Application.Current.Shutdown();
		        }
		        else
		        {
		            // The flag is cleared on both paths, so a later close prompts again only after
		            // something sets it once more.
		            ConfigClass.shutdown = false;

		            if (e != null)
		            {
		                e.Cancel = true;
		            }
		        }
		    }
		}

		/// <summary>
		/// Frees a GDI object, such as the handle Bitmap.GetHbitmap returns.
		/// </summary>
		[System.Runtime.InteropServices.DllImport("gdi32.dll")]
		public static extern bool DeleteObject(IntPtr hObject);

		/// <summary>
		/// The caller waits until the time has passed; on the UI thread the windows keep drawing
		/// meanwhile, so a status text set before the pause is seen.
		/// </summary>
		public static void sleep(int milliseconds)
		{

			// The delay runs on a pool task while the caller polls it every 20 ms. For example,
			// sleep(100) gives about five polls. On the UI thread each poll pumps queued
			// dispatcher work; on any other thread the caller simply blocks.
			Task pause = Task.Factory.StartNew(() =>
			                      {
			                      	System.Threading.Thread.Sleep(milliseconds);
			                      });
			while (!pause.Wait(20))
			{
				// Application.Current is null outside a running WPF application, and CheckAccess
				// limits pumping to the dispatcher's own thread.
				if (Application.Current != null && Application.Current.Dispatcher.CheckAccess())
				{
					DispatcherHelper.DoEvents();
				}
			}
		}

        /// <summary>
        /// Text longer than 44 characters becomes its first 40 plus "...", 43 in all; a
        /// 45-character text shrinks to 43, while one of 44 or fewer is returned unchanged. A null
        /// text throws on Length, and the catch returns it as null.
        /// </summary>
        public static string trimText(string text)
        {
            try
            {
                if (text.Length > 44)
                {
                    return text.Substring(0, 40) + "...";
                }
                return text;
            }
            catch
            {
                return text;
            }
        }

        /// <summary>
        /// Sends one echo request with Ping's default timeout. Any exception, such as a null
        /// argument or a name that cannot be resolved, leaves the result false, and the Ping is
        /// disposed afterwards.
        /// </summary>
        public static bool PingHost(string serverIP)
        {
            bool reachable = false;
            
             var ping = new System.Net.NetworkInformation.Ping();
             try
             {
                 var reply = ping.Send(serverIP);
                 reachable = (reply.Status == System.Net.NetworkInformation.IPStatus.Success);
             }
             catch
             {
                 //Ignored
             }
             ping.Dispose();
			
            return reachable;
        }

	}

	
}
