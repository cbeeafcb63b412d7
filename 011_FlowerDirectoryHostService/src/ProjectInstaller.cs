using System.ComponentModel;
using System.Configuration.Install;
using System.ServiceProcess;

namespace Flower.Directory.Host.Service
{
	/// <summary>
	/// Installer for directory service.
	/// </summary>
	[RunInstaller(true)]
	public class ProjectInstaller : Installer
	{
		private IContainer components;

		/// <summary>
		/// Creates new instance of installer class.
		/// </summary>
		public ProjectInstaller()
		{
			// Installs the service under NetworkService with no credentials. Installation tools
			// pick up this class because of RunInstaller(true).
			InitializeComponent();
		}
		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		/// <param name="disposing">Set to <c>true</c> when disposing objects programatically.</param>
		protected override void Dispose(bool disposing)
		{
			if (disposing && (components != null))
				components.Dispose();
			base.Dispose(disposing);
		}

		#region Component Designer generated code

		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.directoryServiceProcessInstaller = new ServiceProcessInstaller();
			this.directoryServiceInstaller = new ServiceInstaller();
			this.directoryServiceProcessInstaller.Account = ServiceAccount.NetworkService;
			this.directoryServiceProcessInstaller.Password = null;
			this.directoryServiceProcessInstaller.Username = null;
			this.directoryServiceInstaller.Description = "Flower directory 0.2";
			this.directoryServiceInstaller.DisplayName = "Flower directory 0.2";
			this.directoryServiceInstaller.ServiceName = "FlowerDirectory0.2";
			this.Installers.AddRange(new Installer[] {this.directoryServiceProcessInstaller,
				this.directoryServiceInstaller});
		}
		private ServiceProcessInstaller directoryServiceProcessInstaller;
		private ServiceInstaller directoryServiceInstaller;
		#endregion
	}
}
