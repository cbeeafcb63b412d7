namespace Flower.Examples.StartProcess
{
	using System;
	using Flower.Client;
	using Flower.Logging;
	using Sample.DataContracts;
	using Spring.Context;
	using Spring.Context.Support;

	/// <summary>
	/// Starts the sample workflow BubbleSort through FlowerClient, which it takes from StartProcess.config.
	/// Usage: StartProcess.exe [workflow [arraySize]]; the workflow path is relative to /Workflows.
	/// </summary>
	internal static class Program
	{
		private const string CONFIG_FILE_NAME = "StartProcess.config";
		private const string FLOWER_CLIENT_NAME = "flowerClient";

		private static readonly Log Log = LogManager.CreateLog("StartProcess");

		public static int Main(string[] args)
		{
			var workflow = args.Length > 0 ? args[0] : "FlowerSamples/BubbleSort";
			var arraySize = args.Length > 1 ? int.Parse(args[1]) : 20;

			IFlowerClient client = null;
			try
			{
				IApplicationContext context = new XmlApplicationContext(AppDomain.CurrentDomain.BaseDirectory + @"\" + CONFIG_FILE_NAME);
				client = (IFlowerClient)context.GetObject(FLOWER_CLIENT_NAME);

				var result = client.StartProcess<BubbleSortRequest, object>(workflow, new BubbleSortRequest { ArraySize = arraySize }, Log);

				Console.WriteLine("Started process {0} of {1} on the processor {2}.", result.Pid, workflow, result.ProcessorName);
				return 0;
			}
			catch (Exception ex)
			{
				Console.Error.WriteLine("Failed to start the process: {0}", ex);
				return 1;
			}
			finally
			{
				if (client != null)
				{
					client.Dispose();
				}
				LogManager.Flush();
			}
		}
	}
}
