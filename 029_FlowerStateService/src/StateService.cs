/*
 * Keeps the latest saved state of each process in memory, persists every state through a storage
 * object, and pushes key or final states to the Flower directory with a "@SaveState" script. Save
 * writes the state to storage and then makes it the current entry for its PID, either at once or
 * when the surrounding transaction commits; the replaced state is deleted from storage on a
 * background task. Non-key states also enter a heap ordered by arrival time, and a one-second
 * timer promotes states older than the configured timeout to key and final and propagates them.
 * Background work is queued as tasks that a dedicated thread waits on, and a second one-second
 * timer starts delayed actions such as the startup restore and propagation retries. The state map
 * and the timeout heap are only touched while holding the lock on _currentStates.
 */
namespace Flower.StateService
{
    using System;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.Collections;
    using System.ServiceModel;
    using System.Threading;
    using System.Threading.Tasks;
    using System.Transactions;

    using C5;

    using Flower.Actors;
    using Flower.Client;
    using Flower.Directory.Util;
    using Flower.Logging;
    using Flower.Services;
    using Flower.Services.Data;
    using Flower.Services.Clients;

    public sealed class StateService : IStateService, IDisposable
    {
        /// <summary>
        /// The prefix of a DemandLock resource name that should be locked before transaction modifying a state of a particular process.
        /// A resource name extends this prefix with PID.
        /// </summary>
        private const string PidResourcePrefix = "LATEST_STATE_";
        
        private readonly StateServiceSettings _settings;
        private readonly IStateStorage _storage;
        private readonly IFlowerClient _flowerClient;
        /// <summary>
        /// Waits on every queued background task so their failures are logged; it is joined by
        /// Dispose or by a failed constructor.
        /// </summary>
        private readonly Thread _tasksCompletionWatch;
        private readonly Timer _stateTimeoutsTimer;

        private readonly Timer _delayedActionsTimer;

        /// <summary>
        /// The service is stopping (Hurry up!).
        /// </summary>
        private volatile bool _isStopped = false;
        
        private static readonly Log Log = LogManager.CreateLog(typeof(StateService).Name);

        private static readonly TimeSpan DelayedActionCheckInterval = TimeSpan.FromSeconds(1);
        private static readonly TimeSpan StateTimeoutCheckInterval = TimeSpan.FromSeconds(1);
        private static readonly TimeSpan RestoreDelay = TimeSpan.FromSeconds(3);

        #region States and derived data

        /// <summary>
        /// States of all processes.
        /// Mapped by process ID.
        /// </summary>
        private readonly Dictionary<string, StateInfo> _currentStates = new Dictionary<string, StateInfo>();

        /// <summary>
        /// Timeout queue.
        /// The earlier a state was received the earlier it will be put to the top of the queue.
        /// </summary>
        private readonly IntervalHeap<StateInfo> _stateTimeouts =
            new IntervalHeap<StateInfo>(new StateInfoTimeoutComparer());

        #endregion States and derived data
        
        #region Task completion

        /// <summary>
        /// Set by Dispose or by a failed constructor; the watcher thread then drains the queue one
        /// last time and exits.
        /// </summary>
        private readonly ManualResetEventSlim _stopTasksWatching = new ManualResetEventSlim(false);
        /// <summary>
        /// Filled by state updates, key and final marking, timeouts and delayed actions, and
        /// drained in FIFO order by TasksCompletionWatch.
        /// </summary>
        private readonly ConcurrentQueue<Task> _tasks = new ConcurrentQueue<Task>();

        #endregion Task completion

        #region Delayed actions

        /// <summary>
        /// A min-heap on due time, guarded by locking the heap itself.
        /// </summary>
        private readonly ArrayHeap<DelayedAction> _delayedActions = new ArrayHeap<DelayedAction>(new DelayedActionComparer());

        #endregion Delayed actions

