namespace BravoTro.MigrationAssistant.CVService
{
    partial class ProjectInstaller
    {
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components;
        private System.ServiceProcess.ServiceProcessInstaller PollingServiceProcessInstaller;
        private System.ServiceProcess.ServiceInstaller PollingServiceInstaller;

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Component Designer generated code
        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            PollingServiceProcessInstaller = new System.ServiceProcess.ServiceProcessInstaller();
            PollingServiceInstaller = new System.ServiceProcess.ServiceInstaller();
            // 
            // PollingServiceProcessInstaller
            //
            PollingServiceProcessInstaller.Account = System.ServiceProcess.ServiceAccount.LocalSystem;
            PollingServiceProcessInstaller.Password = null;
            PollingServiceProcessInstaller.Username = null;
            PollingServiceProcessInstaller.AfterInstall += new System.Configuration.Install.InstallEventHandler(PollingServiceProcessInstaller_AfterInstall);
            // 
            // PollingServiceInstaller
            // 
            PollingServiceInstaller.Description = "Communicates and works in conjunction with the Outlook Assistant to migrate your email to Office 365.";
            PollingServiceInstaller.ServiceName = BravoTro.MigrationAssistant.Common.Constants.ApplicationConstants.ServiceName;
            PollingServiceInstaller.StartType = System.ServiceProcess.ServiceStartMode.Automatic;
            PollingServiceInstaller.AfterInstall += new System.Configuration.Install.InstallEventHandler(PollingServiceInstaller_AfterInstall);

            // 
            // ProjectInstaller
            //
            Installers.AddRange(new System.Configuration.Install.Installer[] {
            this.PollingServiceProcessInstaller,
            this.PollingServiceInstaller});

        }
        #endregion
    }
}
