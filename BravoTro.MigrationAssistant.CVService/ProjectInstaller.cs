/*
 * Registers the service with the installer framework; InitializeComponent sets it to run as
 * LocalSystem and start automatically, and both after-install handlers do nothing.
 */
using System.Configuration.Install;
using System.ServiceProcess;
using System.ComponentModel;

namespace BravoTro.MigrationAssistant.CVService
{
    [RunInstaller(true)]
    public partial class ProjectInstaller : Installer
    {
        public ProjectInstaller()
        {
            InitializeComponent();
        }

        private void PollingServiceProcessInstaller_AfterInstall(object sender, InstallEventArgs e)
        {
        }

        private void PollingServiceInstaller_AfterInstall(object sender, InstallEventArgs e)
        {
        }
    }
}