        /// <param name="flowerClient">The Flower directory client.</param>
        /// <param name="storage">State persistence storage.</param>
        /// <param name="settings">Settings.</param>
        public StateService(
            IFlowerClient flowerClient,
            IStateStorage storage,
            StateServiceSettings settings)
            : this(flowerClient, storage, settings, false)
        {
        }
        
        /// <summary>
        /// With restoreWithoutDelay the stored states are loaded before the constructor returns.
        /// Otherwise Restore is queued three seconds ahead and runs on the first delayed-action
        /// tick after that. Until then GetLatestState returns null for every PID.
        /// </summary>
        public StateService(
            IFlowerClient flowerClient,
            IStateStorage storage,
            StateServiceSettings settings,
            bool restoreWithoutDelay)
        {
            Log.Trace("Starting the state service.");
            try
            {
                _storage = storage;
                _flowerClient = flowerClient;
                _settings = settings;

                // The watcher starts before the timers, so tasks that the timer callbacks queue
                // are observed.
                _tasksCompletionWatch = new Thread(TasksCompletionWatch);
                _tasksCompletionWatch.Start();

                // Both timers first fire after one second and then every second.
                _stateTimeoutsTimer = new Timer(StateTimeoutManager, null, StateTimeoutCheckInterval, StateTimeoutCheckInterval);

                _delayedActionsTimer = new Timer(CheckDelayedActions, null, DelayedActionCheckInterval, DelayedActionCheckInterval);

                if (restoreWithoutDelay)
                {
                    Restore();
                }
                else
                {
                    DelayAction(DateTime.Now + RestoreDelay, Restore);
                }
            }
            catch (Exception ex)
            {
                Log.Error("Startup failed.", ex);

                // Nobody can dispose a service whose constructor throws, so what it has started
                // is stopped here.
                if (_delayedActionsTimer != null) _delayedActionsTimer.Dispose();
                if (_stateTimeoutsTimer != null) _stateTimeoutsTimer.Dispose();
                // Setting the event before Join lets the watcher's wait return, so it drains once
                // and exits instead of blocking the join.
                _stopTasksWatching.Set();
                if (_tasksCompletionWatch != null) _tasksCompletionWatch.Join();
                throw;
            }

            Log.Trace("The state service is started.");
        }

        #region IStateService Methods

        /// <summary>
        /// Rejects a null pid or state and rejects calls once Dispose has begun. Returns the new
        /// state's id as soon as storage accepts the save, even if the in-memory update later fails
        /// and is only logged.
        /// </summary>
        public Guid Save(string pid, Blob state, bool isKeyState)
        {
            if (pid == null)
                throw new ArgumentNullException("pid");
            if (state == null)
                throw new ArgumentNullException("state");

            if (_isStopped)
                throw new InvalidOperationException("Service is stopped.");
            
            var info = new StateInfo {
                Id = Guid.NewGuid(),
                Pid = pid,
                Data = state,
                ArrivedOn = DateTime.Now,
                Flags = isKeyState ? StateFlags.Key : StateFlags.None
            };

            // The per-PID resource name is the prefix followed by the pid. The callback gets a
            // transaction and applies the state only if that transaction committed. Errors are
            // logged, not thrown, because the callback runs outside the caller's stack.
            DemandLock.Acquire(
                PidResourcePrefix + pid,
                txn => {
                    if (txn.TransactionInformation.Status != TransactionStatus.Committed) {
                        return;
                    }

                    try {
                        UpdateCurrentState(info);
                    } catch (Exception ex) {
                        Log.Error("Failed to update the current state.", ex);
                    }
                },
                null,
                ex => Log.Error(string.Format("Failed to acquire resource {0}.", pid), ex));

            // The save runs in the caller's ambient transaction, if there is one, after the lock
            // on the PID has been requested.
            _storage.Save(info);

            // Update the current state immediately in case if the state is not being saved inside a transaction.
            // Otherwise, update the current state from the commit event handler.
            if (Transaction.Current == null)
            {
                UpdateCurrentState(info);
            }

            return info.Id;
        }

