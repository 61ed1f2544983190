/*
 * Finds agent servers on the local network by UDP broadcast and records each one that replies and
 * accepts a TCP connection. AutoDiscoveryProgram runs AutoDiscoveryClient.Start on a
 * BackgroundWorker, whose progress messages go to the console, and Start sends a broadcast every
 * few seconds until Stop is called. The first send opens the UdpClient and starts an asynchronous
 * receive. From then on recv keeps one receive pending and passes each datagram, under a lock, to
 * processUDPMessage. A well-formed ACK reply is probed with testTCPClient.Connect. A reachable
 * server's port and name go into ConfigClass, and its "ip (name)" entry is added to
 * ConfigClass.availableServers on the UI dispatcher.
 */
using System;
using System.ComponentModel;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Media;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Threading;
using qualavex.agent.net.config;
using qualavex.agent.net.logging;
using qualavex.agent.net.Properties;
using qualavex.agent.net.tcpclient;
using qualavex.agent.net.mvvm.ViewModel;
using qualavex.agent.net.messaging;

namespace qualavex.agent.net.AutoDiscovery
{
    /// <summary>
    /// Start runs on the worker thread and recv on thread-pool threads; they share ServerAddress,
    /// udp and the receiving flag.
    /// </summary>
    public class AutoDiscoveryClient
    {
        /// <summary>
        /// Set by Stop and read by Start only at the top of each pass, so the loop ends after the
        /// current sleep of up to 5 seconds.
        /// </summary>
        public bool disposing = false;
        /// <summary>
        /// Default broadcast port. sendBroadcastSearchPacket overwrites it on every call from the
        /// UDPConnectPort app setting, or resets it to 62501 when that setting fails to parse.
        /// </summary>
        private int AutoDiscoveryPort = 62501;
        /// <summary>
        /// Milliseconds that serverIsReachable lets testTCPClient.Connect wait before it throws a
        /// TimeoutException.
        /// </summary>
        private int ServerSyncTimeout = 5000;
        private int AutoDiscoveryTimeout = 10000;
        private BackgroundWorker worker;
        /// <summary>
        /// Start reads this to pick its interval. processUDPMessage sets it to a replying server's
        /// IP and clears it again in its common tail.
        /// </summary>
        public string ServerAddress = string.Empty;
        public int ServerPort = 0;
        /// <summary>
        /// Reset on every pass: 3000 ms while searching and 5000 ms otherwise.
        /// </summary>
        public int sleepTimer = 0;
        /// <summary>
        /// Holds the client from the last successful probe; serverIsReachable closes it as soon as
        /// the check passes.
        /// </summary>
        public static TcpClient tcpHandle;
        /// <summary>
        /// Fixed payload of every discovery broadcast.
        /// </summary>
        byte[] packetBytes = new byte[] { 0x01, 0x02, 0x03 };
        /// <summary>
        /// Created on the first broadcast and reused for all later sends and receives.
        /// </summary>
        public UdpClient udp;
        /// <summary>
        /// The limited broadcast address paired with the discovery port, built once together with
        /// udp.
        /// </summary>
        public IPEndPoint groupEP;
        /// <summary>
        /// Serializes processUDPMessage when receive callbacks overlap.
        /// </summary>
        private object codeLock = new object();
        /// <summary>
        /// The worker thread sets this before BeginReceive and the receive callback clears it on
        /// error, so it is volatile.
        /// </summary>
        private volatile bool receiving = false;

        /// <summary>
        /// The worker must have WorkerReportsProgress set, or ReportProgress throws
        /// InvalidOperationException. The start message shows the default port, because the
        /// configured port is only read on the first send.
        /// </summary>
        public AutoDiscoveryClient(ref BackgroundWorker worker)
        {
            this.worker = worker;
            worker.ReportProgress(1, "AutoDiscovery::Started at " + AutoDiscoveryPort + "/UDP");
        }

