using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Threading;
using Flower.Logging.Sinks;
using Spring.Context;
using Spring.Context.Support;
using Spring.Objects.Factory;

namespace Flower.Logging
{
	/// <summary>
	/// Represents the main logging utility. Log entries are offloaded to the appropriate sinks using separate threads for
	/// each sink.
	/// </summary>
	public class LogManager
	{
		private enum LogCommandType
		{
			Dispatch,
			Flush,
			Stop
		}

		/// <summary>
		/// One queue item per worker; Processed, when set, is signalled after the command runs so a
		/// caller can wait for it.
		/// </summary>
		private struct LogCommand
		{
			public LogCommandType Type;
			public LogEntry Entry;
			public ManualResetEventSlim Processed;
		}

		private const string CONTAINER_CONFIG_FILE_SETTING = "Flower.Logging.ContainerConfigurationFile";
		private const string LOG_MANAGER_ID_SETTING = "Flower.Logging.LogManagerId";
		private const string DEFAULT_LOG_FILE_NAME = "Default.log";
		private const string DEFAULT_CONTAINER_CONFIG_FILE = "Flower.Logging.config";
		private const string DEFAULT_LOG_MANAGER_ID = "logManager";


		internal static readonly IApplicationContext AppContext;
		internal static readonly LogManager Instance;

		private readonly LoggingLevel _loggingLevel;
		private readonly ILogSink[] _logSinks;
		private readonly BlockingCollection<LogCommand>[] _logChannels;
		private readonly ManualResetEventSlim[] _threadStopEvents;
		private readonly Timer _flushTimer;
		/// <summary>
		/// Written only after all workers were awaited, so a second Stop arriving meanwhile sends
		/// its commands again.
		/// </summary>
		private bool _isStopped;

		static LogManager()
		{
			// Used whenever the container cannot be loaded: Info level, one-second flush, a single
			// file sink.
			var fallbackSettings = new LogManagerSettings
			{
				LoggingLevel = LoggingLevel.Info,
				FlushPeriod = TimeSpan.FromSeconds(1),
				Sinks = new List<ILogSink> { new FileLogSink(DEFAULT_LOG_FILE_NAME) },
			};

			try
			{
				// Get XML configuration file name and path from app.config,
				// or use a reasonable default.
				var containerConfigFile = ConfigurationManager.AppSettings[CONTAINER_CONFIG_FILE_SETTING] ?? DEFAULT_CONTAINER_CONFIG_FILE;
				// The path joins the application base directory and the file name with a
				// backslash.
				var containerConfigFilePath = AppDomain.CurrentDomain.BaseDirectory + "\\" + containerConfigFile;

				// Get LogManager ID from app.config,
				// or use a reasonable default.
				var logManagerId = ConfigurationManager.AppSettings[LOG_MANAGER_ID_SETTING] ?? DEFAULT_LOG_MANAGER_ID;

				// Load configuration from XML.
				AppContext = new XmlApplicationContext(containerConfigFilePath);
				// The object is cast to LogManager; a wrong type lands in the general catch and
				// the fallback is used.
				Instance = (LogManager) AppContext.GetObject(logManagerId);
			}
			catch (ObjectDefinitionStoreException ex)
			{
				// A missing file surfaces wrapped in ObjectDefinitionStoreException, so it gets a
				// shorter message here.
				var fnfex = ex.InnerException as FileNotFoundException;
				if (fnfex != null)
				{
					Console.Error.WriteLine("Flower.Logging: Logging configuration file {0} not found.", fnfex.FileName);
				}
				else
				{
					Console.Error.WriteLine("Flower.Logging: Failed to initialize logging.\n" + ex);
				}

				Instance = new LogManager(fallbackSettings);
			}
			catch (Exception ex)
			{
				Console.Error.WriteLine("Flower.Logging: Failed to initialize logging.\n" + ex);
				Instance = new LogManager(fallbackSettings);
			}

			// Both events are hooked, for the fallback too, so that queued entries get flushed
			// whether the domain unloads or the process exits.
			AppDomain.CurrentDomain.DomainUnload += (sender, args) => Instance.Stop();
			AppDomain.CurrentDomain.ProcessExit += (sender, args) => Instance.Stop();
		}