        /// <summary>
        /// Runs in its own 30-second ReadCommitted scope and takes the same per-PID resource that
        /// Save takes. Returns null for an unknown pid. Otherwise it returns a new ProcessState
        /// carrying the current id and the same Data reference.
        /// </summary>
        public ProcessState GetLatestState(string pid)
        {
            if (pid == null)
                throw new ArgumentNullException("pid");

            if (_isStopped)
                throw new InvalidOperationException("Service is stopped.");

            ProcessState result = null;
            TransactionHelper.Scope(IsolationLevel.ReadCommitted, TimeSpan.FromSeconds(30), delegate {
                DemandLock.Acquire(
                    PidResourcePrefix + pid,
                    null,
                    null,
                    ex => Log.Error(string.Format("Failed to acquire resource {0}.", pid), ex));

                lock (_currentStates)
                {
                    StateInfo state;
                    if (_currentStates.TryGetValue(pid, out state))
                    {
                        result = new ProcessState {Id = state.Id, Data = state.Data};
                    }
                }
            });
            return result;
        }

        /// <summary>
        /// Does nothing for an unknown pid or a state that is already key. Otherwise it sets the
        /// Key flag, persists the flags and queues a propagation. The state keeps its timeout heap
        /// entry; when that entry expires, StateTimeoutManager drops it without acting because the
        /// state is now key.
        /// </summary>
        public void MarkLatestStateAsKeyState(string pid)
        {
            if (pid == null)
                throw new ArgumentNullException("pid");

            if (_isStopped)
                throw new InvalidOperationException("Service is stopped.");

            TransactionHelper.Scope(IsolationLevel.ReadCommitted, TimeSpan.FromSeconds(30), delegate {
                DemandLock.Acquire(
                    PidResourcePrefix + pid,
                    null,
                    null,
                    ex => Log.Error(string.Format("Failed to acquire resource {0}.", pid), ex));

                lock (_currentStates)
                {
                    StateInfo currentState;
                    if (_currentStates.TryGetValue(pid, out currentState))
                    {
                        if (currentState.Flags.HasFlag(StateFlags.Key))
                        {
                            Log.Trace(() => string.Format("The latest state {0} of the process {1} is already a key state.", currentState.Id, pid));
                            // Leaves only the transaction delegate; the scope still completes
                            // normally.
                            return;
                        }

                        Log.Trace(() => string.Format("The latest state {0} of the process {1} is marked as a key state.", currentState.Id, pid));

                        currentState.Flags |= StateFlags.Key;
                        _storage.UpdateFlags(currentState.Id, currentState.Flags);

                        // The captured state is propagated on a task after the lock is released.
                        _tasks.Enqueue(Task.Factory.StartNew(() => PropagateStateToDirectory(currentState)));
                    }
                }
            });
        }

        /// <summary>
        /// Unlike key marking, this always persists the flags and propagates again, even for a
        /// state already marked. Once propagation commits, the state is deleted from storage and
        /// removed from memory.
        /// </summary>
        public void MarkLatestStateAsFinalState(string pid)
        {
            if (pid == null)
                throw new ArgumentNullException("pid");

            if (_isStopped)
                throw new InvalidOperationException("Service is stopped.");

            TransactionHelper.Scope(IsolationLevel.ReadCommitted, TimeSpan.FromSeconds(30), delegate {
                DemandLock.Acquire(
                    PidResourcePrefix + pid,
                    null,
                    null,
                    ex => Log.Error(string.Format("Failed to acquire resource {0}.", pid), ex));

                lock (_currentStates)
                {
                    StateInfo currentState;
                    if (_currentStates.TryGetValue(pid, out currentState))
                    {
                        Log.Trace(() => string.Format("The latest state {0} of the process {1} is marked as a final state.", currentState.Id, pid));

                        currentState.Flags |= StateFlags.Key | StateFlags.Final;
                        _storage.UpdateFlags(currentState.Id, currentState.Flags);

                        _tasks.Enqueue(Task.Factory.StartNew(() => PropagateStateToDirectory(currentState)));
                    }
                }
            });
        }

