using System;
using System.Configuration;
using System.IO;
using System.ServiceProcess;
using System.Timers;
using qualavex.agent.net.service.config;
using qualavex.agent.net.service.dataAccess;
using qualavex.agent.net.service.helper;
using qualavex.agent.net.service.logging;
using qualavex.agent.net.tcpserver;

namespace qualavex.agent.net.service
{
    /// <summary>
    /// The Windows service: it holds the parts that the rest of the service reaches statically and
    /// sets them going in the order their callers need.
    /// </summary>
    public class EDI_Service : ServiceBase
    {
        public const string serviceName = "EllaTro EDI Service";

        public static Broker broker;
        public static TCPServer tcpServer;
        public static GnuPG gpg;
        public static DownloadTimer downloadTimer;
        public static volatile bool ProcessMessage;

        private static Timer resultScanTimer;
        private static Timer housekeepingTimer;
        private static DiscoveryResponder discoveryResponder;
        /// <summary>
        /// Held by a scan of the Results folder and by each download and import into it, so that no
        /// scan reads a file that is still being written, decrypted or copied.
        /// </summary>
        public static readonly object resultScanLock = new object();

        public EDI_Service()
        {
            ServiceName = serviceName;
        }

        protected override void OnStart(string[] args)
        {
            EventLoggingClass.LogMsg("Service starting.", "I", "S");
            ConfigClass.downloadUrl = ConfigurationManager.AppSettings["downloadUrl"] ?? ConfigClass.downloadUrl;
            ConfigClass.internetCheckUrl = ConfigurationManager.AppSettings["internetCheckUrl"] ?? ConfigClass.internetCheckUrl;
            // DBUtil, Broker and the parsers report through tcpServer, even from their catch blocks.
            tcpServer = new TCPServer();
            DBUtil.InitializeConnection();
            ConfigClass.maxDisplay = DBUtil.maxDisplay;
            // The Broker reads the site's key through gpg unless the service is in setup mode.
            gpg = new GnuPG(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "GnuPG"));
            broker = new Broker();
            Helper.checkServerStatus();
            if (!ConfigClass.isSetup)
            {
                broker.getConfig(false);
            }
            downloadTimer = new DownloadTimer(downloadTick);
            downloadTimer.Start();
            startResultProcessing();
            housekeeping(null, null);
            housekeepingTimer = new Timer(TimeSpan.FromDays(1).TotalMilliseconds);
            housekeepingTimer.Elapsed += housekeeping;
            housekeepingTimer.Start();
            tcpServer.startServer();
            startDiscoveryResponder();
            EventLoggingClass.LogMsg("Service started.", "I", "S");
        }

        protected override void OnStop()
        {
            downloadTimer.Stop();
            housekeepingTimer.Stop();
            resultScanTimer.Stop();
            tcpServer.stopServer();
            if (discoveryResponder != null)
            {
                discoveryResponder.Stop();
            }
            EventLoggingClass.LogMsg("Service stopped.", "I", "S");
        }

        /// <summary>
        /// Files in the Results folder are filed into the database (when Storage is on) by a scan at
        /// start and every minute; the Broker files each download itself.
        /// </summary>
        private static void startResultProcessing()
        {
            string resultDirectory = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Results");
            Directory.CreateDirectory(resultDirectory);
            resultScanTimer = new Timer(TimeSpan.FromMinutes(1).TotalMilliseconds);
            resultScanTimer.Elapsed += (sender, e) => scanResults();
            resultScanTimer.Start();
            scanResults();
        }

        /// <summary>
        /// One scan at a time: the ProcessMessage flag alone lets two scans through, and a parser that
        /// fails clears it while its scan is still running.
        /// </summary>
        private static void scanResults()
        {
            lock (resultScanLock)
            {
                Helper.checkResultDirectory();
            }
        }

        /// <summary>
        /// The ports fall back to 62501 (UDP) and 62500 (TCP) when their settings are missing or not a
        /// number, as the client's and the TCP server's do. Without its port the service runs on,
        /// found by its address only.
        /// </summary>
        private static void startDiscoveryResponder()
        {
            int udpPort, tcpPort;
            if (!int.TryParse(ConfigurationManager.AppSettings["UDPConnectPort"], out udpPort))
            {
                udpPort = 62501;
            }
            if (!int.TryParse(ConfigurationManager.AppSettings["TCPConnectPort"], out tcpPort))
            {
                tcpPort = 62500;
            }
            try
            {
                discoveryResponder = new DiscoveryResponder(udpPort, tcpPort);
                discoveryResponder.Start();
            }
            catch (System.Net.Sockets.SocketException e)
            {
                EventLoggingClass.LogMsg("Auto-discovery is off: UDP port " + udpPort + " cannot be used: " + e.Message, "E", "S");
            }
        }

        private static void housekeeping(object sender, ElapsedEventArgs e)
        {
            DBUtil.DeleteOldRecords();
            DBUtil.deleteMarkAsDeleted();
        }

        /// <summary>
        /// A timed check: the clients show it running, it downloads every waiting file when the site's
        /// password is good and the internet is up, and the clients show when it ended. A tick that
        /// comes while the last one still runs is skipped.
        /// </summary>
        private static void downloadTick(object sender, ElapsedEventArgs e)
        {
            if (!System.Threading.Monitor.TryEnter(downloadTimer))
            {
                return;
            }
            try
            {
                tcpServer.sendAll("Checking", "InitiateDownloads");
                Helper.checkServerStatus();
                if (ConfigClass.isPasswordOKay && ConfigClass.internetStatus)
                {
                    broker.downloadResultFiles();
                }
                tcpServer.sendAll("Done", "FinaliseDownloadCheck");
            }
            finally
            {
                System.Threading.Monitor.Exit(downloadTimer);
            }
        }
    }
}
