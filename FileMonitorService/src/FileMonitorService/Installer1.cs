/*
 * Registers a service named "FileMonitorService" that runs as LocalSystem and starts
 * automatically; installation tools find this class through its RunInstaller attribute.
 */
using System.ComponentModel;
using System.Configuration.Install;
using System.ServiceProcess;

namespace FileMonitorService
{
    [RunInstaller(true)]
    public class Installer1 : Installer
    {
        private System.ServiceProcess.ServiceProcessInstaller spInstaller;
        private System.ServiceProcess.ServiceInstaller sInstaller;

        private Container components = null;

        public Installer1()
        {
            InitializeComponent();
        }

        private void InitializeComponent()
        {
            this.components = new Container();
            this.spInstaller = new System.ServiceProcess.ServiceProcessInstaller();
            this.sInstaller = new System.ServiceProcess.ServiceInstaller();
            // 
            // spInstaller
            // 
            this.spInstaller.Account = System.ServiceProcess.ServiceAccount.LocalSystem;
            this.spInstaller.Username = null;
            this.spInstaller.Password = null;
            // 
            // sInstaller
            // 
            this.sInstaller.ServiceName = "FileMonitorService";
            this.sInstaller.StartType = System.ServiceProcess.ServiceStartMode.Automatic;
            // 
            // Installer1
            // 
            this.Installers.AddRange(new Installer[] {
            this.spInstaller,
            this.sInstaller});
        }
    }
}
