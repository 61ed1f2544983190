/*
 * Connects the agent to its server and carries all traffic in both directions. The constructor
 * fixes the endpoint from ConfigClass.serverIP and a configured port, so serverIP must be set
 * before an instance is made; connect then opens the link and announces the client. Outgoing
 * traffic is either fire-and-forget through sendMessage or a blocking request through
 * requestReplyMessage, which waits for the receive handler to fill its slot in responseQueue.
 * Unsolicited packets are routed by type to balloon tips, shared ConfigClass state and window
 * updates. A disconnection resets the shared flags that these paths and the other helpers read.
 */
using qualavex.agent.net.Communication.Scs.Client;
using qualavex.agent.net.Communication.Scs.Communication.Messages;
using qualavex.agent.net.config;
using qualavex.agent.net.helper;
using qualavex.agent.net.logging;
using qualavex.agent.net.messaging;
using qualavex.agent.net.mvvm.ViewModel;
using qualavex.agent.net.settings;
using Hardcodet.Wpf.TaskbarNotification;
using Newtonsoft.Json;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Configuration;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Windows;
using System.Windows.Threading;

namespace qualavex.agent.net.tcpclient
{
    /// <summary>
    /// Request/reply client over an Scs text connection. Every packet is a JSON object with "id",
    /// "type" and "data". responseQueue maps IDs of requests awaiting a reply to their data; null
    /// means still waiting. Replies are stored on the receive thread while requesters poll on
    /// theirs, so the map is a concurrent one.
    /// </summary>
    public class TCPClient {
        private IScsClient client;
        private ConcurrentDictionary<string, object> responseQueue;

        /// <summary>
        /// When true, client_Disconnected only resets the status flags and skips the reconnect UI
        /// and the clearing of the server lists and address.
        /// </summary>
        public bool gracefulDisconnect;

        public TCPClient()
        {
            responseQueue = new ConcurrentDictionary<string, object>();

            // A missing TCPConnectPort key (ToString on null) or a value int.Parse rejects falls
            // back to port 62500.
            int port = 0;
            try
            {
                port = int.Parse(ConfigurationManager.AppSettings["TCPConnectPort"].ToString());
            }
            catch
            {
                port = 62500;
            }

            // The endpoint is fixed here, so a later change to ConfigClass.serverIP takes effect
            // only in a new instance.
            client = ScsClientFactory.CreateClient(new qualavex.agent.net.Communication.Scs.Communication.EndPoints.Tcp.ScsTcpEndPoint(ConfigClass.serverIP, port));
            client.MessageReceived += Client_MessageReceived;
            client.Disconnected += client_Disconnected;
        }

        public void connect()
        {
            // serverStatus is raised before Connect. If Connect throws, serverStatus stays true
            // and the exception reaches the caller without checkConnectionStat running.
            ConfigClass.serverStatus = true;
            client.Connect();

            // An "[ACK]" packet with empty data announces the client; no reply is awaited.
            sendMessage("[ACK]", "");

            // Resets serverStatus from the actual connection state and refreshes the server icon.
            checkConnectionStat();
        }

        public void disconnect()
        {
            client.Disconnect();
        }

