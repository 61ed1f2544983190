using System;
using System.IO;
using System.Reflection;
using System.ServiceProcess;
using qualavex.agent.net.service.Common;

namespace qualavex.agent.net.service
{
    public static class Program
    {
        /// <summary>
        /// "-install" and "-uninstall" register or remove the service (the client runs "-install"
        /// elevated during its setup); otherwise the service control manager runs the service.
        /// </summary>
        public static int Main(string[] args)
        {
            if (args.Length > 0 && args[0] == "-install")
            {
                return SelfInstaller.InstallMe() ? 0 : 1;
            }
            if (args.Length > 0 && args[0] == "-uninstall")
            {
                return SelfInstaller.UninstallMe() ? 0 : 1;
            }
            endBaseDirectoryWithSeparator();
            ServiceBase.Run(new EDI_Service());
            return 0;
        }

        /// <summary>
        /// The service joins folder names such as "Results\" straight onto BaseDirectory, which ends in
        /// a separator when Windows starts the service. Mono's mono-service gives the service's domain the
        /// working folder as its base, without the separator; the domain's own setup is mended here.
        /// </summary>
        private static void endBaseDirectoryWithSeparator()
        {
            string baseDirectory = AppDomain.CurrentDomain.BaseDirectory;
            PropertyInfo liveSetup = typeof(AppDomain).GetProperty("SetupInformationNoCopy", BindingFlags.NonPublic | BindingFlags.Instance);
            if (!baseDirectory.EndsWith(Path.DirectorySeparatorChar.ToString()) && liveSetup != null)
            {
                ((AppDomainSetup)liveSetup.GetValue(AppDomain.CurrentDomain, null)).ApplicationBase = baseDirectory + Path.DirectorySeparatorChar;
            }
        }
    }
}
