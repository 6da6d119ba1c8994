/*
 * Sets up service registration for when InstallHelper or the installer utility processes this
 * assembly. RunInstaller(true) makes the class discoverable. The constructor adds a process
 * installer that runs the service as LocalSystem and a service installer for an automatically
 * started service.
 */
using System.Configuration.Install;
using System.ServiceProcess;
using System.ComponentModel;

namespace satin_pos
{
    [RunInstaller(true)]
    public class SatinServiceInstaller : Installer
    {
        private IContainer components = null;

        public SatinServiceInstaller()
        {
            ServiceProcessInstaller ProcessInstaller = new ServiceProcessInstaller();
            ServiceInstaller ServiceInstaller = new ServiceInstaller();

            //# Service Account Information
            ProcessInstaller.Account = ServiceAccount.LocalSystem;

            //# Service Information
            ServiceInstaller.DisplayName = "Satin Pos";
            // Automatic start makes the service control manager launch the service at boot without
            // a manual start.
            ServiceInstaller.StartType = ServiceStartMode.Automatic;
            // Must equal serviceName in Program, which getService compares exactly when
            // controlling the service.
            ServiceInstaller.ServiceName = "Satin Pos";
            ServiceInstaller.Description = "BePoz Interface";

            //# Add installers to collection. Order is not important.
            Installers.Add(ProcessInstaller);
            Installers.Add(ServiceInstaller);
        }

        /// <summary> 
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            components = new Container();
        }
    }
}
