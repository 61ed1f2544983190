/*
 * Installer components that register the executable as a Windows service running under the
 * LocalSystem account.
 */
using System.ComponentModel;
using System.Configuration.Install;
using System.ServiceProcess;

namespace qualavex.agent.net.service
{
    /// <summary>
    /// Registers the executable as an automatic service under the name the client looks up.
    /// </summary>
    [RunInstaller(true)]
    public class ProjectInstaller : Installer
    {
        public ProjectInstaller()
        {
            ServiceProcessInstaller processInstaller = new ServiceProcessInstaller();
            processInstaller.Account = ServiceAccount.LocalSystem;
            ServiceInstaller serviceInstaller = new ServiceInstaller();
            // Both names come from EDI_Service.serviceName, the constant the service also sets as
            // its ServiceName, so the registered service and the running one carry the same name.
            serviceInstaller.ServiceName = EDI_Service.serviceName;
            serviceInstaller.DisplayName = EDI_Service.serviceName;
            serviceInstaller.StartType = ServiceStartMode.Automatic;
            Installers.Add(processInstaller);
            Installers.Add(serviceInstaller);
        }
    }
}
