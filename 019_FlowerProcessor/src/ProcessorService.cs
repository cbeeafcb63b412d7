/*
 * Runs a Windows service that takes workflow processes from this processor's folders in the
 * directory and runs them in processor hosts, one host per workflow assembly name and version,
 * each in its own app domain unless DoNotCastAppDomains is set. Start-up retries on a timer until
 * all five folders exist. Initialization then creates a priority-queue actor and two timers,
 * re-registers running, waiting and suspended processes, and starts a thread that resumes
 * suspended processes when they fall due. Hosts report state changes through the public Mark
 * methods, which queue pooled commands to the actor; the command handlers keep per-host counters
 * that limit how many processes are taken. IsRunning lets permitted users suspend or resume the
 * processor.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Security;
using System.Security.Policy;
using System.Security.Principal;
using System.ServiceModel;
using System.ServiceProcess;
using System.Threading;
using System.Threading.Tasks;
using System.Transactions;
using Flower.Actors;
using Flower.Client;
using Flower.Directory.Util;
using Flower.Logging;
using Flower.Processing;
using Flower.Security;
using Flower.Services;
using Flower.Services.Clients;
using Flower.Services.Data;
using Flower.Workflow;
using Process=Flower.Services.Data.Process;
using SortOrder = Flower.Services.Data.SortOrder;

namespace Flower.Processor
{
	/// <summary>
	/// The ServiceHost opened in DoStart is built from this very object, which WCF accepts only
	/// with InstanceContextMode.Single, so every remote call reaches this one instance and its
	/// shared state.
	/// </summary>
	[ServiceBehavior(InstanceContextMode = InstanceContextMode.Single)]	
	public class ProcessorService : ServiceBase, IProcessingManager, IProcessor
	{
		private readonly IFlowerClient _flowerClient = ApplicationContext.GetDirectoryClient();
		/// <summary>
		/// Keyed by the name from AppDomainNameByAssemblyName; GetOrCreateProcessorHost adds
		/// entries and StopProcessorHost removes them.
		/// </summary>
		private readonly Dictionary<string, IProcessorHost> _processorHosts = new Dictionary<string, IProcessorHost>();
		/// <summary>
		/// Filled by RegisterProcess, cleared of a pid when it finishes or breaks, and emptied on
		/// suspend; the MarkRunning and MarkWaiting handlers read it with the indexer, so they need
		/// the pid to be registered first.
		/// </summary>
		private readonly Dictionary<string, string> _pidToAppDomainMap = new Dictionary<string, string>();

		/// <summary>
		/// Keeps the remoting leases of cross-domain host proxies that have one alive (ProcessorHost
		/// has none). Hosts are registered when created and unregistered before their domain is unloaded.
		/// </summary>
		private readonly System.Runtime.Remoting.Lifetime.ClientSponsor
			_sponsor = new System.Runtime.Remoting.Lifetime.ClientSponsor();

		/// <summary>
		/// Uses the same keys as _processorHosts; AddProcessToStatistics creates an entry on first
		/// use, and StopProcessorHost drops it together with the host.
		/// </summary>
		private readonly Dictionary<string, ProcessorHostStatistics> _processorHostStatistics =
			new Dictionary<string, ProcessorHostStatistics>();

		/// <summary>
		/// The checker thread treats Peek as the entry with the earliest Until and compares it with
		/// the current time.
		/// </summary>
		private readonly ArrayHeap<Suspention> _suspentions = new ArrayHeap<Suspention>(SuspentionComparer.Instance);
		/// <summary>
		/// The checker thread holds the upgradeable read lock and enters the write lock inside it;
		/// MarkSuspended and IsRunning take the write lock on its own.
		/// </summary>
		private readonly ReaderWriterLockSlim _suspentionsLock = new ReaderWriterLockSlim(LockRecursionPolicy.SupportsRecursion);
		/// <summary>
		/// Set only by DoStop; the checker loop waits on it between passes, so setting it ends the
		/// loop at its next wait.
		/// </summary>
		private readonly ManualResetEventSlim _suspentionStopEvent = new ManualResetEventSlim();
		private readonly ProcessorSettings _settings = ApplicationContext.GetProcessorSettings();
		/// <summary>
		/// Stamp of the last pending check that ran; queued checks stamped at or before it are
		/// dropped, so a burst of checks costs one directory scan.
		/// </summary>
		private DateTime _lastPendingProcessesCheck = DateTime.Now;
		private readonly object _registrationCheckTimerLock = new object();
		private readonly object _initializationLock = new object();

		/// <summary>
		/// The first delegate calls Init, which stamps Timestamp, and the second clears Pid; each
		/// Mark method takes a command from its pool and the matching handler returns it in a
		/// finally block.
		/// </summary>
		private readonly ObjectPool<MarkWaitingCommand> _markWaitingCommandPool = new ObjectPool<MarkWaitingCommand>(
			cmd => cmd.Init(),
			cmd => cmd.Pid = null);

		private readonly ObjectPool<MarkRunningCommand> _markRunningCommandPool = new ObjectPool<MarkRunningCommand>(
			cmd => cmd.Init(),
			cmd => cmd.Pid = null);

		/// <summary>
		/// No reset delegate is given because ResumeActors is assigned each time a command is
		/// taken.
		/// </summary>
		private readonly ObjectPool<CheckPendingProcessesCommand> _checkPendingProcessesCommandPool =
			new ObjectPool<CheckPendingProcessesCommand>(cmd => cmd.Init(), null);

		private readonly ObjectPool<MarkBrokenCommand> _markBrokenCommandPool =
			new ObjectPool<MarkBrokenCommand>(cmd => cmd.Init(), cmd => cmd.Pid = null);

		private readonly ObjectPool<MarkFinishedCommand> _markFinishedCommandPool =
			new ObjectPool<MarkFinishedCommand>(cmd => cmd.Init(), cmd => cmd.Pid = null);

		/// <summary>
		/// Built in the constructor from the processor name; IsDirectoryStructureValid requires all
		/// five to exist before anything else starts.
		/// </summary>
		private readonly string _pendingFolderPath;
		private readonly string _runningFolderPath;
		private readonly string _waitingFolderPath;
		private readonly string _finishedFolderPath;
		private readonly string _brokenFolderPath;

		private IActor<Command> _actor;
		private Thread _suspentionsCheckerThread;
		private Options _options;
		private ServiceHost _serviceHost;
		/// <summary>
		/// Idle hosts are checked every 5 minutes and stopped after 5 idle minutes, so a host is
		/// stopped between just over 5 and about 10 minutes after its last process finished.
		/// </summary>
		private static readonly TimeSpan ProcessorHostsIdlenessCheckInterval = TimeSpan.FromMinutes(5);
		private static readonly TimeSpan ProcessorHostMaxIdleTime = TimeSpan.FromMinutes(5);
		private static readonly TimeSpan SuspentionCheckInterval = TimeSpan.FromSeconds(1);
		private static readonly TimeSpan RegistrationCheckInterval = TimeSpan.FromSeconds(30);
		private static readonly TimeSpan MaxActorWaitTime = TimeSpan.FromSeconds(30);
		private Timer _idlenessCheckTimer;
		private Timer _pendingProcessesCheckingTimer;
		/// <summary>
		/// Page size for every directory listing and script query made during start-up and pending
		/// checks.
		/// </summary>
		private const int PROCESSES_CHECK_BATCH_SIZE = 100;
		/// <summary>
		/// Set when a pending check stops at MaxProcesses; while it is set, every slot released in
		/// RemoveProcessFromStatistics queues another pending check.
		/// </summary>
		private bool _pendingDebt;
		/// <summary>
		/// Assigned by the start-up timer path and disposed from DoStop, always under
		/// _registrationCheckTimerLock.
		/// </summary>
		private volatile Timer _registrationCheckTimer;
		private volatile bool _isInitialized;
		/// <summary>
		/// Set by DoStop under _initializationLock; EnsureInitialized checks it so a late
		/// registration tick cannot start the processor after a stop.
		/// </summary>
		private volatile bool _isStopped;
		/// <summary>
		/// While true, the checker thread only sleeps and both CheckPendingProcesses overloads
		/// return at once.
		/// </summary>
		private volatile bool _isSuspended;
		private IContainer components;
		private static readonly Log Log = LogManager.CreateLog(typeof(ProcessorService).Name);

		public ProcessorService()
		{
			InitializeComponent();

			// For a processor named "A" this gives "/Processors/A/Pending", and the other four
			// paths follow the same pattern.
			_pendingFolderPath = "/Processors/" + _settings.ProcessorName + "/Pending";
			_runningFolderPath = "/Processors/" + _settings.ProcessorName + "/Running";
			_waitingFolderPath = "/Processors/" + _settings.ProcessorName + "/Waiting";
			_finishedFolderPath = "/Processors/" + _settings.ProcessorName + "/Finished";
			_brokenFolderPath = "/Processors/" + _settings.ProcessorName + "/Broken";
		}

		/// <summary>
		/// No lease: the service lives as long as the process, also for the hosts that call it from
		/// their app domains. Mono drops a sponsored lease once its time is up, and the sponsor's
		/// Unregister and finalizer then throw.
		/// </summary>
		public override object InitializeLifetimeService()
		{
			return null;
		}

		protected override void OnStart(string[] args)
		{
			DoStart(Options.None);
		}

		[Flags]
		public enum Options
		{
			None = 0,
			DoNotStartServiceHost = 1,
			DoNotCastAppDomains = 2,
		}


		/// <summary>
		/// Options lets callers skip opening the WCF host or run hosts in the current app domain;
		/// OnStart passes None.
		/// </summary>
		internal void DoStart(Options options)
		{
			Log.Info("Starting service.");
			_options = options;

			try
			{
				// If the directory is not ready yet, a timer retries initialization every 30
				// seconds instead of failing the start.
				if (!EnsureInitialized())
				{
					//if we are not initialized start periodical checking
					_registrationCheckTimer = new Timer(_ => {
						try {
							if (EnsureInitialized())
							{
								// The first tick that succeeds disposes the timer on a task under
								// the lock shared with DoStop and nulls the field, so later ticks
								// and DoStop find nothing left to dispose.
								Task.Factory.StartNew(()=> {
									try
									{
										lock (_registrationCheckTimerLock) {
											if (_registrationCheckTimer != null) {
												_registrationCheckTimer.Dispose();
												_registrationCheckTimer = null;
											}
										}
									}
									catch (Exception ex)
									{
										Log.Error("Failed to dispose the registration check timer.", ex);										
									}
								});
								
							}
						} catch (Exception ex) {
							Log.Error("Failed to check processor registration.", ex);
						}
					}, null, RegistrationCheckInterval, RegistrationCheckInterval);
				}

				// The host is opened even when initialization is still pending, so calls may
				// arrive before the actor exists; CheckPendingProcesses runs EnsureInitialized
				// itself.
				if (!options.HasFlag(Options.DoNotStartServiceHost))
				{
 					_serviceHost = new ServiceHost(this);
					_serviceHost.Open();
				}
				else
				{
					_serviceHost = null;
				}
				

				Log.Info("Service started.");
			}
			catch (Exception ex)
			{
				Log.Fatal("Failed to start the service.",ex);
				// Rethrown so that the service start fails after the fatal error is logged.
				throw;
			}
		}

		/// <summary>
		/// Double-checked on the volatile flag: the fast path skips the lock once initialized.
		/// _isInitialized is set only after every step has succeeded, so an exception at any point
		/// returns false and the next call runs the whole sequence again.
		/// </summary>
		private bool EnsureInitialized()
		{
			if (!_isInitialized)
			{
				lock (_initializationLock) {
					if (!_isInitialized) {
						if (_isStopped) {
							return false;
						}
						try {
							//intialize only when the directory is valid
							if (!IsDirectoryStructureValid()) {
								Log.Warning(
									string.Format(
										"Failed to initialize processor {0}. The processor is not registered in the directory. " +
										" Will be retried at {1}.", _settings.ProcessorName, DateTime.Now + RegistrationCheckInterval));
								//we'll retry later
								return false;
							}

							// The actor must exist before the timers, because the idleness timer
							// sends to it; failures inside a command are logged with the command's
							// type name.
							_actor  = new Actor<ProcessorService, Command>(this, new PriorityQueue<Command>(CommandComparer.Instance));
							_actor.Error+= (sender,ev) => Log.Error(
								string.Format(
									"Error occurred while processing the command {0}.", ev.Message.GetType().Name),
								ev.Exception); 
							// The periodic check passes false, so it does not resume the actor or
							// the hosts' actors; only the public CheckPendingProcesses does.
							_pendingProcessesCheckingTimer = new Timer(state => CheckPendingProcesses(false), null,
							                                           _settings.PendingProcessesCheckingInterval,
							                                           _settings.PendingProcessesCheckingInterval);
							_idlenessCheckTimer = new Timer(state => _actor.Send(CheckProcessorHostsIdlenessCommand.Instance), null,
							                                ProcessorHostsIdlenessCheckInterval,
							                                ProcessorHostsIdlenessCheckInterval);
							// Running processes are reloaded and executed, waiting ones only
							// mapped, and suspended ones loaded into the heap before the checker
							// thread starts, so the heap is filled before any other thread reads
							// it.
							ResumeRunningProcesses();
							CheckWaitingProcesses();
							CheckSuspendedProcesses();
							_suspentionsCheckerThread = new Thread(ProcessSuspentions) {IsBackground = true};
							_suspentionsCheckerThread.Start();
							_isInitialized = true;

						} catch (Services.Clients.WcfClientException ex) {
							//connection issues, just retry
							Log.Warning(
								string.Format(
									"Failed to initialize processor {0} due to directory communication error '{1}'. Will be retried at {2}.",
									_settings.ProcessorName,
									ex.InnerException.Message,
									DateTime.Now + RegistrationCheckInterval));
							return false;
						} catch (Exception ex) {
							//fatal
							Log.Error(
								string.Format("Failed to initialize processor {0}. Will be retried at {1}.", _settings.ProcessorName,
								              DateTime.Now + RegistrationCheckInterval), ex);
							return false;
						}
					}
				}
			}
			return _isInitialized;
		}

		private bool IsDirectoryStructureValid()
		{
			// One script inside a 30 second read-committed transaction; its result is true only
			// when all five folders exist.
			var res = TransactionHelper.Scope(IsolationLevel.ReadCommitted, TimeSpan.FromSeconds(30), () => _flowerClient.CreateScript()
				.SetText(@"$out.isDirStructureValid =  " +
				         @" $dir.exists($in.pendingFolderPath) && " +
				         @" $dir.exists($in.runningFolderPath) && " +
				         @" $dir.exists($in.waitingFolderPath) && " +
				         @" $dir.exists($in.finishedFolderPath) && " +
				         @" $dir.exists($in.brokenFolderPath);")
				.AddParameter("pendingFolderPath", _pendingFolderPath)
				.AddParameter("runningFolderPath", _runningFolderPath)
				.AddParameter("waitingFolderPath", _waitingFolderPath)
				.AddParameter("finishedFolderPath", _finishedFolderPath)
				.AddParameter("brokenFolderPath", _brokenFolderPath)
				.Execute());

			return res.Get<bool>("isDirStructureValid");
		}

		protected override void OnStop()
		{
			DoStop();
		}

		/// <summary>
		/// Steps run in order: the WCF host closes so no new calls come in, the registration timer
		/// stops, then the periodic work is torn down under the initialization lock.
		/// </summary>
		internal void DoStop()
		{
			Log.Info("Stopping service.");
			if (_serviceHost != null)
			{
				_serviceHost.Close();
				Log.Trace("Service host closed.");
			}

			// stop registration checker.
			lock (_registrationCheckTimerLock) {
				if (_registrationCheckTimer != null) {
					_registrationCheckTimer.Dispose();
					Log.Trace("Registration checker stopped.");
				}
			}

			lock (_initializationLock) {
				
				if (_isInitialized) {
					_idlenessCheckTimer.Dispose();
					_pendingProcessesCheckingTimer.Dispose();

					// Signals the checker loop and waits for its current pass, which may be
					// resuming a process, to complete.
					_suspentionStopEvent.Set();
					// wait until suspentions checker thread complete and then stop it.
					_suspentionsCheckerThread.Join();
					Log.Trace("Suspentions checker stopped.");
					//stop actor and all child processors.
					if (_actor != null) {
						_actor.Stop();
						Log.Trace("Actor stopped.");
					}
					
					// Hosts are stopped after the actor, then the actor is disposed last.
					StopAllProcessors();
					Log.Trace("Processors stopped.");
					if (_actor != null) {
						_actor.Dispose();
					}
				}
				
				// Set even if initialization never completed, so a pending retry cannot initialize
				// afterwards.
				_isStopped = true;
			}
			Log.Info("Service is stopped.");
		}

		/// <summary>
		/// Each pass resumes at most one due entry; when one was handled the wait is zero, so
		/// several due entries are worked off back to back, and otherwise the loop sleeps one
		/// second.
		/// </summary>
		private void ProcessSuspentions(Object args)
		{
			Log.Trace("Entering the suspentions checking thread.");
			TimeSpan waitTime;
			do {
				if (_isSuspended) {
					waitTime = SuspentionCheckInterval;
				} else {
					_suspentionsLock.EnterUpgradeableReadLock();
					try {
						if (_suspentions.Count > 0) {
							var nextToResume = _suspentions.Peek();
							var now = DateTime.Now;
							// Compared with local time, the same clock MarkSuspended callers and
							// FromJsDate values are measured against here.
							if (now >= nextToResume.Until) {
								//give write lock
								_suspentionsLock.EnterWriteLock();
								nextToResume = _suspentions.Peek();
								try {
									Log.Trace(() => string.Format("Resuming suspended process {0} at {1}.", nextToResume.Pid, now));
									// Setting the status back to Pending and removing the LinkId
									// entry happen in one transaction, so either both take effect
									// or neither does.
									TransactionHelper.Scope(IsolationLevel.ReadCommitted, TimeSpan.FromSeconds(30), () => {
										_flowerClient.CreateScript().SetText("@ChangeProcessStatus")
											.AddParameter("pid", nextToResume.Pid)
											.AddParameter("status", "Pending")
											.Execute();
										_flowerClient.Directory.Remove(nextToResume.LinkId);
									});
								}
								catch (Exception ex) {
									Log.Error(string.Format("Failed to resume the process {0}.", nextToResume.Pid), ex);
									// If the resume fails, the process is marked Broken in a
									// separate transaction; a failure there is only logged.
									try
									{
										TransactionHelper.Scope(IsolationLevel.ReadCommitted, TimeSpan.FromSeconds(30),
																() =>
																_flowerClient.CreateScript().SetText("@ChangeProcessStatus")
																	.AddParameter("pid", nextToResume.Pid)
																	.AddParameter("status", "Broken")
																	.Execute());
									}
									catch (Exception ex2)
									{
										Log.Error(string.Format("Failed to mark the process {0} broken.", nextToResume.Pid), ex2);
									}
								} finally {
									//assume the process was resumed and remove suspention item, even if we failed to resume it...
									waitTime = TimeSpan.Zero;
									// The entry is popped in every case, so a process that could
									// not be resumed is not retried by this loop.
									_suspentions.Pop();
									_suspentionsLock.ExitWriteLock();
								}
							} else {
								waitTime = SuspentionCheckInterval;	
							}
						} else {
							waitTime = SuspentionCheckInterval;	
						}
					}
					catch (Exception ex)
					{
						Log.Error("Failed to resume suspended proceses.", ex);
						waitTime = SuspentionCheckInterval;	
					} finally {
						// Released in all cases, including after a handled entry.
						_suspentionsLock.ExitUpgradeableReadLock();
					}
				}

			} while (!_suspentionStopEvent.Wait(waitTime));
		}

		/// <summary>
		/// One suspended process: Until is when it should resume, and LinkId names the directory
		/// entry removed on resume.
		/// </summary>
		private class Suspention
		{
			public String Pid;
			public DateTime Until;
			public String LinkId;
		}

		private class SuspentionComparer : IComparer<Suspention>
		{
			public static readonly SuspentionComparer Instance = new SuspentionComparer();

			public int Compare(Suspention x, Suspention y)
			{
				return DateTime.Compare(x.Until, y.Until);
			}
		}

		/// <summary>
		/// ProcessesCount counts processes holding a slot in a host; LastTimeProcessFinished is
		/// stamped when one finishes or breaks and drives the idleness check; WaitingProcesses
		/// holds the pids that moved to waiting.
		/// </summary>
		private class ProcessorHostStatistics
		{
			public long ProcessesCount;
			public DateTime? LastTimeProcessFinished;
			public readonly HashSet<String> WaitingProcesses = new HashSet<string>();
		}

		/// <summary>
		/// Compares by Priority first: for priorities 3 and 1 the result is 2. For equal priorities
		/// the date comparison is negated, so an older command compares greater than a newer one.
		/// </summary>
		private class CommandComparer : IComparer<Command>
		{
			public static readonly CommandComparer Instance = new CommandComparer();

			public int Compare(Command x, Command y)
			{
				var priorityDiff = x.Priority - y.Priority;
				if (priorityDiff == 0) {
					//when priority is equal we sort by time
					priorityDiff = -DateTime.Compare(x.Timestamp, y.Timestamp);
				}
				return priorityDiff;
			}
		}

		/// <summary>
		/// Priorities are 1 for running and waiting, 2 for pending checks, 3 for broken, 4 for
		/// finished and 5 for the idleness check.
		/// </summary>
		private abstract class Command : IMessage<ProcessorService>
		{
			public DateTime Timestamp;

			public abstract int Priority { get; }

			public abstract void Process(ProcessorService processor);

			public void Init()
			{
				// The stamp also decides whether a queued pending check is stale; see
				// _lastPendingProcessesCheck.
				Timestamp = DateTime.Now;
			}
		}

		private class MarkWaitingCommand : Command
		{
			public string Pid;

			public override int Priority { get { return 1; } }

			public override void Process(ProcessorService processor)
			{
				processor.Process(this);
			}
		}

		private class MarkRunningCommand : Command
		{
			public string Pid;

			public override int Priority { get { return 1; } }

			public override void Process(ProcessorService processor)
			{
				processor.Process(this);
			}
		}

		/// <summary>
		/// Acts only for pids in the map; a pid that is not mapped, for example after a suspend
		/// cleared the map, is ignored. The command goes back to the pool even if the status script
		/// throws.
		/// </summary>
		private void Process(MarkFinishedCommand command)
		{
			Log.Trace(()=>string.Format("Process {0} is marked finished.", command.Pid));
			try {
				string appDomainName;
				if (_pidToAppDomainMap.TryGetValue(command.Pid, out appDomainName))
				{
					TransactionHelper.Scope(IsolationLevel.ReadCommitted, TimeSpan.FromSeconds(30),
											() =>
											_flowerClient.CreateScript().SetText("@ChangeProcessStatus")
												.AddParameter("pid", command.Pid)
												.AddParameter("status", "Finished")
												.Execute());
					// False means the slot is freed and the finish time is stamped, which starts
					// the host's idle clock.
					RemoveProcessFromStatistics(appDomainName,command.Pid, false);
					_pidToAppDomainMap.Remove(command.Pid);
				}
				
			} finally {
				_markFinishedCommandPool.Return(command);
			}		
		}

		private void Process(MarkBrokenCommand command)
		{
			Log.Trace(() => string.Format("Process {0} is marked broken.", command.Pid));
			try {
				string appDomainName;
				if (_pidToAppDomainMap.TryGetValue(command.Pid, out appDomainName))
				{
					TransactionHelper.Scope(IsolationLevel.ReadCommitted, TimeSpan.FromSeconds(30),
					                        () =>
					                        _flowerClient.CreateScript().SetText("@ChangeProcessStatus")
					                        	.AddParameter("pid", command.Pid)
					                        	.AddParameter("status", "Broken")
					                        	.Execute());
					// Same path as the finished case, but with the Broken status.
					RemoveProcessFromStatistics(appDomainName,command.Pid, false);
					_pidToAppDomainMap.Remove(command.Pid);
				}				
			} finally {
				_markBrokenCommandPool.Return(command);
			}
		}

		private void Process(MarkRunningCommand command)
		{
			Log.Trace(()=>string.Format("Process {0} is marked running.",command.Pid));
			try {
				// The indexer throws KeyNotFoundException for an unmapped pid; the command is
				// still returned to the pool.
				AddProcessToStatistics(_pidToAppDomainMap[command.Pid],command.Pid, false);
			} finally {
				_markRunningCommandPool.Return(command);
			}
		}

		private void Process(MarkWaitingCommand command)
		{
			Log.Trace(() => string.Format("Process {0} is marked waiting.", command.Pid));
			try {
				// True frees the slot and records the pid as waiting without stamping a finish
				// time, so the host's idle clock does not start.
				RemoveProcessFromStatistics(_pidToAppDomainMap[command.Pid], command.Pid, true);
			} finally {
				_markWaitingCommandPool.Return(command);
			}
		}

		private bool CanTakeMoreProcesses(long processesCount)
		{
			// A MaxProcesses of zero means no limit; with 10, a count of 9 still allows more and a
			// count of 10 does not.
			return _settings.MaxProcesses == 0 || processesCount < _settings.MaxProcesses;
		}

		private long GetProcessesCount()
		{
			// Total over all hosts; waiting processes are not counted because they already
			// released their slot.
			return _processorHostStatistics.Sum(stat => stat.Value.ProcessesCount);
		}

		private void Process(CheckPendingProcessesCommand command)
		{
			Log.Trace("Checking pending processes.");			
			try
			{ 
				// A command stamped no later than the last handled check is skipped; it goes back
				// to the pool in the finally block.
				if (command.Timestamp <= _lastPendingProcessesCheck) {
					Log.Trace("Skipping exceeding pending processors check.");
					return;
				}

				_lastPendingProcessesCheck = command.Timestamp;
				
				long totalProcessesTaken = 0;
				var currentProcessesCount = GetProcessesCount();
				var canTakeMoreProcesses = CanTakeMoreProcesses(currentProcessesCount);
				// Cleared here and set again below only if the limit is reached during this check.
				_pendingDebt = false;
				Log.Trace(()=>string.Format("Current processes count {0}.", currentProcessesCount));
				if (!canTakeMoreProcesses)
				{
					Log.Trace("Can't take more processes.");
					_pendingDebt = true;
					//No room for a new processors. Resume actors to allow execution of existing processes.
					if (command.ResumeActors)
					{
						foreach (var processorHost in _processorHosts.Values) {
							processorHost.ResumeActors();
						}
					}
					return;
				}

				var pendingProcesses = new List<DirectoryEntry>();
				IList<DirectoryEntry> batch = null;
				var options = new TransactionOptions
						{
							Timeout = TimeSpan.FromSeconds(30),
							IsolationLevel = IsolationLevel.ReadCommitted
						};
				do
				{
					// Each pass reads up to 100 entries from offset 0 and sets them Running in the
					// same transaction.
					using (var scope = new TransactionScope(TransactionScopeOption.Required, options))
					{
						batch = _flowerClient.Directory.GetChildren(_pendingFolderPath, DirectoryEntryTypes.Process, SortProperty.Default,
						                                            SortOrder.Asc, 0, PROCESSES_CHECK_BATCH_SIZE);
						pendingProcesses.Clear();
						foreach (Process p in batch)
						{
							pendingProcesses.Add(p);

							totalProcessesTaken++;
							// With MaxProcesses 10 and 7 in use, the third entry makes 7+3=10,
							// which fails the limit test, so the loop breaks with three entries
							// taken and the debt flag set.
							if (!(canTakeMoreProcesses = CanTakeMoreProcesses(currentProcessesCount + totalProcessesTaken)))
							{
								Log.Trace("Can't take more processes.");
								_pendingDebt = true;
								break;
							}
						}
						if (pendingProcesses.Count > 0) {
							//move all pending processes into "running" state.
							_flowerClient.CreateScript()
								.SetText("@ChangeProcessStatuses")
								.AddParameter("pids", pendingProcesses.Select(p=>p.Id).ToArray())
								.AddParameter("status", "Running")
								.Execute();
						}
						scope.Complete();
					}
					// NOTE: we just reading, we don't need to hold soft locks for the whole operation but for the 
					// very status changing only.

					foreach (Process pendingProcess in pendingProcesses)
					{
						// lazy, each proceess run in a separate transaction.
						try {
							// Loading happens after the commit; if a process cannot be loaded, it
							// is marked Broken on its own and the rest of the batch continues.
							RegisterProcess(pendingProcess);
						} catch (Exception ex) {
							Log.Error(string.Format("Failed to load the process {0}.", pendingProcess.Id),ex);
							//mark broken
							TransactionHelper.Scope(IsolationLevel.ReadCommitted, TimeSpan.FromSeconds(30),
							                        () =>
							                        _flowerClient.CreateScript().SetText("@ChangeProcessStatus")
							                        	.AddParameter("pid", pendingProcess.Id)
							                        	.AddParameter("status", "Broken")
							                        	.Execute());
						}
					}
				} while (batch.Count > 0 && canTakeMoreProcesses);
				// The loop above ends when a pass reads no entries or the limit was reached.
				Log.Trace(() => string.Format("Took {0} processes.",totalProcessesTaken));
				if (command.ResumeActors)
				{
					foreach (var processorHost in _processorHosts.Values)
					{
						processorHost.ResumeActors();
					}
				}
			} finally {
				_checkPendingProcessesCommandPool.Return(command);
			}
		}

		private class CheckPendingProcessesCommand : Command
		{
			public bool ResumeActors;

			public override int Priority { get { return 2; } }

			public override void Process(ProcessorService processor)
			{
				processor.Process(this);
			}
		}

		private class MarkBrokenCommand : Command
		{
			public string Pid;

			public override int Priority { get { return 3; } }

			public override void Process(ProcessorService processor)
			{
				processor.Process(this);
			}
		}
		
		private class MarkFinishedCommand : Command
		{
			public string Pid;

			public override int Priority { get { return 4; } }

			public override void Process(ProcessorService processor)
			{
				processor.Process(this);
			}
		}

		private class CheckProcessorHostsIdlenessCommand : Command
		{
			public static readonly CheckProcessorHostsIdlenessCommand Instance = new CheckProcessorHostsIdlenessCommand();

			public override int Priority { get { return 5; } }

			public override void Process(ProcessorService processor)
			{
				processor.Process(this);
			}
		}

		/// <summary>
		/// A host is stopped only if it has finished at least one process, now holds no counted
		/// processes and its last finish was more than 5 minutes ago.
		/// </summary>
		private void Process(CheckProcessorHostsIdlenessCommand command)
		{
			Log.Trace("Checking processor hosts idleness.");
			//use tolist to avoid concurrent modifications of the dictionary
			foreach(var idleness in _processorHostStatistics.ToList()) {
				//the processor host is idle. kill it
				if (idleness.Value.LastTimeProcessFinished.HasValue
				    &&
				    idleness.Value.ProcessesCount == 0
				    &&
				    (DateTime.Now - idleness.Value.LastTimeProcessFinished.Value) > ProcessorHostMaxIdleTime) {

					var appDomainName = idleness.Key;
					Log.Trace(() => string.Format("Processor host {0} has been expired.", appDomainName));
					StopProcessorHost(appDomainName);
				}
			}
		}

		private static string AppDomainNameByAssemblyName(AssemblyName assemblyName)
		{
			return "ProcessorHost: " + assemblyName.Name + "_" + assemblyName.Version;
		}

		/// <summary>
		/// Creates the host's entry on first use; a running process takes a slot and is removed
		/// from the waiting set, while a waiting one is only added to that set.
		/// </summary>
		private void AddProcessToStatistics(string appDomainName, string pid, bool isWaiting)
		{
			ProcessorHostStatistics stats;
			if (!_processorHostStatistics.TryGetValue(appDomainName, out stats))
			{
				stats = new ProcessorHostStatistics();
				_processorHostStatistics.Add(appDomainName, stats);
			}
			if (isWaiting)
			{
				//moved into waiting state
				stats.WaitingProcesses.Add(pid);
			}
			else
			{
				
				stats.ProcessesCount++;
				//tool precausion
				stats.WaitingProcesses.Remove(pid);
			}
		}

		/// <summary>
		/// Does nothing for a host without an entry. If a pending check left a debt, each freed
		/// slot queues a new check through the actor instead of running it inline.
		/// </summary>
		private void RemoveProcessFromStatistics(string appDomainName, string pid, bool isWaiting)
		{
			ProcessorHostStatistics stats;
			if (_processorHostStatistics.TryGetValue(appDomainName, out stats))
			{
				stats.ProcessesCount--;
				if (isWaiting) {
					//moved into waiting state
					stats.WaitingProcesses.Add(pid);
				} else {
					stats.LastTimeProcessFinished = DateTime.Now;					
				}

				if (_pendingDebt) {
					CheckPendingProcesses(false);
				}
			}
		}

		/// <summary>
		/// Returns the existing host for the name, or creates one and starts it; Start receives
		/// this service, which, as a MarshalByRefObject, crosses into the new domain by reference.
		/// </summary>
		private IProcessorHost GetOrCreateProcessorHost(string appDomainName)
		{
			IProcessorHost processorHost;
			if (!_processorHosts.TryGetValue(appDomainName, out processorHost)) {
				Log.Trace(()=>string.Format("Creating processor host {0}.",appDomainName));
				if (!_options.HasFlag(Options.DoNotCastAppDomains)) {
					// create app domain.
					var parentDomain = AppDomain.CurrentDomain;
					// The new domain shares this domain's base directory and relative search path,
					// so workflow assemblies are found in the same places.
					var domain = AppDomain.CreateDomain(appDomainName,
					                                    null, 
					                                    parentDomain.BaseDirectory, 
				                                        parentDomain.RelativeSearchPath,
					                                    false);
					// The host type is loaded from this assembly in the new domain; FullName falls
					// back to Name if it is null.
					processorHost = (IProcessorHost) domain.CreateInstanceAndUnwrap(System.Reflection.Assembly.GetExecutingAssembly().FullName,
					                                                                typeof (ProcessorHost).FullName ??
					                                                                typeof (ProcessorHost).Name);
					// Without a sponsor, a remote proxy's lease could expire and later calls
					// through it would fail; ProcessorHost has no lease.
					_sponsor.Register((MarshalByRefObject)processorHost);
				} else {
					// Without separate domains the host runs in this domain and is not registered
					// with the sponsor.
					processorHost = new ProcessorHost();

				}

				
				_processorHosts.Add(appDomainName, processorHost);
				processorHost.Start(this);
			}
			return processorHost;
		}

		/// <summary>
		/// Stops the host, unregisters it from the sponsor before its domain is unloaded, then
		/// drops both its host entry and its statistics; an unknown name is only logged.
		/// </summary>
		private void StopProcessorHost(string appDomainName)
		{
			Log.Trace(()=>string.Format("Stopping processor host {0}.",appDomainName));
			IProcessorHost processorHost;
			if (_processorHosts.TryGetValue(appDomainName, out processorHost)) {
				processorHost.Stop();
				if (!_options.HasFlag(Options.DoNotCastAppDomains)) {
					_sponsor.Unregister((MarshalByRefObject) processorHost);
					//Unload application domain.
					AppDomain.Unload(processorHost.AppDomain);
				}
				_processorHosts.Remove(appDomainName);
				_processorHostStatistics.Remove(appDomainName);				
			} else {
				Log.Warning(string.Format("An attempt has been made to stop the application domain {0} that doesn't exist.",appDomainName));
			}

		}

		private void StopAllProcessors()
		{
			Log.Trace("Stopping all processor hosts.");
			//make this to avoid concurrent modifications to dictionary
			foreach (var appDomainName in _processorHosts.Keys.ToList()) {
				StopProcessorHost(appDomainName);
			}
		}

		/// <summary>
		/// The workflow type name picks the assembly and so the host; the pid is mapped once, and
		/// only non-waiting processes are loaded and executed.
		/// </summary>
		private void RegisterProcess(Process process, bool waiting = false)
		{
			Log.Trace(()=>string.Format("Registering process {0} as {1}.",process.Id,waiting?"waiting":"running"));
			AssemblyName assemblyName = DirectoryUtil.AssemblyNameFromTypeName(process.Workflow);
			var appDomainName = AppDomainNameByAssemblyName(assemblyName);
			if (!_pidToAppDomainMap.ContainsKey(process.Id)) {
				_pidToAppDomainMap.Add(process.Id, appDomainName);
			}
			//we don't need to run it because client will automatically execute waiting processes
			if (!waiting) {
				 GetOrCreateProcessorHost(appDomainName).LoadAndExecuteProcess(process.Id);
			}

		}

		/// <summary>
		/// Pages through the suspended processes of this processor; the three lists returned are
		/// index-aligned, and timeouts are converted with ScriptHelper.FromJsDate. The loop stops
		/// when pids is null or empty.
		/// </summary>
		private void CheckSuspendedProcesses()
		{
			Log.Trace("Checking suspended processes.");			
			int offset = 0;
			IList<string> processIds;
			do
			{
				var result = TransactionHelper.Scope(IsolationLevel.ReadCommitted, TimeSpan.FromSeconds(30), () =>_flowerClient.CreateScript().SetText("@GetSuspended")
					.AddParameter("processorName", _settings.ProcessorName)
					.AddParameter("offset", offset)
					.AddParameter("limit", offset + PROCESSES_CHECK_BATCH_SIZE)
					.Execute());

				processIds = result.Get<IList<string>>("pids"); 
				var timeouts = result.Get<IList<double>>("timeouts"); 
				var linkIds = result.Get<IList<string>>("linkIds");
				if (processIds != null) {
					for (var i = 0; i < processIds.Count; i++) {
						//NOTE: here we are using single-threaded context. It's safe.
						_suspentions.Add(
							new Suspention() {LinkId = linkIds[i], Pid = processIds[i], Until = ScriptHelper.FromJsDate(timeouts[i])});
					}
				}
				offset += PROCESSES_CHECK_BATCH_SIZE;
			} while (processIds!=null && processIds.Count>0);
		}

		/// <summary>
		/// Counts the running entries first, then reads pages until that many have been collected;
		/// a process that fails to load is logged and left in its current state.
		/// </summary>
		private void ResumeRunningProcesses()
		{
			Log.Trace("Resuming running processes.");
			var count = TransactionHelper.Scope(IsolationLevel.ReadCommitted, TimeSpan.FromSeconds(30),
			                                    () => _flowerClient.Directory.CountChildren(_runningFolderPath, DirectoryEntryTypes.Process));

			long offset = 0;
			long limit = PROCESSES_CHECK_BATCH_SIZE;
			var runningProcesses = new List<DirectoryEntry>();
			do
			{
				TransactionHelper.Scope(IsolationLevel.ReadCommitted, TimeSpan.FromSeconds(30), () => runningProcesses.AddRange(
				                                                              _flowerClient.Directory.GetChildren(_runningFolderPath,
				                                                                                                  DirectoryEntryTypes.Process,
				                                                                                                  SortProperty.Default,
				                                                                                                  SortOrder.Asc, offset, limit)));
				offset = limit;
				limit += PROCESSES_CHECK_BATCH_SIZE;
			} while (runningProcesses.Count < count);

			// Each process is registered and executed again in its host.
			foreach (Process process in runningProcesses)
			{
				try {
					RegisterProcess(process);
				} catch (Exception ex) {
					Log.Error(string.Format("Failed to load the process {0}.", process.Id),ex);
				}
			}
		}

		/// <summary>
		/// Registers each waiting process with waiting set to true, which only maps it to its host;
		/// an exception here is not caught and reaches the caller.
		/// </summary>
		private void CheckWaitingProcesses()
		{
			Log.Trace("Checking waiting processes.");			
			int offset = 0;
			IList<DirectoryEntry> batch;
			do
			{
				batch = TransactionHelper.Scope(IsolationLevel.ReadCommitted, TimeSpan.FromSeconds(30), () =>
				                               _flowerClient.Directory.GetChildren(_waitingFolderPath,
				                                                                   DirectoryEntryTypes.Process, SortProperty.Default,
				                                                                   SortOrder.Asc, offset,
				                                                                   offset + PROCESSES_CHECK_BATCH_SIZE));
				foreach (Process process in batch)
				{
					RegisterProcess(process, true);
				}
				offset += PROCESSES_CHECK_BATCH_SIZE;
			} while (batch.Count > 0);
		}

		/// <summary>
		/// Called by hosts; it only queues a command, so the directory update happens later on the
		/// actor.
		/// </summary>
		public void MarkFinished(string pid)
		{
			var command = _markFinishedCommandPool.Get();
			command.Pid = pid;
			_actor.Send(command);
		}

		public void MarkBroken(string pid)
		{
			var command = _markBrokenCommandPool.Get();
			command.Pid = pid;
			_actor.Send(command);
		}

		public void MarkWaiting(string pid)
		{
			var command = _markWaitingCommandPool.Get();
			command.Pid = pid;
			_actor.Send(command);
		}

		public void MarkRunning(string pid)
		{
			var command = _markRunningCommandPool.Get();
			command.Pid = pid;
			_actor.Send(command);
		}

		/// <summary>
		/// Adds the entry to the heap directly under the write lock instead of going through the
		/// actor, so the checker thread can see it on its next pass.
		/// </summary>
		public void MarkSuspended(string pid, DateTime until, string linkId)
		{
			_suspentionsLock.EnterWriteLock();
			try {
				_suspentions.Add(new Suspention() {LinkId = linkId, Pid = pid, Until = until});
			} finally {
				_suspentionsLock.ExitWriteLock();
			}
			// A suspended process frees its slot as a waiting one does; MarkRunning takes it again on resume.
			MarkWaiting(pid);
		}
		
		private static WindowsIdentity GetCurrentUser()
		{
			// The identity of the WCF caller, or anonymous when there is no service security
			// context.
			return ServiceSecurityContext.Current == null ? WindowsIdentity.GetAnonymous() : ServiceSecurityContext.Current.WindowsIdentity;
		}

		/// <summary>
		/// Entry point for remote callers; it passes true so the actor and the hosts' actors are
		/// resumed.
		/// </summary>
		public void CheckPendingProcesses()
		{
			if (_isSuspended) {
				return;
			}
			CheckPendingProcesses(true);
		}

		private void CheckPendingProcesses(bool resumeActors)
		{
			if (_isSuspended) {
				return;
			}
			try
			{
				//it shouldn't take long so we check during the method execution.
				if (!EnsureInitialized())
				{
					return;
				}
				if (resumeActors) {
					// After an optional resume, a check is queued only if the actor is not
					// suspended.
					_actor.Resume();
				}
				if(!_actor.IsSuspended) {
					var command = _checkPendingProcessesCommandPool.Get();
					command.ResumeActors = resumeActors;
					_actor.Send(command);
				}
				
			}
			catch (Exception ex)
			{
				Log.Error("CheckPendingProcesses failed.",ex);
			}
		}

		private void CheckRunningStateChangeAllowed()
		{
			var user = GetCurrentUser();
			var principal = new WindowsPrincipal(user);
			// Allowed when the user name matches a listed user, ignoring case, or the principal is
			// in any listed role; otherwise a SecurityException is thrown.
			var allowed = _settings.AllowStartStopToUsersList.Any(u => user.Name.Equals(u, StringComparison.OrdinalIgnoreCase)) ||
							_settings.AllowStartStopToRolesList.Any(principal.IsInRole);

			if (!allowed)
			{
				Log.Error(string.Format("Running state change denied for user {0}.", user.Name));
				throw new SecurityException("Access denied");
			}
		}

		/// <summary>
		/// True resumes and false suspends; a call that asks for the current state returns with no
		/// effect. Permission failures are rethrown, while failures during the switch itself are
		/// only logged.
		/// </summary>
		public void IsRunning(bool state)
		{
			try {
				CheckRunningStateChangeAllowed();
			} catch (Exception ex) {
				if (!(ex is SecurityException)) {
					Log.Error("Failed to check permissions.",ex);
				}
				throw;
			}
			try {
				if (_isSuspended) {
					if (!state) {
						return;
					}
					//resume      
					ResumeRunningProcesses();
					CheckWaitingProcesses();
					CheckSuspendedProcesses();
					_isSuspended = false;
					CheckPendingProcesses();
					Log.Info("Processor is resumed.");
				} else {    
					if (state) {
						return;
					}
					//suspend
					_isSuspended = true;
					_actor.WaitAllMessages(MaxActorWaitTime);
					StopAllProcessors();
					// Cleared because resuming rebuilds the mapping and the suspensions from the directory.
					_pidToAppDomainMap.Clear();
					_suspentionsLock.EnterWriteLock();
					try {
						while (_suspentions.Count > 0) {
							_suspentions.Pop();
						}
					} finally {
						_suspentionsLock.ExitWriteLock();
					}
					Log.Info("Processor is suspended.");
				}
			} catch (Exception ex) {
				Log.Error(string.Format("Failed to {0} processor.",state?"resume":"suspend"),ex);
			}
		}

		protected override void Dispose(bool disposing)
		{
			// Disposes the designer container when one exists, then the service base.
			if (disposing && (components != null))
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		/// <summary>
		/// Sets the Windows service name.
		/// </summary>
		private void InitializeComponent()
		{
			ServiceName = "Flower processor";
		}
	}
}
