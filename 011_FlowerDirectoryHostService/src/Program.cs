/*
 * Builds the directory service from a Spring XML config and, unless "/debug" is given, hands it to
 * the Windows service runtime; in debug mode it starts hosting directly and blocks the main thread
 * on an event.
 */
using System;
using System.ServiceProcess;
using System.Threading;
using Flower.Logging;
using Spring.Context;
using Spring.Context.Support;

namespace Flower.Directory.Host.Service
{
	/// <summary>
	/// Main entry point.
	/// </summary>
	internal static class Program
	{
		private static readonly Log Log;
		private static readonly ManualResetEventSlim Wait;
		private static bool _debugMode;
		private static void ParseArgs(string[] args)
		{
			// Any argument exactly equal to "/debug", in any position, turns on debug mode; the
			// match is case-sensitive.
			for (var a= 0; a< args.Length; a++) {
				if (args[a]== "/debug")
					_debugMode= true;
			}
		}

		static Program()
		{
			Wait= new ManualResetEventSlim();
			// Sets the working directory to the executable's folder so relative paths resolve
			// there.
			System.IO.Directory.
				SetCurrentDirectory(AppDomain.CurrentDomain.BaseDirectory);
			Log= LogManager.CreateLog("Main");
		}
		public static void Main(string[] args)
		{
			try {
				Log.Info("Starting the directory hosting service...");
				ParseArgs(args);
				IApplicationContext applicationContext= new XmlApplicationContext(
					AppDomain.CurrentDomain.BaseDirectory + @"\Flower.Directory.Host.Service.config");
				DirectoryService service= 
					(DirectoryService)applicationContext.GetObject("service");
				if (!_debugMode) {
					ServiceBase.Run(service);
				}
				else {
					Log.Info("Running directory service host in debug mode.");
					service.DoStart();
					// Keeps the process alive while the WCF host serves requests.
					Wait.Wait();
				}
			}
			catch (Exception ex) {
				Log.Fatal("Failed to start the directory hosting service.", ex);
				// Flushes so the fatal entry is written before the process exits.
				LogManager.Flush();
			}
		}
	}
}