        #endregion IStateService

        #region IDisposable Methods

        /// <summary>
        /// _isStopped is set first, so public calls are refused and failed propagations are not
        /// rescheduled. Stopping the timers means pending delayed actions are never started.
        /// Storage is disposed only after the watcher has drained the tasks queued before its final
        /// pass.
        /// </summary>
        public void Dispose()
        {
            Log.Trace("Stopping state service.");

            try
            {
                _isStopped = true;

                // Stop timers first.
                _delayedActionsTimer.Dispose();
                _stateTimeoutsTimer.Dispose();

                // Then stop all other stuff.
                _stopTasksWatching.Set();
                _tasksCompletionWatch.Join();

                var disposableStorage = _storage as IDisposable;
                if (disposableStorage != null)
                {
                    disposableStorage.Dispose();
                }
            }
            catch (Exception ex)
            {
                Log.Error("Shutdown failed.", ex);
                throw;
            }

            Log.Trace("State service is stopped.");
        }

        #endregion IDisposable

        #region Other Methods

        /// <summary>
        /// Called when service starts.
        /// </summary>
        private void Restore()
        {
            Log.Trace("Restoring current states.");
            // Each stored state goes through UpdateCurrentState as if newly saved. If storage
            // returns several states for one PID, each later one replaces the earlier and the
            // earlier is deleted from storage. Key states are propagated again.
            foreach (var state in _storage.GetAllStates())
            {
                UpdateCurrentState(state);
            }
        }

        /// <summary>
        /// Orders by ArrivedOn, so the heap minimum is the state that arrived first.
        /// </summary>
        private class StateInfoTimeoutComparer : IComparer<StateInfo>
        {
            public int Compare(StateInfo x, StateInfo y)
            {
                return DateTime.Compare(x.ArrivedOn, y.ArrivedOn);
            }
        }

        /// <summary>
        /// Wakes every second or when stopped and waits on each queued task in turn, logging any
        /// exception. isRunning is computed before the drain, so one more drain happens after the
        /// stop signal.
        /// </summary>
        private void TasksCompletionWatch()
        {
            Log.Trace("Entering task completion watching thread.");

            bool isRunning;
            do
            {
                isRunning = !_stopTasksWatching.Wait(TimeSpan.FromSeconds(1));

                Task task;
                while (_tasks.TryDequeue(out task))
                {
                    try
                    {
                        task.Wait();
                    }
                    catch (Exception ex)
                    {
                        Log.Error("Task failed.", ex);
                    }
                }
            }
            while (isRunning);

            Log.Trace("Leaving task completion watching thread.");
        }

        /// <summary>
        /// Example: with a 30-second StateTimeout, a state that arrived at 10:00:00 is handled on
        /// the first tick after 10:00:30, when the threshold passes its arrival time. The IsEmpty
        /// check before the lock is only a shortcut; the loop re-checks under the lock.
        /// </summary>
        private void StateTimeoutManager(object arg)
        {
            Log.Trace("Checking state timeouts.");

            if (_stateTimeouts.IsEmpty)
            {
                return;
            }

            lock (_currentStates)
            {
                var threshold = DateTime.Now - _settings.StateTimeout;

                // Stop when all timed-out states are processed.
                while (!_stateTimeouts.IsEmpty && _stateTimeouts.FindMin().ArrivedOn < threshold)
                {
                    var state = _stateTimeouts.DeleteMin();
                    // DeleteMin already removed the entry, so the handle is cleared to keep
                    // UnregisterState from deleting it a second time.
                    state.Handle = null;

                    // Timeout on key state has no effect.
                    // Because the key state is already known to one of the directory supervisors.
                    if (state.Flags.HasFlag(StateFlags.Key))
                    {
                        continue;
                    }

                    // Marking the state final makes the propagation delete it from storage and
                    // remove it from memory after commit.
                    state.Flags |= StateFlags.Key | StateFlags.Final;

                    Log.Trace(() => string.Format("State {0} of the process {1} is timed out and will be propagated to the directory.", state.Id, state.Pid));
                    _tasks.Enqueue(Task.Factory.StartNew(() => PropagateStateToDirectory(state)));
                }
            }
        }

