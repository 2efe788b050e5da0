using System;
using System.Configuration.Install;
using System.Diagnostics;
using System.ServiceProcess;

namespace Service
{
    /// <summary>
    /// This class provides installation (and subsequent un-installation) services
    /// for this windows service.
    /// </summary>
    [System.ComponentModel.RunInstaller(true)]
    public class ProjectInstaller : Installer
    {
        /// <summary>
        /// The service runs as LocalSystem, so no username or password is set.
        /// </summary>
        private ServiceProcessInstaller CIDserviceProcessInstaller;
        private ServiceInstaller CIDserviceInstaller;
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Constructor
        /// </summary>
        public ProjectInstaller()
        {
            InitializeComponent();

            // Recovery options are set after commit, because sc can only configure a service that
            // is already installed.
            Committed += ProjectInstaller_Committed;
        }

        private void ProjectInstaller_Committed(object sender, InstallEventArgs e)
        {
            // This name must match ServiceName in InitializeComponent or sc targets a different
            // service.
            SetRecoveryOptions("Collecting IDentifier Service");
        }

        /// <summary>
        /// Sets the failure recovery options for the service and configures it
        /// to restart one minute after it fails.
        /// </summary>
        /// <param name="serviceName">The name of the service.</param>
        /// <remarks>
        /// This code isn't really safe if the service name contains characters
        /// that need to be quoted for the command line.
        /// </remarks>
        private static void SetRecoveryOptions(string serviceName)
        {
            int exitCode;
            using (var process = new Process())
            {
                var startInfo = process.StartInfo;
                // The Windows sc tool is run with no console window.
                startInfo.FileName = "sc";
                startInfo.WindowStyle = ProcessWindowStyle.Hidden;

                // tell Windows that the service should restart if it fails
                startInfo.Arguments = string.Format("failure \"{0}\" reset= 0 actions= restart/60000", serviceName);

                // Waits for sc to finish so its exit code can be checked; any nonzero code fails
                // with InvalidOperationException.
                process.Start();
                process.WaitForExit();

                exitCode = process.ExitCode;
            }

            if (exitCode != 0)
                throw new InvalidOperationException();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.CIDserviceProcessInstaller = new ServiceProcessInstaller();
            this.CIDserviceInstaller = new ServiceInstaller();
            this.CIDserviceProcessInstaller.Account = ServiceAccount.LocalSystem;
            this.CIDserviceProcessInstaller.Password = null;
            this.CIDserviceProcessInstaller.Username = null;
            this.CIDserviceInstaller.Description = "Provides communication with GallaDor Collecting IDentifier(s).";
            this.CIDserviceInstaller.DisplayName = "Collecting IDentifier Service";
            this.CIDserviceInstaller.ServiceName = "Collecting IDentifier Service";
            this.CIDserviceInstaller.StartType = ServiceStartMode.Automatic;
            this.Installers.AddRange(new Installer[] {
                this.CIDserviceProcessInstaller,
                this.CIDserviceInstaller});
        }
    }
}
