using System;
using System.ComponentModel;
using System.ServiceModel;
using System.ServiceProcess;
using Flower.Services;
using Flower.Logging;

namespace Flower.Directory.Host.Service
{
	/// <summary>
	/// Service host for directory service represented as NT service.
	/// </summary>
	public class DirectoryService : ServiceBase
	{
		private static readonly Log Log= LogManager.CreateLog(typeof(DirectoryService).Name);

		private IDirectory _directory;
		private ServiceHost _serviceHost;
		private IContainer components;

		/// <summary>
		/// Set instance of directory to be hosted by this service.
		/// </summary>
		public IDirectory Directory
		{
			set { _directory= value; }
		}
		/// <summary>
		/// Initialize new instance of <see cref="DirectoryService"/>.
		/// </summary>
		public DirectoryService()
		{
			InitializeComponent();
		}
		/// <summary>
		/// Start hosting directory implementation using WCF.
		/// </summary>
		/// <param name="args">Arguments (not used).</param>
		/// <remarks>This methods is called by the underlying service infrastructure.
		/// Use <see cref="DoStart"/> if you want to start the service as normal application.</remarks>
		protected override void OnStart(string[] args)
		{
			DoStart();
		}
		/// <summary>
		/// Stop hosting directory implementation using WCF.
		/// </summary>
		/// <remarks>This methods is called by the underlying service infrastructure.
		/// Use <see cref="DoStop"/> if you want to stop the service after previous
		/// call to <see cref="DoStart"/>.</remarks>
		protected override void OnStop()
		{
			DoStop();
		}
		/// <summary>
		/// Start hosting directory implementation using WCF.
		/// </summary>
		internal void DoStart()
		{
			// The directory must be set before starting. Otherwise start fails before any host
			// exists.
			if (_directory== null) {
				Log.Error("Directory is not specified.");
				throw new InvalidOperationException("Directory is not specified.");
			}
			// Refuses a second start while a host is held, so the same endpoints are never opened
			// twice.
			if (_serviceHost!= null) {
				Log.Error("Service is already running.");
				throw new InvalidOperationException("Service is already running.");
			}
			// No endpoints are added in code, so WCF takes addresses and bindings from the service
			// element in the application configuration that matches the type name of Directory.
			_serviceHost= new ServiceHost(new Directory(_directory));
			// If opening fails (bad configuration, address in use), the exception propagates and,
			// under the service manager, the start fails.
			_serviceHost.Open();
			Log.Info("Service started.");
		}
		/// <summary>
		/// Stop hosting directory implementation using WCF.
		/// </summary>
		internal void DoStop()
		{
			if (_serviceHost== null) {
				Log.Error("Service is not running.");
				throw new InvalidOperationException("Service is not running.");
			}
			// Close waits for calls already in progress, up to the host's close timeout.
			_serviceHost.Close();
			_serviceHost= null;
			Log.Info("Service stopped.");
		}
		/// <summary>
		/// Clean up resources after directory service was stopped.
		/// </summary>
		/// <param name="disposing">Set to <c>true</c> if called programatically,
		/// not by the underlying service infrastructure.</param>
		protected override void Dispose(bool disposing)
		{
			if (disposing && (components != null))
				components.Dispose();
			base.Dispose(disposing);
		}
		private void InitializeComponent()
		{
			ServiceName = "FlowerDirectory";
		}
	}
}
