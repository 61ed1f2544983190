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
            ServiceBase.Run(new EDI_Service());
            return 0;
        }
    }
}
