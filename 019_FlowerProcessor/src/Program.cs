/*
 * Runs the processor as a Windows service or, with /debug, starts the service directly in the
 * console and blocks.
 */
namespace Flower.Processor
{
	using System;
	using System.IO;
	using System.ServiceProcess;
	using System.Threading;
	using Flower.Logging;

	internal static class Program
	{
		private static readonly Log Log;
		private static readonly ManualResetEventSlim Wait = new ManualResetEventSlim();
		private static bool _debugMode = false;

		private static void ParseArgs(string[] args)
		{
			for (var a = 0; a < args.Length; a++)
			{
				var arg = args[a];

				if (arg == "/debug")
				{
					_debugMode = true;
				}
			}
		}

		static Program()
		{
			// Points the working directory at the executable's folder before the log is created,
			// so relative paths resolve there.
			Directory.SetCurrentDirectory(AppDomain.CurrentDomain.BaseDirectory);
			Log = LogManager.CreateLog("Main");
		}

		public static void Main(string[] args)
		{
			ParseArgs(args);
			if (!_debugMode)
			{
				ServiceBase.Run(new ProcessorService());
			}
			else
			{
				Log.Info("Running processor service in debug mode.");
				try
				{
					var svc = new ProcessorService();
					svc.DoStart(ProcessorService.Options.None);
					// Only Program can set Wait and nothing here does, so debug mode runs until
					// terminated.
					Wait.Wait();
				}
				catch (Exception error)
				{
					Log.Fatal(@"The service crashed during the start.", error);
					LogManager.Flush();
				}
			}
		}
	}
}
