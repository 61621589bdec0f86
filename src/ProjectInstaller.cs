/*
 * Registers the service with Windows at install time. InitializeComponent builds a process
 * installer that runs the service under LocalSystem with no user name or password. It also builds
 * a service installer that sets the names and automatic start at boot, and adds both to
 * Installers.
 */
using System.ServiceProcess;
using System.ComponentModel;
using System.Configuration.Install;

namespace PaymentService
{
    [RunInstaller(true)]
    public class ProjectInstaller : Installer
    {
        private System.ServiceProcess.ServiceProcessInstaller paymentServiceProcessInstaller;
        private System.ServiceProcess.ServiceInstaller paymentServiceInstaller;

        private System.ComponentModel.IContainer components = null;

        public ProjectInstaller()
        {
            InitializeComponent();
        }

        private void paymentServiceInstaller_AfterInstall(object sender, System.Configuration.Install.InstallEventArgs e)
        {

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
            this.paymentServiceProcessInstaller = new System.ServiceProcess.ServiceProcessInstaller();
            this.paymentServiceInstaller = new System.ServiceProcess.ServiceInstaller();
            // 
            // paymentServiceProcessInstaller
            // 
            this.paymentServiceProcessInstaller.Account = System.ServiceProcess.ServiceAccount.LocalSystem;
            this.paymentServiceProcessInstaller.Password = null;
            this.paymentServiceProcessInstaller.Username = null;
            // 
            // paymentServiceInstaller
            // 
            this.paymentServiceInstaller.DisplayName = "Carclean Payment Service";
            this.paymentServiceInstaller.ServiceName = "CarcleanPaymentService";
            this.paymentServiceInstaller.StartType = System.ServiceProcess.ServiceStartMode.Automatic;
            this.paymentServiceInstaller.AfterInstall += new System.Configuration.Install.InstallEventHandler(this.paymentServiceInstaller_AfterInstall);
            // 
            // ProjectInstaller
            // 
            this.Installers.AddRange(new System.Configuration.Install.Installer[] {
            this.paymentServiceProcessInstaller,
            this.paymentServiceInstaller});
        }
    }
}