        private void Client_MessageReceived(object sender, qualavex.agent.net.Communication.Scs.Communication.Messages.MessageEventArgs e)
        {
            var message = e.Message as qualavex.agent.net.Communication.Scs.Communication.Messages.ScsTextMessage;
            if (message == null)
                return;

            Console.WriteLine("[CLIENT]::Server sent a message: " + message.Text);

            Dictionary<string, object> packet = new Dictionary<string, object>();
            try
            {
                // A body of JSON null yields a null dictionary, whose ContainsKey throws and takes
                // the same discard path as malformed JSON. Nested objects and arrays come back as
                // Json.NET tokens, and numbers as long or double.
                packet = JsonConvert.DeserializeObject<Dictionary<string, object>>(message.Text);

                if (!packet.ContainsKey("id") || !packet.ContainsKey("type") || !packet.ContainsKey("data"))
                    throw (new Exception("Error parsing json object")); // compulsory field
            }
            catch (Exception)
            {
                Console.WriteLine("[CLIENT]::Contains no key. Discard invalid message (bad format)");
                return;
            }

            try
            {
                // A pending request ID takes precedence: its data is stored and the type switch is
                // skipped. Reply data that is JSON null is stored as "", so the requester is not
                // left waiting.
                if (responseQueue.ContainsKey(packet["id"].ToString()))
                {
                    // IDs are compared as text, so a reply whose id is echoed as a JSON number
                    // still matches the ticks string that requestReplyMessage registered.
                    responseQueue[packet["id"].ToString()] = packet["data"] ?? ""; // if ID in queue, assign entry to response message
                }

                else //Incoming messages handler//
                {
                    // RECEIVE_MESSAGE_FROM_SERVER //
                    switch (packet["type"].ToString())
                    {
                        // In this case and the later ones that read data, a JSON null data value
                        // makes ToString throw NullReferenceException, which the outer catch logs.
                        case "ServerError":

                            Helper.setBalloonNotificationTip("Server Error Occurred", packet["data"].ToString(), BalloonIcon.Error, false);
                            // Shown from the dispatcher, so the box does not hold up this receiving thread.
                            Application.Current.Dispatcher.BeginInvoke(new System.Action(() => MessageBox.Show(packet["data"].ToString(), "Server Error occurred", MessageBoxButton.OK, MessageBoxImage.Information)));
                            DispatchInvokeHelper.setRecentEventList(packet["data"].ToString());
                            break;

                        case "DatabaseLock":
                            Helper.setBalloonNotificationTip("Database Error Occurred", packet["data"].ToString(), BalloonIcon.Warning, false);
                            break;

                        case "DownloadError":
                            Helper.setBalloonNotificationTip("Download Error Occurred", packet["data"].ToString(), BalloonIcon.Error, false);
                            DispatchInvokeHelper.setRecentEventList(packet["data"].ToString());
                            break;

                        // Only reached for a CheckInternet packet whose id has no pending request;
                        // such a packet is ignored.
                        case "CheckInternet":
                            break;

                        case "HasConfig":
                            var hasConf = packet["data"];
                            // bool.Parse ignores case, so a JSON true (a boxed bool, whose text is
                            // "True") and the string "true" both work. Any other value throws
                            // FormatException into the outer catch.
                            ConfigClass.hasConfig = bool.Parse(hasConf.ToString());
                            break;

                        case "BroadCastSettings":
                            // Data may arrive as a JSON object, whose token ToString gives JSON
                            // text, or as a string holding JSON; both parse into the string map.
                            Dictionary<string, string> settingsDict = JsonConvert.DeserializeObject<Dictionary<string, string>>(packet["data"].ToString());

                            UserSettings.readConfigurationFromServer(settingsDict);
                            UserSettings.readOnce = false;
                            break;

                        case "FileDownloaded":

                            String filename = packet["data"].ToString();
                            // Interlocked.Increment keeps the shared counter exact when packets
                            // are handled on more than one thread, and returns the new count that
                            // is then displayed.
                            var downloaded = Interlocked.Increment(ref ConfigClass.downloadCount);
                            DispatchInvokeHelper.ReceiveDownloadCount(downloaded.ToString());

                            // Only the bare name is shown: a filename of C:\results\report.pdf
                            // appears as "report".
                            Helper.setBalloonNotificationTip("You've got Contoso Lab results!", "Downloaded " + Path.GetFileNameWithoutExtension(filename), BalloonIcon.Info, false);
                            // The last-check time here uses the current culture, while
                            // FinaliseDownloadCheck formats it with en-AU.
                            Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Background, new System.Action(()
                            => {
                                if (!App.Metro)
                                {
                                    WindowsHelper.winNorm.spinner3.Visibility = Visibility.Hidden;
                                    WindowsHelper.winNorm.txtLastCheck.Text = System.DateTime.Now.ToString();
                                }
                                else
                                {
                                    WindowsHelper.win8.spinner3.Visibility = Visibility.Hidden;
                                    WindowsHelper.win8.txtLastCheck.Text = System.DateTime.Now.ToString();
                                }
                            }));

                            DispatchInvokeHelper.setRecentEventList("Downloaded " + Path.GetFileNameWithoutExtension(filename));
                            break;

                        // Shows the spinner and sets the last-check text to "Checking" until
                        // FileDownloaded or FinaliseDownloadCheck hides it again.
                        case "InitiateDownloads":
                            Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Background, new System.Action(()
                            => {
                                if (!App.Metro)
                                {
                                    WindowsHelper.winNorm.spinner3.Visibility = Visibility.Visible;
                                    WindowsHelper.winNorm.txtLastCheck.Text = "Checking";
                                }
                                else
                                {
                                    WindowsHelper.win8.spinner3.Visibility = Visibility.Visible;
                                    WindowsHelper.win8.txtLastCheck.Text = "Checking";
                                }
                            }));

                            break;

                        case "FinaliseDownloadCheck":
                            // The spinner is hidden twice: once through the listener here, and
                            // again directly on the window below.
                            DispatchInvokeHelper.setDownloadSpinnerStatus("hidden");
                            Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Background, new System.Action(()
                            => {
                                if (!App.Metro)
                                {
                                    WindowsHelper.winNorm.spinner3.Visibility = Visibility.Hidden;
                                    WindowsHelper.winNorm.txtLastCheck.Text = System.DateTime.Now.ToString(new CultureInfo("en-AU"));
                                }
                                else
                                {
                                    WindowsHelper.win8.spinner3.Visibility = Visibility.Hidden;
                                    WindowsHelper.win8.txtLastCheck.Text = System.DateTime.Now.ToString(new CultureInfo("en-AU"));
                                }
                            }));
                            break;

                        case "DownloadCount":
                            Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Background, new System.Action(()
                            => {
                                // Only the win8 window shows a count badge. On winNorm this packet
                                // changes nothing, not even the counter, because the increment
                                // sits inside the Metro branch.
                                if (App.Metro)
                                {
                                    WindowsHelper.win8.btnDownload.Count = Interlocked.Increment(ref ConfigClass.downloadCount).ToString();
                                }
                            }));
                            break;