        /// <summary>
        /// The caller must hold the _currentStates lock. Dictionary.Add throws on a PID that is
        /// already present, so any previous entry must be unregistered first.
        /// </summary>
        private void RegisterState(StateInfo state, bool setTimeout)
        {
            Log.Trace(() => string.Format("Registering state {0}{1}.", state.Id, state.Flags.HasFlag(StateFlags.Key) ? " as key state" : string.Empty));
            _currentStates.Add(state.Pid, state);
            if (setTimeout)
            {
                IPriorityQueueHandle<StateInfo> handle = null;
                // The heap returns a handle by ref; it is stored on the state so UnregisterState
                // can remove this exact entry later.
                _stateTimeouts.Add(ref handle, state);
                state.Handle = handle;
            }
        }

        /// <summary>
        /// The caller must hold the _currentStates lock. The timeout entry is removed whether or
        /// not the state was still current.
        /// </summary>
        private void UnregisterState(StateInfo state)
        {
            Log.Trace(() => string.Format("Unregistering state {0}.", state.Id));
            // A newer state of the same process may have replaced this one; it stays current.
            StateInfo currentState;
            if (_currentStates.TryGetValue(state.Pid, out currentState) && currentState == state)
                _currentStates.Remove(state.Pid);
            if (state.Handle != null)
            {
                _stateTimeouts.Delete(state.Handle);
                state.Handle = null;
            }
        }

        /// <summary>
        /// Replaces the current state of the PID under the lock. The previous state leaves the map
        /// and the timeout heap, and its storage deletion is queued as a task. The new state is
        /// registered with a timeout unless it is key; a key state is propagated at once.
        /// </summary>
        private void UpdateCurrentState(StateInfo state)
        {
            Log.Trace(() => string.Format("Updating state of the process {0} {1}.", state.Pid, state.Id));

            lock (_currentStates)
            {
                StateInfo prevState;
                if (_currentStates.TryGetValue(state.Pid, out prevState))
                {
                    Log.Trace(() => string.Format("Previous state {0} of the process {1} found and will be deleted.", prevState.Id, state.Pid));

                    // This must come before RegisterState, because Add throws on a PID that
                    // already has an entry.
                    UnregisterState(prevState);

                    // The deletion runs off the lock on a task, and a failure there is only
                    // logged.
                    _tasks.Enqueue(Task.Factory.StartNew(() => {
                        try
                        {
                            Log.Trace(() => string.Format("Deleting state {0}.", prevState.Id));
                            _storage.Delete(prevState.Id);
                        }
                        catch (Exception ex)
                        {
                            Log.Error("Failed to delete a state.", ex);
                        }
                    }));
                }

                // Key states skip the timeout heap, since they are propagated immediately below.
                RegisterState(state, !state.Flags.HasFlag(StateFlags.Key));

                if (state.Flags.HasFlag(StateFlags.Key))
                {
                    _tasks.Enqueue(Task.Factory.StartNew(() => PropagateStateToDirectory(state)));
                }
            }
        }

