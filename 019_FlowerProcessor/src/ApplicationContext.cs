/*
 * Builds a Spring.NET XML application context once, in the static constructor, from the config
 * file in the app domain's base directory. It hands out the flower client, state service and
 * processor settings defined in it, each looked up by name. A load failure is logged as fatal and
 * rethrown, so every later use of the class fails to initialize.
 */
using System;
using Flower.Client;
using Flower.Logging;
using Flower.Services;
using Spring.Context;
using Spring.Context.Support;
using Spring.Objects.Factory;

namespace Flower.Processor
{
	internal static class ApplicationContext
	{
		private const string CONFIG_FILE_NAME = "Flower.Processor.config";
		private const string FLOWER_CLIENT_NAME = "flowerClient";
		private const string STATE_SERVICE_NAME = "stateService";
		private const string PROCESSOR_SETTINGS_NAME = "processorSettings";

		private static readonly Log Log = LogManager.CreateLog(typeof(ApplicationContext).Name);
		private static readonly IApplicationContext AppContext;

		static ApplicationContext()
		{
			try
			{
				AppContext = new XmlApplicationContext(AppDomain.CurrentDomain.BaseDirectory + @"\" + CONFIG_FILE_NAME);
			}
			catch (Exception ex)
			{
				Log.Fatal("Failed to initialize application context.", ex);
				throw;
			}
		}

		public static IFlowerClient GetDirectoryClient()
		{
			return (IFlowerClient) AppContext.GetObject(FLOWER_CLIENT_NAME);
		}

		public static IStateService GetStateService()
		{
			try
			{
				return (IStateService) AppContext.GetObject(STATE_SERVICE_NAME);
			}
			catch (NoSuchObjectDefinitionException)
			{
				// The state service is optional: with no definition of that name, callers get
				// null.
				return null;
			}
		}

		public static ProcessorSettings GetProcessorSettings()
		{
			return (ProcessorSettings) AppContext.GetObject(PROCESSOR_SETTINGS_NAME);
		}
	}
}
