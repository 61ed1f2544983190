using System;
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

        public EDI_Service()
        {
            ServiceName = serviceName;
        }

        protected override void OnStart(string[] args)
        {
            EventLoggingClass.LogMsg("Service starting.", "I", "S");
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
            tcpServer.startServer();
            downloadTimer = new DownloadTimer(downloadTick);
            downloadTimer.Start();
            EventLoggingClass.LogMsg("Service started.", "I", "S");
        }

        protected override void OnStop()
        {
            downloadTimer.Stop();
            tcpServer.stopServer();
            EventLoggingClass.LogMsg("Service stopped.", "I", "S");
        }

        private static void downloadTick(object sender, ElapsedEventArgs e)
        {
        }
    }
}
