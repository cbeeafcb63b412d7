/*
 * Runs workflow processes inside an app domain for the processing manager given to Start, which
 * must come before LoadAndExecuteProcess. A queued pid goes to the loader actors, which take its
 * processor from the cache or load and authorize a new one, then send an activity command to the
 * blocking or non-blocking actors. Each executed activity returns an interruption that picks the
 * next step: run again, resume after an async task, cache the processor as waiting or suspended,
 * or report it broken or finished. Per-pid events make a load wait while that pid's activity is
 * executing.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Remoting.Lifetime;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using Flower.Actors;
using Flower.Client;
using Flower.Logging;
using Flower.Processing;
using Flower.Processing.Interruptions;
using Flower.Security;
using Flower.Services;
using Flower.Workflow;

namespace Flower.Processor
{
	internal class ProcessorHost : MarshalByRefObject, IProcessorHost
	{
		private static readonly Log Log = LogManager.CreateLog("Processor:" + AppDomain.CurrentDomain.FriendlyName);
		private static readonly TimeSpan RolesRefreshInterval = TimeSpan.FromMinutes(1);

		private readonly ProcessorSettings _settings = ApplicationContext.GetProcessorSettings();
		private readonly IFlowerClient _flowerClient = ApplicationContext.GetDirectoryClient();
		/// <summary>
		/// Null when the configuration defines no state service; it is passed as is to each new
		/// processor.
		/// </summary>
		private readonly IStateService _stateService = ApplicationContext.GetStateService();
		/// <summary>
		/// Keeps the leases of remoted processing managers alive between Start and Stop.
		/// </summary>
		private readonly ClientSponsor _sponsor = new ClientSponsor();
		private readonly IAuthorizationProvider _authorizationProvider = new AuthorizationProvider(RolesRefreshInterval)
		{
			Directory = ApplicationContext.GetDirectoryClient().Directory
		};
		/// <summary>
		/// Load commands are reused; returning one clears its Pid so no pid lingers in the pool.
		/// </summary>
		private readonly ObjectPool<LoadAndExecuteProcessCommand> _loadAndExecuteProcessCommandPool =
			new ObjectPool<LoadAndExecuteProcessCommand>(
				init: null,
				cleanup: cmd =>
				{
					cmd.Pid = null;
				});
		/// <summary>
		/// Holds an event for each pid whose activity is executing. A load of the same pid blocks
		/// on it until the execution ends and the entry is removed and set.
		/// </summary>
		private readonly ConcurrentDictionary<string, ManualResetEventSlim> _pidLocks = new ConcurrentDictionary<string, ManualResetEventSlim>();

		private IActor<Command> _loader;
		private IActor<Command> _blockingProcessor;
		private IActor<Command> _nonBlockingProcessor;
		private ProcessorsCache _processorsCache;
		private IProcessingManager _processingManager;
		/// <summary>
		/// Starts at one for the host itself, which Stop signals, as AddCount on a zero count throws.
		/// </summary>
		private readonly CountdownEvent _asyncTasksCount = new CountdownEvent(1);
		private volatile bool _isStopped;

		/// <summary>
		/// No lease: the host lives as long as its app domain. Mono drops a sponsored lease once its
		/// time is up, and the sponsor's Unregister and finalizer then throw.
		/// </summary>
		public override object InitializeLifetimeService()
		{
			return null;
		}

		public AppDomain AppDomain
		{
			get
			{
				return AppDomain.CurrentDomain;
			}
		}

		/// <summary>
		/// Blocking activities go to the blocking actors; all others go to the non-blocking actors,
		/// whose processing time is limited by NonBlockingActivityTimeout.
		/// </summary>
		private IActor<Command> SelectActorToExecuteNextActivity(Processing.Processor processor)
		{
			if (!processor.NextActivity.IsBlocking)
			{
				return _nonBlockingProcessor;
			}

			return _blockingProcessor;
		}

		/// <summary>
		/// A workflow state type with no AllowExecuteTo attribute runs for anyone. With attributes,
		/// one of the current Windows identity's roles must pass PermissionCheck.RolesMatch against
		/// at least one attribute's role, so attributes for roles A and B admit a user who holds
		/// only B.
		/// </summary>
		private bool IsAllowedToExecute(Processing.Processor processor)
		{
			var allowExecuteToAttributes = processor.State
				.GetType()
				.GetCustomAttributes(typeof(AllowExecuteToAttribute), false);

			if (allowExecuteToAttributes.Length == 0)
			{
				return true;
			}

			var roles = _authorizationProvider.GetUserRoles(WindowsIdentity.GetCurrent());

			return allowExecuteToAttributes.Select(attr => (AllowExecuteToAttribute)attr)
				.Any(attr => roles.Any(r => PermissionCheck.RolesMatch(r, attr.Role)));
		}

		/// <summary>
		/// Rejects a stopped host and a null manager, then builds the cache and the three actor
		/// pools sized from the settings.
		/// </summary>
		public void Start(IProcessingManager processingManager)
		{
			if (_isStopped)
			{
				throw new InvalidOperationException("The processor is stopped.");
			}

			if (processingManager == null)
			{
				throw new ArgumentNullException("processingManager");
			}

			_processingManager = processingManager;

			// A remoted manager that has a lease is sponsored, which keeps the proxy alive for as
			// long as the host runs (ProcessorService has none).
			var marshalByRefObject = processingManager as MarshalByRefObject;
			if (marshalByRefObject != null)
			{
				_sponsor.Register(marshalByRefObject);
			}

			Log.Trace(() => string.Format("Starting processor host {0}.", AppDomain.CurrentDomain.FriendlyName));

			_processorsCache = new ProcessorsCache();

			_loader = new MultiActor<ProcessorHost, Command>(
				_settings.LoadingThreadsCount,
				i => new Actor<ProcessorHost, Command>(this));

			_blockingProcessor = new MultiActor<ProcessorHost, Command>(
				_settings.BlockingThreadsCount,
				i => new Actor<ProcessorHost, Command>(this));

			// Only the non-blocking actors get their own queue and a processing timeout.
			_nonBlockingProcessor = new MultiActor<ProcessorHost, Command>(
				_settings.NonBlockingThreadsCount,
				i => new Actor<ProcessorHost, Command>(this, new ConcurrentQueue<Command>(), processingTimeout: _settings.NonBlockingActivityTimeout));

			// Failures inside the activity actors are logged here with the failing command's type
			// name.
			_blockingProcessor.Error += (sender, args) =>
			{
				Log.Error(string.Format("Exception occured while processing the command {0}.", args.Message.GetType().Name), args.Exception);
			};

			_nonBlockingProcessor.Error += (sender, args) =>
			{
				Log.Error(string.Format("Exception occured while processing the command {0}.", args.Message.GetType().Name), args.Exception);
			};

			Log.Trace(() => string.Format("Processor host {0} is started.", AppDomain.CurrentDomain.FriendlyName));
		}

		/// <summary>
		/// Order matters. Pid events are set first so loaders blocked on them can finish, then the
		/// actors are stopped and disposed, then pending async continuations are awaited. Only
		/// after that is the manager's lease released and the host marked stopped.
		/// </summary>
		public void Stop()
		{
			Log.Trace(() => string.Format("Stopping processor host {0}.", AppDomain.CurrentDomain.FriendlyName));

			foreach (var pidLock in _pidLocks.Values)
			{
				pidLock.Set();
			}

			var actors = new[] { _loader, _blockingProcessor, _nonBlockingProcessor };

			Parallel.ForEach(actors, a => a.Stop());

			_loader.Dispose();
			_blockingProcessor.Dispose();
			_nonBlockingProcessor.Dispose();

			_processorsCache.Dispose();

			// Signal drops the host's own initial count, so Wait returns once every async
			// continuation counted in Process has signalled.
			_asyncTasksCount.Signal();
			_asyncTasksCount.Wait();
			_asyncTasksCount.Dispose();

			var marshalByRefObject = _processingManager as MarshalByRefObject;
			if (marshalByRefObject != null)
			{
				_sponsor.Unregister(marshalByRefObject);
			}

			_isStopped = true;

			_flowerClient.Dispose();

			Log.Trace(() => string.Format("Processor host {0} is stopped.", AppDomain.CurrentDomain.FriendlyName));
		}

		/// <summary>
		/// Messages the actors hand back to this host; each subclass routes to its matching Process
		/// overload.
		/// </summary>
		private abstract class Command : IMessage<ProcessorHost>
		{
			public abstract void Process(ProcessorHost processor);
		}

		private class LoadAndExecuteProcessCommand : Command
		{
			public string Pid;

			public override void Process(ProcessorHost processor)
			{
				processor.Process(this);
			}
		}

		private class ExecuteActivityCommand : Command
		{
			public Processing.Processor Processor;

			public override void Process(ProcessorHost processor)
			{
				processor.Process(this);
			}
		}

		/// <summary>
		/// Runs on a loader actor. Every path, early returns included, gives the command back to
		/// the pool in the finally block.
		/// </summary>
		private void Process(LoadAndExecuteProcessCommand command)
		{
			Log.Trace(() => string.Format("Loading process {0}.", command.Pid));

			try
			{
				ManualResetEventSlim pidLock;
				// If an activity of this pid is still executing, wait for it to end before marking
				// the process running.
				if (_pidLocks.TryGetValue(command.Pid, out pidLock))
				{
					pidLock.Wait();
				}

				_processingManager.MarkRunning(command.Pid);

				Processing.Processor processor;
				try
				{
					// Take removes the processor from the cache, so no other load can get the same
					// instance.
					processor = _processorsCache.Take(command.Pid);
					if (processor == null)
					{
						processor = new Processing.Processor(
							_settings.ProcessorName,
							_flowerClient,
							_stateService,
							new Processing.Processor.Settings
							{
								ProcessorTransactionTimeout = _settings.ProcessorTransactionTimeout,
								MinWaitOnErrorSeconds = _settings.MinWaitOnErrorSeconds,
								MaxRetries = _settings.MaxRetries
							});
						processor.LoadProcess(
							command.Pid,
							_settings.CustomAdvisors);

						// Authorization is checked only for freshly loaded processors; a cached
						// one has already passed it.
						if (!IsAllowedToExecute(processor))
						{
							Log.Error(string.Format(
								"This processor is not allowed to execute processes of the workflow type {0}.",
								processor.State.GetType().AssemblyQualifiedName));
							_processingManager.MarkBroken(command.Pid);
							return;
						}
					}

					// A finished process is reported as finished and not dispatched.
					if (processor.IsFinished)
					{
						Log.Trace(string.Format(
							"Cannot execute the process {0} because it is finished.",
							command.Pid));
						_processingManager.MarkFinished(command.Pid);
						return;
					}
				}
				catch (Exception ex)
				{
					// Any failure while loading or authorizing marks the process broken; the
					// exception is logged and not rethrown.
					_processingManager.MarkBroken(command.Pid);
					Log.Error(string.Format("Failed to load process {0}.", command.Pid), ex);
					return;
				}

				try
				{
					SelectActorToExecuteNextActivity(processor)
						.Send(new ExecuteActivityCommand { Processor = processor });
				}
				catch (Exception ex)
				{
					_processingManager.MarkBroken(command.Pid);
					Log.Error(string.Format("Failed to load process {0}.", command.Pid), ex);
					return;
				}
			}
			finally
			{
				_loadAndExecuteProcessCommandPool.Return(command);
			}
		}

		/// <summary>
		/// Runs on an activity actor, executes one activity, then acts on the interruption it
		/// returns.
		/// </summary>
		private void Process(ExecuteActivityCommand command)
		{
			// TryAdd keeps an existing event, so repeated activities of one pid share it until it
			// is removed.
			_pidLocks.TryAdd(command.Processor.Pid, new ManualResetEventSlim());

			Interruption interruption;
			try
			{
				interruption = command.Processor.ExecuteActivity();
			}
			catch (ThreadAbortException)
			{
				// ResetAbort cancels the abort so the actor thread survives; the process is marked
				// broken and its pid event released.
				Thread.ResetAbort();
				_processingManager.MarkBroken(command.Processor.Pid);

				ManualResetEventSlim theLock;
				if (_pidLocks.TryRemove(command.Processor.Pid, out theLock))
				{
					theLock.Set();
				}

				return;
			}

			// No interruption, or a breakpoint, means the process keeps going: the same command is
			// queued again for its next activity.
			if (interruption == null || interruption is Breakpoint)
			{
				SelectActorToExecuteNextActivity(command.Processor).Send(command);

				ManualResetEventSlim theLock;
				if (_pidLocks.TryRemove(command.Processor.Pid, out theLock))
				{
					theLock.Set();
				}

				return;
			}

			var async = interruption as Async;
			if (async != null)
			{
				// Counted before the continuation is registered so Stop keeps waiting while it is
				// pending; the finally signals even if Send throws.
				_asyncTasksCount.AddCount();
				// The next activity is queued whenever the task completes, including when it
				// faults or is cancelled.
				async.Task.ContinueWith(t =>
				{
					try
					{
						SelectActorToExecuteNextActivity(command.Processor).Send(command);
					}
					finally
					{
						_asyncTasksCount.Signal();
					}
				});

				ManualResetEventSlim theLock;
				if (_pidLocks.TryRemove(command.Processor.Pid, out theLock))
				{
					theLock.Set();
				}

				return;
			}

			var waiting = interruption as Waiting;
			if (waiting != null)
			{
				// The processor stays in the cache so a later load skips reloading, until the
				// cache's unload timeout drops it.
				_processingManager.MarkWaiting(command.Processor.Pid);
				_processorsCache.Put(command.Processor);

				ManualResetEventSlim theLock;
				if (_pidLocks.TryRemove(command.Processor.Pid, out theLock))
				{
					theLock.Set();
				}

				return;
			}

			var suspention = interruption as Suspention;
			if (suspention != null)
			{
				// Suspended until the given time, with the link id passed on to the manager;
				// cached like a waiting process.
				_processingManager.MarkSuspended(command.Processor.Pid, suspention.Until, suspention.LinkId);
				_processorsCache.Put(command.Processor);

				ManualResetEventSlim theLock;
				if (_pidLocks.TryRemove(command.Processor.Pid, out theLock))
				{
					theLock.Set();
				}

				return;
			}

			var unhandledException = interruption as UnhandledException;
			if (unhandledException != null)
			{
				_processingManager.MarkBroken(command.Processor.Pid);

				ManualResetEventSlim theLock;
				if (_pidLocks.TryRemove(command.Processor.Pid, out theLock))
				{
					theLock.Set();
				}

				return;
			}

			var finish = interruption as Finish;
			if (finish != null)
			{
				_processingManager.MarkFinished(command.Processor.Pid);

				ManualResetEventSlim theLock;
				if (_pidLocks.TryRemove(command.Processor.Pid, out theLock))
				{
					theLock.Set();
				}

				return;
			}

			throw new ArgumentOutOfRangeException(string.Format(
				"Unknown interruption type {0}.",
				interruption.GetType().FullName));
		}

		/// <summary>
		/// Queues the pid on the loader actors and returns at once; loading and execution happen on
		/// the actor threads.
		/// </summary>
		public void LoadAndExecuteProcess(string pid)
		{
			if (_isStopped)
			{
				throw new InvalidOperationException("The processor is stopped.");
			}

			var cmd = _loadAndExecuteProcessCommandPool.Get();
			cmd.Pid = pid;
			_loader.Send(cmd);
		}

		public void ResumeActors()
		{
			Log.Trace("Resuming all actors.");

			_loader.Resume();
			_blockingProcessor.Resume();
			_nonBlockingProcessor.Resume();
		}
	}
}
