/*
 * Registers the program as a Windows service that runs under the LocalSystem account and starts
 * automatically. The installer framework uses it because of the RunInstaller attribute.
 */
using System.ServiceProcess;
using System.ComponentModel;
using System.Configuration.Install;


namespace Selrinor
{
    [RunInstaller(true)]
    public class WindowsServiceInstaller : Installer
    {
        public WindowsServiceInstaller()
        {
            ServiceProcessInstaller processInstaller = new ServiceProcessInstaller();
            ServiceInstaller serviceInstaller = new ServiceInstaller();

            // LocalSystem needs no credentials, so the user name and password are left null.
            processInstaller.Account = ServiceAccount.LocalSystem;
            processInstaller.Username = null;
            processInstaller.Password = null;

            serviceInstaller.DisplayName = "Arq 7 Agent";
            serviceInstaller.StartType = ServiceStartMode.Automatic;

            serviceInstaller.ServiceName = "Arq7Agent";

            this.Installers.Add(processInstaller);
            this.Installers.Add(serviceInstaller);
        }
    }
}