        /// <summary>
        /// DoWork handler that loops until Stop sets disposing. A failed send is tried again on the
        /// next pass; any other exception ends the loop, and broadcasting stays stopped for the
        /// life of this worker.
        /// </summary>
        public void Start(Object sender, DoWorkEventArgs e)
        {
            try
            {
                while (!disposing)
                {
                    sleepTimer = 3000;
                    // Both branches broadcast. They differ only in the progress report and the
                    // interval: 3 s while no server is known and none is connected, and 5 s
                    // otherwise.
                    if (ServerAddress == string.Empty && !ConfigClass.serverStatus)
                    {
                        worker.ReportProgress(2, "AutoDiscovery::Looking for server..");
                        sendBroadcastSearchPacket();
                        Thread.Sleep(sleepTimer);
                    }
                    else
                    {
                        sendBroadcastSearchPacket();
                        sleepTimer = 5000;
                        Thread.Sleep(sleepTimer);
                    }
                }
            }
            catch (Exception Ex)
            {
                Console.WriteLine("UDP AutoDiscovery error: " + Ex.Message);
            }
        }

        public void Stop()
        {
            // Only sets the flag; nothing here closes the UdpClient or its pending receive.
            disposing = true;
        }

        /// <summary>
        /// Returns true when a TCP connection to host:port completes within ServerSyncTimeout, and
        /// closes that connection at once. A host that is not an IP literal, a refused connection
        /// or a timeout all end in the catch and return false with a progress report.
        /// </summary>
        private bool serverIsReachable(string host, int port)
        {
            try
            {
                tcpHandle = testTCPClient.Connect(new IPEndPoint(IPAddress.Parse(host), port), ServerSyncTimeout);
                if (tcpHandle.Connected)
                {
                    Console.WriteLine("Connected to server on host: " + host + ":" + port);
                    tcpHandle.Close();
                    return true;
                }
                else
                    return false;
            }
            catch (Exception ex)
            {
                worker.ReportProgress(1, "AutoDiscovery::Connect Error:" + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Sends one broadcast and makes sure a receive is pending to catch the replies.
        /// </summary>
        private void sendBroadcastSearchPacket()
        {
            try
            {
                // Read again on every call. A missing setting makes Parse throw on null, and a
                // non-numeric one throws a FormatException; both fall back to the default.
                AutoDiscoveryPort = Int32.Parse(System.Configuration.ConfigurationManager.AppSettings["UDPConnectPort"]);
            }
            catch
            {
                AutoDiscoveryPort = 62501;
            }

            // Built only once, so a port setting that changes later does not move groupEP.
            if (udp == null)
            {
                udp = new UdpClient();
                udp.EnableBroadcast = true;
                udp.Client.ReceiveTimeout = AutoDiscoveryTimeout;
                groupEP = new IPEndPoint(IPAddress.Parse("255.255.255.255"), AutoDiscoveryPort);
            }

            try
            {
                udp.Send(packetBytes, packetBytes.Length, groupEP);
            }
            catch (SocketException ex)
            {
                // A failed send, such as while the network is briefly down, is tried again on the
                // next pass of Start.
                worker.ReportProgress(1, "AutoDiscovery::Send error: " + ex.Message);
                return;
            }
            // One receive is pending at a time: recv starts the next one itself.
            if (!receiving)
            {
                // Set before BeginReceive so that the next pass of Start does not post a second
                // receive.
                receiving = true;
                udp.BeginReceive(new AsyncCallback(recv), null);
            }
        }

        /// <summary>
        /// Runs on a thread-pool thread. EndReceive overwrites RecvEP with the sender's endpoint.
        /// The lock keeps overlapping receives from running processUDPMessage at the same time.
        /// An exception here, such as a progress report after the worker has ended, is written to
        /// the console rather than left to end the process.
        /// </summary>
        private void recv(IAsyncResult res)
        {
            try
            {
                IPEndPoint RecvEP = new IPEndPoint(IPAddress.Any, AutoDiscoveryPort);
                byte[] receiveBytes = udp.EndReceive(res, ref RecvEP);
                lock (codeLock) processUDPMessage(receiveBytes);
                // The next receive is posted only after processing returns, and the handler's own
                // sleeps of 500 ms and 3 s delay it. Replies that arrive meanwhile wait in the
                // socket's buffer.
                udp.BeginReceive(new AsyncCallback(recv), null);
            }
            catch (Exception ex)
            {
                // The next broadcast starts receiving again.
                receiving = false;
                Console.WriteLine("AutoDiscovery::Receive error: " + ex.Message);
            }
        }

        /// <summary>
        /// Expects text like "ACK &lt;ip&gt; 7000 srv1^" split on spaces. That example gives ip as
        /// field 1, port 7000 and name "srv1^", so a trailing '^' stays in the name. Only ACK
        /// replies that pass the checks are probed and recorded.
        /// </summary>
        private void processUDPMessage(byte[] receiveBytes)
        {
            try
            {
                string message = System.Text.Encoding.ASCII.GetString(receiveBytes, 0, receiveBytes.Length);

                // A message with no '^' anywhere is dropped at once, before the ACK/NAK checks and
                // without the trailing sleep.
                if (message.LastIndexOf('^') < 0) return;
                else if (message.StartsWith("ACK", StringComparison.Ordinal))
                {
                    string[] splitRcvd = message.Split(' ');
                    int responsePort;
                    // Needs at least four fields and a port from 0 to 65535. For example, "ACK
                    // <ip> 99999 srv1^" fails the range check and is reported as garbage.
                    if (splitRcvd.Length < 4 || !Int32.TryParse(splitRcvd[2], out responsePort)
                        || responsePort < IPEndPoint.MinPort || responsePort > IPEndPoint.MaxPort)
                    {
                        Console.WriteLine("AutoDiscovery::Garbage Received?");
                        worker.ReportProgress(3, "AutoDiscovery::Garbage Received?");
                        return;
                    }
                    worker.ReportProgress(3, "AutoDiscovery::Response Server is " + splitRcvd[1] + ":" + splitRcvd[2] + " " + splitRcvd[3]);

                    // Entries use the form "ip (name)". A server already listed is not probed
                    // again; the view models are just handed the list again.
                    if (ConfigClass.availableServers.Contains(splitRcvd[1] + " (" + splitRcvd[3] + ")"))
                    {
                        Console.WriteLine("AutoDiscovery: Found same server in the list. Ignoring acknowledgement");
                        ServerAddress = string.Empty;
                        
                        
                        // set to tcp client listener
                        DispatchInvokeHelper.setConnWindowListener();
                            (Application.Current.Resources["Locator"] as ViewModelLocator).connWinViewModel.ServerList = ConfigClass.availableServers;
                            (Application.Current.Resources["Locator"] as ViewModelLocator).setupPagesViewModel.ServerList = ConfigClass.availableServers;
                        return;
                    }
                    else if (serverIsReachable(splitRcvd[1], responsePort))
                    {
                        ServerAddress = splitRcvd[1];
                        ServerPort = responsePort;
                        // The most recent reachable server overwrites the shared port and host
                        // name.
                        ConfigClass.tcpPortNo = ServerPort;
                        ConfigClass.hostName = splitRcvd[3];

                        if ((ConfigClass.availableServers != null))
                        {
                            if (ServerAddress != "")
                            {
                                // add in UI
                                Application.Current.Dispatcher.BeginInvoke(
                                    System.Windows.Threading.DispatcherPriority.Background, new Action(() =>
                                {
                                    // Checked again inside the queued action, because another
                                    // reply may have queued the same entry since the Contains test
                                    // on the receive thread.
                                    if (!ConfigClass.availableServers.Contains(splitRcvd[1] + " (" + ConfigClass.hostName + ")"))
                                    {
                                        ConfigClass.availableServers.Add(splitRcvd[1] + " (" + ConfigClass.hostName + ")");
                                    }

                                    // add in dictionary and string array
                                    if (!ConfigClass.availableHosts.ContainsKey(splitRcvd[1]))
                                    {
                                        ConfigClass.availableHosts.Add(splitRcvd[1], ConfigClass.hostName);
                                    }
                                }));

                                (Application.Current.Resources["Locator"] as ViewModelLocator).connWinViewModel.ServerList = ConfigClass.availableServers;
                                (Application.Current.Resources["Locator"] as ViewModelLocator).setupPagesViewModel.ServerList = ConfigClass.availableServers;

                                // set to tcp client listener
                                DispatchInvokeHelper.setConnWindowListener();
                            }
                        }
                        else
                        {
                            if (ServerAddress != "")
                            {
                                if(!ConfigClass.availableServers.Contains(ServerAddress))
                                { 
                                    // add in UI
                                    Application.Current.Dispatcher.BeginInvoke(
                                        System.Windows.Threading.DispatcherPriority.Background, new Action(() =>
                                    {
                                        ConfigClass.availableServers.Add(splitRcvd[1] + " (" + ConfigClass.hostName + ")");
                                        ConfigClass.availableHosts.Add(splitRcvd[1], ConfigClass.hostName);
                                    }));
                                    (Application.Current.Resources["Locator"] as ViewModelLocator).connWinViewModel.ServerList = ConfigClass.availableServers;
                                    (Application.Current.Resources["Locator"] as ViewModelLocator).setupPagesViewModel.ServerList = ConfigClass.availableServers;
                                }
                                // set to tcp client listener
                                DispatchInvokeHelper.setConnWindowListener();
                            }
                        }

                        Console.Write("AutoDiscovery::Found service!");
                        // Pauses 500 ms, then falls into the common tail, which clears
                        // ServerAddress and sleeps another 3 s.
                        Thread.Sleep(500);
                    }
                    else
                    {
                        Console.WriteLine("AutoDiscovery::WARNING Server found but is unreachable. Retrying...");
                        worker.ReportProgress(3, "AutoDiscovery::WARNING Server found but is unreachable. Retrying..");
                        return;
                    }
                }
                else if (message.StartsWith("NAK", StringComparison.Ordinal))
                {
                    Console.WriteLine("AutoDiscovery::INVALID REQUEST");
                    worker.ReportProgress(3, "AutoDiscovery::INVALID REQUEST");
                }
                else
                {
                    Console.WriteLine("AutoDiscovery::Garbage Received?");
                    worker.ReportProgress(3, "AutoDiscovery::Garbage Received?");
                }

                // Reached after a reachable ACK, a NAK, or any other text that contains '^'.
                // Clearing ServerAddress keeps Start in its searching branch, and the 3 s sleep
                // holds codeLock.
                Console.WriteLine("Sleeping. No work to do.");
                ServerAddress = string.Empty;
                Thread.Sleep(3000);
            }
            catch (SocketException e)
            {
                // remove available servers
                Application.Current.Dispatcher.BeginInvoke(
                                    System.Windows.Threading.DispatcherPriority.Background, new Action(() =>
                            {
                                ConfigClass.availableServers.Clear();
                            }));

                (Application.Current.Resources["Locator"] as ViewModelLocator).connWinViewModel.ServerList = ConfigClass.availableServers;
                (Application.Current.Resources["Locator"] as ViewModelLocator).setupPagesViewModel.ServerList = ConfigClass.availableServers;
                Console.WriteLine("AutoDiscovery::Timeout. Retrying " + e.Message);
                worker.ReportProgress(1, "AutoDiscovery::Timeout. Retrying " + e.Message);
            }
        }
    }
    /// <summary>
    /// Creates an asynchronous TCP connection to a host.
    /// </summary>
    class testTCPClient
    {
        /// <summary>
        /// All state is static, so Connect handles one probe at a time, and pendingClient marks the
        /// probe the callback may answer.
        /// </summary>
        private static bool IsConnectionSuccessful = false;
        private static Exception socketexception;
        /// <summary>
        /// Reset at the start of each Connect and set in the callback's finally block, which lets
        /// WaitOne return before the timeout.
        /// </summary>
        private static ManualResetEvent TimeoutObject = new ManualResetEvent(false);
        private static TcpClient client;
        private static TcpClient pendingClient;

        /// <summary>
        /// Returns the connected client or throws. It throws the callback's stored exception when
        /// connecting failed, or a TimeoutException when no callback signals within timeoutMSec.
        /// With the 5000 ms from serverIsReachable, a silent host throws after about 5 s.
        /// </summary>
        public static TcpClient Connect(IPEndPoint remoteEndPoint, int timeoutMSec)
        {
            TimeoutObject.Reset();
            socketexception = null;

            string serverIp = Convert.ToString(remoteEndPoint.Address);
            int serverPort = remoteEndPoint.Port;
            TcpClient tcpclient = new TcpClient();
            // Recorded before BeginConnect, so a callback that completes immediately on another
            // thread still matches.
            pendingClient = tcpclient;

            tcpclient.BeginConnect(serverIp, serverPort, new AsyncCallback(CallBackMethod), tcpclient);

            if (TimeoutObject.WaitOne(timeoutMSec, false))
            {
                if (IsConnectionSuccessful)
                {
                    client = tcpclient;
                    return tcpclient;
                }
                else
                {
                    tcpclient.Close();
                    throw socketexception;
                }
            }
            else
            {
                tcpclient.Close();
                throw new TimeoutException("TimeOut Exception");
            }
        }

        /// <summary>
        /// Sends a "Client: Hi" greeting after connecting. Set runs in finally, so Connect does not
        /// wait out the full timeout when the callback fails. A late callback from a probe that
        /// already timed out is ignored, so it cannot end or decide the current probe.
        /// </summary>
        private static void CallBackMethod(IAsyncResult asyncresult)
        {
            if (asyncresult.AsyncState != pendingClient)
            {
                return;
            }
            try
            {
                // Cleared first, so a value left over from an earlier probe cannot report success.
                IsConnectionSuccessful = false;
                TcpClient tcpclient = asyncresult.AsyncState as TcpClient;

                if (tcpclient.Client != null)
                {
                    tcpclient.EndConnect(asyncresult);
                    IsConnectionSuccessful = true;

                    NetworkStream netStream = tcpclient.GetStream();
                    ASCIIEncoding encoder = new ASCIIEncoding();
                    byte[] buff = encoder.GetBytes("Client: Hi");
                    netStream.Write(buff, 0, buff.Length);
                    netStream.Flush();

                    // no data available. Just send in acknowledge so it wont wait for server acknowledge.
                    if (netStream.DataAvailable)
                    {
                        // Only what has already arrived is read, so a server that replies and keeps
                        // the connection open does not hold Connect until its timeout.
                        byte[] reply = new byte[tcpclient.Available];
                        string receivedText = encoder.GetString(reply, 0, netStream.Read(reply, 0, reply.Length));
                        Console.WriteLine("Message received: " + receivedText);
                    }
                    else
                    {
                        Console.WriteLine("TCP Handler: no data available");
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("TCP Error occurred: " + ex.Message);
                IsConnectionSuccessful = false;
                socketexception = ex;
            }
            finally
            {
                TimeoutObject.Set();
            }
        }
    }

    /// <summary>
    /// Creating an instance starts discovery at once. Only the client is kept, not the worker, and
    /// nothing in this class calls Stop.
    /// </summary>
    public class AutoDiscoveryProgram
    {
        AutoDiscoveryClient svcAutoDiscoveryClient;

        public AutoDiscoveryProgram()
        {
            BackgroundWorker discoveryWorker = new BackgroundWorker();
            // Needed because the client reports progress from its constructor onward.
            discoveryWorker.WorkerReportsProgress = true;
            discoveryWorker.WorkerSupportsCancellation = true;

            // Start the UDP service. This application will automatically discover the 
            // server and try to connect via TCP.
            svcAutoDiscoveryClient = new AutoDiscoveryClient(ref discoveryWorker);
            discoveryWorker.DoWork += new DoWorkEventHandler(svcAutoDiscoveryClient.Start);
            // BackgroundWorker raises ProgressChanged through the synchronization context of the
            // thread that called RunWorkerAsync, such as the WPF UI thread.
            discoveryWorker.ProgressChanged += new ProgressChangedEventHandler(discoveryWorker_ProgressChanged);
            discoveryWorker.RunWorkerAsync();
        }

        private void discoveryWorker_ProgressChanged(Object sender, ProgressChangedEventArgs e)
        {
            // Every report in this document passes a string as UserState, so ToString prints it
            // unchanged.
            Console.WriteLine(e.UserState.ToString());
        }
    }
}
