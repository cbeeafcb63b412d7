namespace Flower.Examples.StartProcess
{
	using System;
	using System.Threading;
	using Flower.Client;
	using Flower.Logging;
	using Flower.Workflow;
	using Sample.DataContracts;
	using Spring.Context;
	using Spring.Context.Support;

	/// <summary>
	/// Starts a sample workflow through FlowerClient, which it takes from StartProcess.config.
	/// Usage: StartProcess.exe [workflow [arguments]]; the workflow path is relative to /Workflows:
	/// FlowerSamples/BubbleSort [arraySize], Tests/MessageChain or Tests/QueueMessageChain [factor depth],
	/// Tests/Competition [competitors iterations], Tests/ForkBomb [factor depth [Invoke|ExecAsync|None]],
	/// Tests/Broken, Tests/Callback [recipient]. Callback takes "callbackClient" (callbacks enabled) and
	/// waits for the message the workflow sends back to it.
	/// </summary>
	internal static class Program
	{
		private const string CONFIG_FILE_NAME = "StartProcess.config";
		private const string FLOWER_CLIENT_NAME = "flowerClient";
		private const string CALLBACK_CLIENT_NAME = "callbackClient";
		private const string CALLBACK_WORKFLOW = "Tests/Callback";
		private const string DEFAULT_RECIPIENT = "StartProcess";

		private static readonly Log Log = LogManager.CreateLog("StartProcess");

		/// <summary>
		/// Mono waits with no time limit for its idle pool threads when Main returns, and one of
		/// them now and then sleeps on for up to a minute; Exit ends the process with Run's code.
		/// </summary>
		public static void Main(string[] args)
		{
			Environment.Exit(Run(args));
		}

		private static int Run(string[] args)
		{
			var workflow = args.Length > 0 ? args[0] : "FlowerSamples/BubbleSort";
			var recipient = args.Length > 1 ? args[1] : DEFAULT_RECIPIENT;
			var callback = new ManualResetEventSlim();

			IFlowerClient client = null;
			try
			{
				IApplicationContext context = new XmlApplicationContext(AppDomain.CurrentDomain.BaseDirectory + @"\" + CONFIG_FILE_NAME);
				client = (IFlowerClient)context.GetObject(workflow == CALLBACK_WORKFLOW ? CALLBACK_CLIENT_NAME : FLOWER_CLIENT_NAME);

				if (workflow == CALLBACK_WORKFLOW)
				{
					client.AddRecipient<int>(recipient, value =>
					{
						Console.WriteLine("Received {0} at {1}.", value, recipient);
						callback.Set();
					});
				}

				var result = Start(client, workflow, args);

				Console.WriteLine("Started process {0} of {1} on the processor {2}.", result.Pid, workflow, result.ProcessorName);
				if (workflow == CALLBACK_WORKFLOW)
				{
					if (!callback.Wait(TimeSpan.FromMinutes(1)))
					{
						Console.Error.WriteLine("Nothing received at {0} within a minute.", recipient);
						return 1;
					}
					WaitWhileRunning(client, result.Pid);
				}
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

		/// <summary>
		/// The message comes inside the processor's call to the callback queue, and the process
		/// ends only once that call has been answered; the callback host is kept open until then
		/// (at most a minute), since closing it drops the answer.
		/// </summary>
		private static void WaitWhileRunning(IFlowerClient client, string pid)
		{
			for (var i = 0; i < 600 && client.Directory.GetPathById(pid).Contains("/Running/"); i++)
			{
				Thread.Sleep(100);
			}
		}

		private static int Number(string[] args, int index, int defaultValue)
		{
			return args.Length > index ? int.Parse(args[index]) : defaultValue;
		}

		/// <summary>
		/// Starts the workflow with the request of its type, made from the arguments after its path.
		/// </summary>
		private static ProcessStartResult<object> Start(IFlowerClient client, string workflow, string[] args)
		{
			switch (workflow)
			{
				case "Tests/MessageChain":
				case "Tests/QueueMessageChain":
					return client.StartProcess<MessageChainRequest, object>(workflow, new MessageChainRequest { Factor = Number(args, 1, 2), Depth = Number(args, 2, 2) }, Log);
				case "Tests/Competition":
					return client.StartProcess<CompetitionRequest, object>(workflow, new CompetitionRequest { CompetitorsCount = Number(args, 1, 3), IterationsCount = Number(args, 2, 5) }, Log);
				case "Tests/ForkBomb":
					return client.StartProcess<ForkBombRequest, object>(workflow, new ForkBombRequest
					{
						Factor = Number(args, 1, 2),
						Depth = Number(args, 2, 1),
						Action = args.Length > 3 ? (PayloadAction)Enum.Parse(typeof(PayloadAction), args[3]) : PayloadAction.Invoke
					}, Log);
				case "Tests/Broken":
					return client.StartProcess<object, object>(workflow, null, Log);
				case CALLBACK_WORKFLOW:
					return client.StartProcess<CallbackRequest, object>(workflow, new CallbackRequest { Recipient = args.Length > 1 ? args[1] : DEFAULT_RECIPIENT }, Log);
				default:
					return client.StartProcess<BubbleSortRequest, object>(workflow, new BubbleSortRequest { ArraySize = Number(args, 1, 20) }, Log);
			}
		}
	}
}
