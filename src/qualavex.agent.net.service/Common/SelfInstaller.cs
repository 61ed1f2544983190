/*
 * Installs or uninstalls the running assembly through the .NET managed installer, passing the
 * assembly's own file location, and turns any exception into a false result instead of letting it
 * propagate.
 */
using System.Reflection;
using System.Configuration.Install;
using System.ServiceProcess;
using qualavex.agent.net.service.Model;
using qualavex.agent.net.service.dataAccess;

namespace qualavex.agent.net.service.Common
{
    public static class SelfInstaller
    {
        private static readonly string _exePath = Assembly.GetExecutingAssembly().Location;
        public static bool InstallMe()
        {
            try
            {
                ManagedInstallerClass.InstallHelper(new string[] { _exePath });
            }
            catch
            {
                return false;
            }
            return true;
        }
        public static bool UninstallMe()
        {
            try
            {
                // The "/u" switch before the path makes the helper uninstall instead of install.
                ManagedInstallerClass.InstallHelper(new string[] { "/u", _exePath });
            }
            catch
            {
                return false;
            }
            return true;
        }
    }
}