        /// <summary>
        /// Runs the directory script inside its own ReadCommitted transaction with the configured
        /// timeout. A NameCollision or EntryNotFound fault is treated as done and falls through to
        /// final-state cleanup; other directory faults are rethrown. A WcfClientException wrapping
        /// a fault is only logged. A communication failure is retried after
        /// DirectoryPropagationRepeatOnFailureInterval unless stopping, for example at 10:05:00
        /// when the interval is five minutes and it failed at 10:00:00.
        /// </summary>
        private void PropagateStateToDirectory(StateInfo state)
        {
            Log.Trace(() => string.Format("Propagating state {0} to the directory.", state.Id));

            try
            {
                TransactionHelper.Scope(IsolationLevel.ReadCommitted, _settings.DirectoryPropagationTransactionTimeout,
                     delegate {
                        try
                        {
                            _flowerClient
                                .CreateScript()
                                .SetText("@SaveState")
                                .AddParameter("pid", state.Pid)
                                .AddParameter("state", new Services.Data.State {Name = state.Id.ToString(), Data = state.Data})
                                .Execute();
                        }
                        catch (FaultException<DirectoryFault> ex)
                        {
                            switch (ex.Detail.Code)
                            {
                            case DirectoryFaultCode.NameCollision:
                                break;
                            case DirectoryFaultCode.EntryNotFound:
                                break;
                            default:
                                throw;
                            }
                        }

                        if (state.Flags.HasFlag(StateFlags.Final))
                        {
                            Log.Trace(() => string.Format("Deleting state {0} after propagation to the directory.", state.Id));

                            _storage.Delete(state.Id);

                            // Removal from memory waits for the commit, so a rolled-back
                            // propagation leaves the state registered. UnregisterState compares
                            // references, so a newer state saved for the PID in the meantime stays
                            // current.
                            Transaction.Current.TransactionCompleted += (sender, args) =>
                            {
                                if (args.Transaction.TransactionInformation.Status == TransactionStatus.Committed)
                                {
                                    try
                                    {
                                        lock (_currentStates)
                                        {
                                            UnregisterState(state);
                                        }
                                    }
                                    catch (Exception ex)
                                    {
                                        Log.Error("Failed to unregister state on transaction commit.", ex);
                                    }
                                }
                            };
                        }
                     });
            }
            catch (WcfClientException ex)
            {
                if (ex.InnerException is FaultException)
                {
                    Log.Error(string.Format("Failed to propagate the state {0} to the directory.", state.Id), ex);
                }
                else if (!_isStopped)
                {
                    Log.Warning(string.Format("Failed to propagate the state {0} to the directory due to communication error '{1}'. Will be retried at {2}.", state.Id, ex.Message, DateTime.Now + _settings.DirectoryPropagationRepeatOnFailureInterval));
                    DelayAction(DateTime.Now + _settings.DirectoryPropagationRepeatOnFailureInterval, () => PropagateStateToDirectory(state));
                }
            }
            catch (Exception ex)
            {
                Log.Error(string.Format("Failed to propagate the state {0} to the directory.", state.Id), ex);
            }
        }

        #endregion Other Methods

        #region Delayed Actions

        /// <summary>
        /// A callback paired with the time before which it must not run.
        /// </summary>
        private class DelayedAction
        {
            public DateTime When;
            public Action Action;
        }

        private class DelayedActionComparer : IComparer<DelayedAction>
        {
            public int Compare(DelayedAction x, DelayedAction y)
            {
                return DateTime.Compare(x.When, y.When);
            }
        }

        /// <summary>
        /// Only queues the action; CheckDelayedActions starts it on a later tick.
        /// </summary>
        private void DelayAction(DateTime due, Action action)
        {
            lock (_delayedActions)
            {
                _delayedActions.Add(new DelayedAction {
                    When = due,
                    Action = action
                });
            }
        }

        /// <summary>
        /// On each tick, every action whose When is strictly before now is started as a task, in
        /// due-time order. Example: an action due at 10:00:03 runs on the first tick after that
        /// moment. The Count check before the lock is only a shortcut; the loop re-checks under the
        /// lock.
        /// </summary>
        private void CheckDelayedActions(object arg)
        {
            Log.Trace("Checking delayed actions.");

            if (_delayedActions.Count > 0)
            {
                lock (_delayedActions)
                {
                    var now = DateTime.Now;
                    while (_delayedActions.Count > 0)
                    {
                        DelayedAction action = _delayedActions.Peek();
                        if (now <= action.When)
                        {
                            break;
                        }

                        // The started task is queued for the watcher before the action is popped
                        // from the heap.
                        _tasks.Enqueue(Task.Factory.StartNew(action.Action));
                        _delayedActions.Pop();
                    }
                }
            }
        }

        #endregion Delayed Actions
    }
}
