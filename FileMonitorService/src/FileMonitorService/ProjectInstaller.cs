/*
 * Installs a performance counter category with four 32-bit item counters, for created, renamed,
 * deleted and changed files, and then a service that runs as LocalSystem; the installers run in
 * the order they are added.
 */
using System.ComponentModel;
using System.Configuration.Install;
using System.Diagnostics;

using System.ServiceProcess;

namespace FileMonitorService
{
    [RunInstaller(true)]
    public class ProjectInstaller : Installer
    {
        private System.Diagnostics.PerformanceCounterInstaller performanceCounterInstaller1;
        private System.ServiceProcess.ServiceProcessInstaller serviceProcessInstaller1;
        private System.ServiceProcess.ServiceInstaller serviceInstaller1;
        

        private Container components = null;

        public ProjectInstaller()
        {
            InitializeComponent();
        }

        private void InitializeComponent()
        {
            this.performanceCounterInstaller1 = new System.Diagnostics.PerformanceCounterInstaller();
            this.serviceProcessInstaller1 = new System.ServiceProcess.ServiceProcessInstaller();
            this.serviceInstaller1 = new System.ServiceProcess.ServiceInstaller();
            // 
            // performanceCounterInstaller1
            // 
            this.performanceCounterInstaller1.CategoryName = "SharePoint List of File Monitor Service";
            this.performanceCounterInstaller1.Counters.AddRange(new System.Diagnostics.CounterCreationData[] {
            new System.Diagnostics.CounterCreationData("Files Created", "", System.Diagnostics.PerformanceCounterType.NumberOfItems32),
            new System.Diagnostics.CounterCreationData("Files Renamed", "", System.Diagnostics.PerformanceCounterType.NumberOfItems32),
            new System.Diagnostics.CounterCreationData("Files Deleted", "", System.Diagnostics.PerformanceCounterType.NumberOfItems32),
            new System.Diagnostics.CounterCreationData("Files Changed", "", System.Diagnostics.PerformanceCounterType.NumberOfItems32)});
  
            // 
            // serviceProcessInstaller1
            // 
            this.serviceProcessInstaller1.Account = System.ServiceProcess.ServiceAccount.LocalSystem;
            this.serviceProcessInstaller1.Password = null;
            this.serviceProcessInstaller1.Username = null;
            // 
            // serviceInstaller1
            // 
            this.serviceInstaller1.ServiceName = "SharePoint List of File Monitor Service";
            // 
            // ProjectInstaller
            // 
            this.Installers.AddRange(new Installer[] {
            this.performanceCounterInstaller1,
            this.serviceProcessInstaller1,
            this.serviceInstaller1});
        }
    }
}
