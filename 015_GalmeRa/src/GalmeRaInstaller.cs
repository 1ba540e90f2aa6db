/*
 * Registers the program as a Windows service named GalmeRa that runs under the LocalSystem account
 * and starts automatically. The RunInstaller attribute lets installation tools such as InstallUtil
 * find this installer.
 */
using System.Configuration.Install;
using System.ServiceProcess;

namespace GalmeRa {
  [System.ComponentModel.RunInstaller(true)]
  public class GalmeRaInstaller:System.Configuration.Install.Installer {
    public GalmeRaInstaller() {
      ServiceProcessInstaller processInstaller = new ServiceProcessInstaller();
      ServiceInstaller serviceInstaller = new ServiceInstaller();

      processInstaller.Account = ServiceAccount.LocalSystem;
      serviceInstaller.StartType = ServiceStartMode.Automatic;
      serviceInstaller.ServiceName = "GalmeRa";
      serviceInstaller.DisplayName = "Zalnotor Control Service";
      Installers.Add(serviceInstaller);
      Installers.Add(processInstaller);
    }

  }
}