		/// <summary>
		/// Initializes a log manager using the specified settings.
		/// </summary>
		internal LogManager(LogManagerSettings settings)
		{
			// A null settings object leaves every field null, and any later dispatch, flush or
			// stop then fails.
			if (settings == null)
				return;

			_loggingLevel = settings.LoggingLevel;

			// A zero or negative period turns off timed flushing; Flush and Stop still flush.
			if (settings.FlushPeriod > TimeSpan.Zero)
				_flushTimer = new Timer(state => Flush(false), null, settings.FlushPeriod, settings.FlushPeriod);

			if (settings.Sinks != null)
				_logSinks = settings.Sinks.ToArray();
			else
				_logSinks = new ILogSink[0];

			_logChannels = new BlockingCollection<LogCommand>[_logSinks.Length];
			_threadStopEvents = new ManualResetEventSlim[_logSinks.Length];

			for (var i = 0; i < _logSinks.Length; i++)
			{
				_logChannels[i] = new BlockingCollection<LogCommand>();
				_threadStopEvents[i] = new ManualResetEventSlim();
				// One long-running pool thread per sink, so a slow sink delays only its own queue.
				ThreadPool.QueueUserWorkItem(Dispatcher, i);
			}
		}

		private void Flush(bool wait)
		{
			// With wait, one event per channel is awaited, so return happens only after every sink
			// has flushed all entries queued earlier.
			var eventHandles = wait ? new ManualResetEventSlim[_logChannels.Length] : null;
			var i = 0;

			foreach (var logChannel in _logChannels)
			{
				if (wait)
				{
					var mre = new ManualResetEventSlim(false);
					logChannel.Add(new LogCommand { Type = LogCommandType.Flush, Processed = mre});
					eventHandles[i++] = mre;
				}
				else
				{
					logChannel.Add(new LogCommand { Type = LogCommandType.Flush });
				}
			}

			if (wait)
				foreach (var mre in eventHandles)
					mre.Wait();
		}

		private void Dispatcher(object arg)
		{
			var i = (int)arg;
			var loop = true;

			while (loop)
			{
				var cmd = default(LogCommand);
				try
				{
					// Take blocks until a command arrives; commands reach the sink in queue order.
					cmd = _logChannels[i].Take();
						
					switch (cmd.Type)
					{
						case LogCommandType.Dispatch:
							_logSinks[i].Dispatch(cmd.Entry);
							break;
						case LogCommandType.Flush:
							_logSinks[i].Flush();
							break;
						case LogCommandType.Stop:
							// Signalled before the loop ends so Stop can go on while this thread
							// unwinds.
							_threadStopEvents[i].Set();
							loop = false;
							break;
						default:
							throw new ArgumentOutOfRangeException();
					}
				}
				catch (ThreadAbortException)
				{
					break;
				}
				catch (Exception)
				{
				}
				finally
				{
					// Set also if the sink threw, so a waiting Flush(true) caller is always released.
					if (cmd.Processed != null)
						cmd.Processed.Set();
				}
			}
		}

		internal void Stop()
		{
			if (_isStopped)
				return;

			if (_flushTimer != null)
				_flushTimer.Dispose();

			// Send cancellation command.
			foreach (var logChannel in _logChannels)
			{
				// The flush is queued ahead of the stop so batched entries are written before the
				// worker exits.
				logChannel.Add(new LogCommand { Type = LogCommandType.Flush });
				logChannel.Add(new LogCommand { Type = LogCommandType.Stop });
			}

			// Wait for all threads to finish.
			foreach (var signal in _threadStopEvents)
				signal.Wait(TimeSpan.FromSeconds(30));

			_isStopped = true;
		}

		/// <summary>
		/// Dispatches a log entry to all sinks.
		/// </summary>
		internal void Dispatch(LogEntry entry)
		{
			// Smaller enum value means more severe: with the threshold at Info, Fatal, Error,
			// Warning and Info pass and Trace is dropped.
			if (entry.Severity <= _loggingLevel)
			{
				if (entry.MessageFunc != null)
				{
					try
					{
						// Evaluated on the calling thread, once, so all sinks get the same text.
						entry.Message = entry.MessageFunc();
					}
					catch (Exception ex)
					{
						entry.Message = "Error evaluating message.";
						entry.Severity = LoggingLevel.Error;
						entry.Exception = ex;
					}

					entry.MessageFunc = null;
				}

				entry.Timestamp = DateTime.Now;

				foreach (var logChannel in _logChannels)
					logChannel.Add(new LogCommand { Type = LogCommandType.Dispatch, Entry = entry });
			}
		}

		/// <summary>
		/// Creates a new logger.
		/// </summary>
		public static Log CreateLog(string source)
		{
			return new Log(source);
		}

		/// <summary>
		/// Flushes all logs, blocking until all entries up to this moment are processed.
		/// </summary>
		public static void Flush()
		{
			Instance.Flush(true);
		}
	}
}
