/*
 * Registers the program as a Windows service for installation: InitializeComponent adds a process
 * installer that runs it under the NetworkService account and a service installer carrying its
 * service name, display name and description.
 */
using System.ComponentModel;
using System.Configuration.Install;
using System.ServiceProcess;

namespace Flower.Services.Host
{
	[RunInstaller(true)]
	public class ProjectInstaller : Installer
	{
		private IContainer components;

		public ProjectInstaller()
		{
			InitializeComponent();
		}

		#region Windows Component Designer generated code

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
			this.serviceProcessInstaller = new System.ServiceProcess.ServiceProcessInstaller();
			this.serviceInstaller = new System.ServiceProcess.ServiceInstaller();
			// 
			// serviceProcessInstaller
			// 
			this.serviceProcessInstaller.Account = ServiceAccount.NetworkService;
			this.serviceProcessInstaller.Password = null;
			this.serviceProcessInstaller.Username = null;
			// 
			// serviceInstaller
			// 
			this.serviceInstaller.Description = "Flower service host 0.5";
			this.serviceInstaller.DisplayName = "Flower service host 0.5";
			this.serviceInstaller.ServiceName = "FlowerServiceHost0.5";
			// 
			// ProjectInstaller
			// 
			this.Installers.AddRange(new System.Configuration.Install.Installer[] {
				this.serviceProcessInstaller,
				this.serviceInstaller});

		}

		private System.ServiceProcess.ServiceProcessInstaller serviceProcessInstaller;
		private System.ServiceProcess.ServiceInstaller serviceInstaller;
		#endregion
	}
}