                        default:
                            break;
                    }
                }
            }
            catch (Exception ex)
            {
                // Every exception from a packet handler ends here. The error goes to the console,
                // to the server through LogMsg when connected, and to the recent-events list.
                string errorMsg = "Invalid format of data in replyback message " + ex.Message;
                Console.WriteLine(errorMsg);
                EventLoggingClass.LogMsg(errorMsg, "E");
                DispatchInvokeHelper.setRecentEventList(errorMsg);
            }
        }

        /// <summary>
        /// Blocks the caller, with no timeout, until a reply with the same id arrives or
        /// serverStatus goes false. Returns the reply data; "" when the id is already taken or the
        /// reply data was JSON null; and -1 when the connection drops or sending throws.
        /// </summary>
        public object requestReplyMessage(string type, object data)
        {
            BackgroundWorker backworker = new BackgroundWorker();
            backworker.WorkerReportsProgress = false;
            backworker.WorkerSupportsCancellation = false;
            backworker.DoWork += new DoWorkEventHandler(backworker_DoWork);
            backworker.RunWorkerAsync();

            try
            {
                Dictionary<string, object> packet = new Dictionary<string, object>();
                // DateTime.Now advances more coarsely than one tick, so two requests in quick
                // succession can produce the same ID; the second then returns "" and sends
                // nothing.
                string ID = DateTime.Now.Ticks.ToString();
                packet.Add("id", ID);
                packet.Add("type", type);
                packet.Add("data", data);

                if (responseQueue.ContainsKey(ID))
                    return ""; // if ID generated by timestamp "somehow exists in Dictioanry"

                // The null value marks the request as waiting. Client_MessageReceived replaces it
                // with non-null data, which ends the loop below.
                responseQueue.TryAdd(ID, null); // add response ID into queue of messages to dispatch
                // send Request Dictionary with formatted ID

                var message = new ScsTextMessage(JsonConvert.SerializeObject(packet));
                client.SendMessage(message);

                // client_Disconnected clears serverStatus, and that is what ends the wait when no
                // reply comes.
                while (ConfigClass.serverStatus)
                {
                    if (responseQueue[ID] != null)// any incoming ID matching the ID tag defined in packet
                    {
                        object response;
                        responseQueue.TryRemove(ID, out response);
                        return response; // exit point
                    }

                    DispatcherHelper.DoEvents();
                }

                return -1;
            }
            catch (Exception ex)
            {
                // Logged at level "F"; the two-argument LogMsg forwards it only if serverStatus is
                // still true.
                EventLoggingClass.LogMsg("Network Disconnection error: " + ex.Message, "F");
                Console.WriteLine("Could not send requestReplyMessage");
                return -1;
            }
        }

        private void backworker_DoWork(object sender, EventArgs e) { }

        private void client_Disconnected(object sender, EventArgs e)
        {
            try
            {
                // The flags are reset first, so a waiting requestReplyMessage loop returns -1 and
                // later LogMsg calls stop forwarding, even on the graceful path.
                ConfigClass.serverStatus = false;
                ConfigClass.hasConfig = false;
                UserSettings.readOnce = false;
                // With gracefulDisconnect set, the method returns here and keeps serverIP and the
                // server lists.
                if (gracefulDisconnect)
                    return;

                // The reconnect UI runs only when servers had been discovered; with an empty list,
                // only serverIP is cleared.
                if (ConfigClass.availableServers.Count > 0)
                {
                    // Replaced with a fresh collection, which the next line also assigns to the
                    // connection window view model taken from the "Locator" resource.
                    ConfigClass.availableServers = new ObservableCollection<string>();
                    ((ViewModelLocator)(Application.Current.Resources["Locator"])).connWinViewModel.ServerList = ConfigClass.availableServers;
                    ConfigClass.availableHosts = new Dictionary<string, string>();
                    DispatchInvokeHelper.showStatusWindow(false);
                    // Its lambda is queued at Background priority, below the Normal priority of
                    // the window calls queued around it.
                    DispatchInvokeHelper.setConnWindowListener();
                    DispatchInvokeHelper.showConnectionWindow(true);
                    DispatchInvokeHelper.gracefulShutdown();
                }
                ConfigClass.serverIP = "";
            }
            catch (Exception ex)
            {
                ConfigClass.serverStatus = false;
                ConfigClass.serverIP = "";
                // Logs the inner exception's stack trace when there is one, otherwise the
                // exception's own.
                EventLoggingClass.LogMsg("CP Client has encountered exception: " + (ex.InnerException != null ? ex.InnerException.StackTrace : ex.StackTrace), "E");
                Console.WriteLine("TCP Client has encountered exception: " + ex.Message);
            }
            Console.WriteLine("Server is degraded ...");
        }

        /// <summary>
        /// Fire-and-forget: the id is the numeric tick count and is not registered in
        /// responseQueue, so any reply is routed by type instead. Exceptions are swallowed.
        /// </summary>
        public void sendMessage(String type, object data)
        {
            try
            {
                Dictionary<String, object> packet = new Dictionary<string, object>();
                packet.Add("id", DateTime.Now.Ticks);
                packet.Add("type", type);
                packet.Add("data", data);

                var message = new ScsTextMessage(JsonConvert.SerializeObject(packet));
                client.SendMessage(message);
            }
            catch (Exception)
            {
            }
        }

        public Boolean checkConnectionStat()
        {
            // Compares the state enum by name, so only the value named Connected counts; any other
            // state sets serverStatus false.
            if (client.CommunicationState.ToString() == "Connected")
            {
                ConfigClass.serverStatus = true;
                DispatchInvokeHelper.setStatusIcon();
                return true;
            }
            else
            {
                ConfigClass.serverStatus = false;
                DispatchInvokeHelper.setStatusIcon();
                return false;
            }
        }
    }
}
