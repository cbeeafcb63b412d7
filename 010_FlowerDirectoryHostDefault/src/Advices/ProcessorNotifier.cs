/*
 * Turns directory Save, Move and Remove calls into asynchronous notifications for processors.
 * Invoke lets the call proceed, captures the target as the directory, and sends a command for the
 * method to a lazily built pool of actors, either at once or only after an ambient transaction
 * commits. On an actor thread each command reaches OnSave, OnMove or OnRemove. These ask the
 * processor that owns a touched Pending folder to check its pending processes, and keep a cached
 * list of processors in step with saves and removals. The list is loaded lazily from /Processors
 * and shared by all actor threads under a reader-writer lock, while each processor's own lock
 * serializes notifications to it.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using System.Threading;
using AopAlliance.Intercept;
using Flower.Actors;
using Flower.Directory.Util;
using Flower.Logging;
using Flower.Services;
using Flower.Services.Clients;
using Flower.Services.Data;
using Flower.Security;
using IDirectory = Flower.Services.IDirectory;

namespace Flower.Directory.Host.Default.Advices
{
    class ProcessorNotifier : IMethodInterceptor
    {
        private static readonly Log Log = LogManager.CreateLog(typeof(ProcessorNotifier).Name);
        
        /// <summary>
        /// Passed to each single actor as its queue size limit.
        /// </summary>
        private const int MaxQueueSize = 30;

        internal const string ProcessorObjectName = "processor";

        /// <summary>
        /// Cached view of one processor entry; NotificationInterface and PendingFolderId are null
        /// when they could not be obtained, and Notify then finds no match or skips the
        /// notification.
        /// </summary>
        private class ProcessorInfo
        {
            public string Id;
            public string Name;
            public IProcessor NotificationInterface;
            /// <summary>
            /// Creation time of the newest command that led to a notification; starting at MinValue
            /// lets the first command always notify.
            /// </summary>
            public DateTime LastNotifiedAt = DateTime.MinValue;
            public string PendingFolderId;
        }

        /// <summary>
        /// Maps intercepted method names to command builders; other methods pass through without
        /// notification.
        /// </summary>
        private readonly Dictionary<string, Func<IMethodInvocation, Command>> _commandFactories;
        private readonly Lazy<IActor<Command>> _actor;
        private readonly Lazy<List<ProcessorInfo>> _processors;
        private readonly Lazy<string> _processorsFolderId;
        /// <summary>
        /// Guards the contents of the _processors list: readers go through GetProcessor, additions
        /// and removals take the write lock, and OnRemove upgrades to it from an upgradeable read.
        /// </summary>
        private readonly ReaderWriterLockSlim _processorsLock = new ReaderWriterLockSlim();

        private int _notificationThreadsCount = 4;

        public int NotificationThreadsCount { set { _notificationThreadsCount = value; } }

        private volatile IDirectory _directory;

        public ProcessorNotifier()
        {
            _commandFactories = new Dictionary<string, Func<IMethodInvocation, Command>>
            {
                {
                    "Save", inv => new OnSaveCommand { Invocation = inv }
                },
                {
                    "Move", inv => new OnMoveCommand { Invocation = inv }
                },
                {
                    "Remove", inv => new OnRemoveCommand { Invocation = inv }
                }
            };

            // The actors are made on first use, so a NotificationThreadsCount set after construction
            // decides how many run.
            _actor = new Lazy<IActor<Command>>(() =>
            {
                // One Actor per notification thread, each using this instance as the processing
                // target and owning a priority queue ordered by CommandComparer.
                var actor = new MultiActor<ProcessorNotifier, Command>(
                    _notificationThreadsCount,
                    _ => new Actor<ProcessorNotifier, Command>(
                        this,
                        new PriorityQueue<Command>(CommandComparer.Instance),
                        MaxQueueSize));

                // Log errors here
                actor.Error += (sender, args) => Log.Error("Unexpected error.", args.Exception);
                return actor;
            });

            // Loaded on first use, after _directory is captured from a call target. A load that
            // throws is not kept, so the next command loads again.
            _processors = new Lazy<List<ProcessorInfo>>(LoadProcessors, LazyThreadSafetyMode.PublicationOnly);
            // Uses the same mode as _processors, but a missing folder returns null instead of
            // throwing, and that null is kept, so id-based saves then never count as saves into
            // /Processors.
            _processorsFolderId = new Lazy<string>(GetProcessorsFolderId, LazyThreadSafetyMode.PublicationOnly);
        }

        private class CommandComparer : IComparer<Command>
        {
            public static readonly CommandComparer Instance = new CommandComparer();

            #region Implementation of IComparer<in Command>

            /// <summary>
            /// Negates the time comparison, so a later CreatedAt compares as smaller: x at T=5
            /// against y at T=3 gives -1.
            /// </summary>
            public int Compare(Command x, Command y)
            {
                return -DateTime.Compare(x.CreatedAt, y.CreatedAt);
            }

            #endregion
        }

        private abstract class Command : IMessage<ProcessorNotifier>
        {
            public IMethodInvocation Invocation;

            /// <summary>
            /// Stamped when the command object is built; for transactional calls that happens at
            /// commit time, because the factory runs inside the completion handler. Notify uses it
            /// to drop stale notifications.
            /// </summary>
            public readonly DateTime CreatedAt = DateTime.Now;

            #region Implementation of IMessage<in ProcessorNotifier>

            public abstract void Process(ProcessorNotifier processor);

            #endregion
        }

        private class OnSaveCommand : Command
        {
            public override void Process(ProcessorNotifier processor)
            {
                processor.OnSave(this);
            }
        }

        private class OnMoveCommand : Command
        {
            public override void Process(ProcessorNotifier processor)
            {
                processor.OnMove(this);
            }
        }

        private class OnRemoveCommand : Command
        {
            public override void Process(ProcessorNotifier processor)
            {
                processor.OnRemove(this);
            }
        }

        /// <summary>
        /// Proceed runs first, so its exception propagates with no command sent, and its result is
        /// returned unchanged; everything after it only logs on failure.
        /// </summary>
        public object Invoke(IMethodInvocation invocation)
        {
            object resultValue = invocation.Proceed();

            EnsureDirectory(invocation);

            try
            {
                Func<IMethodInvocation, Command> commandFactory;
                if (_commandFactories.TryGetValue(invocation.Method.Name, out commandFactory))
                {
                    var transaction = System.Transactions.Transaction.Current;
                    if (transaction == null)
                    {
                        // The first access to _actor.Value builds the actor pool, which fixes the
                        // thread count from that point on.
                        _actor.Value.Send(commandFactory(invocation));
                    }
                    else
                    {
                        // Deferred until completion; a command is sent only for Committed, so a
                        // rolled-back save notifies no processor.
                        transaction.TransactionCompleted += delegate(object sender, System.Transactions.TransactionEventArgs args)
                        {
                            if (args.Transaction.TransactionInformation.Status == System.Transactions.TransactionStatus.Committed)
                            {
                                try
                                {
                                    _actor.Value.Send(commandFactory(invocation));
                                }
                                catch (Exception ex)
                                {
                                    Log.Error("Failed to notify a processor.", ex);
                                }
                            }
                        };
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Warning("Error occured in intent to start processor notification.", ex);
            }

            return resultValue;
        }

        /// <summary>
        /// Double-checked under lock(this); if the target is not an IDirectory the field stays
        /// null, so the check and the error log repeat on every call.
        /// </summary>
        private void EnsureDirectory(IMethodInvocation invocation)
        {
            if (_directory == null)
            {
                lock (this)
                {
                    // ReSharper disable InconsistentlySynchronizedField
                    if (_directory == null)
                    {
                        var idir = invocation.Target as IDirectory;
                        if (idir != null)
                        {
                            _directory = idir;
                        }
                        else
                        {
                            Log.Error(string.Format(
                                "The object wrapped by ProcessorNotifier is not IDirectory ({0})",
                                invocation.Target));
                        }
                    }
                    // ReSharper restore InconsistentlySynchronizedField
                }
            }
        }

        /// <summary>
        /// Runs under an Administrator override within the using block; returns null and warns when
        /// /Processors is absent.
        /// </summary>
        private string GetProcessorsFolderId()
        {
            using (new AuthorizationOverride("Administrator"))
            {
                DirectoryEntry processorsFolder = _directory.Get("/Processors");
                if (processorsFolder == null)
                {
                    Log.Warning("No Processors folder found.");
                    return null;
                }

                return processorsFolder.Id;
            }
        }

        private List<ProcessorInfo> LoadProcessors()
        {
            using (new AuthorizationOverride("Administrator"))
            {
                // Reads every Processor child of /Processors over the range 0 to long.MaxValue and
                // builds one ProcessorInfo per entry, which also fetches its Pending folder id and
                // service.
                return _directory
                    .GetChildren("/Processors", DirectoryEntryTypes.Processor, SortProperty.Default, SortOrder.Asc, 0, long.MaxValue)
                    .Select(processorEntry => ProcessorEntryToProcessorInfo((Processor)processorEntry))
                    .ToList();
            }
        }

        private ProcessorInfo ProcessorEntryToProcessorInfo(Processor processorEntry)
        {
            return new ProcessorInfo
            {
                Id = processorEntry.Id,
                Name = processorEntry.Name,
                PendingFolderId = GetPendingFolderId(processorEntry.Name),
                NotificationInterface = GetProcessorService(processorEntry)
            };
        }

        /// <summary>
        /// A failure to get the service is logged and yields null, so the processor stays cached
        /// but is never notified.
        /// </summary>
        private IProcessor GetProcessorService(Processor processor)
        {
            try
            {
                return DirectoryUtil.GetService<IProcessor>(processor, ProcessorObjectName);
            }
            catch (Exception ex)
            {
                Log.Warning(
                    string.Format("Failed to obtain an instance of the notification interface of the processor {0}.", processor.Name),
                    ex);
                return null;
            }
        }

        private string GetPendingFolderId(string processorName)
        {
            using (new AuthorizationOverride("Administrator"))
            {
                // The path is /Processors/<name>/Pending; Notify matches this id when a Save names
                // that folder by id.
                DirectoryEntryInfo folder = _directory.GetInfo("/Processors/" + processorName + "/Pending");
                if (folder == null)
                {
                    Log.Warning(string.Format("No Pending folder found for processor {0}.", processorName));
                    return null;
                    
                }

                return folder.Id;
            }
        }

        /// <summary>
        /// Runs criteria under the read lock, so the scan never overlaps a write-locked addition or
        /// removal.
        /// </summary>
        private ProcessorInfo GetProcessor(IEnumerable<ProcessorInfo> processors, Func<ProcessorInfo, bool> criteria)
        {
            _processorsLock.EnterReadLock();
            try
            {
                return processors.FirstOrDefault(criteria);
            }
            finally
            { 
                _processorsLock.ExitReadLock();
            }
        }

        /// <summary>
        /// Searches again under the write lock because another actor thread may have added the same
        /// name after GetProcessor released its read lock; only an existing Processor entry is
        /// added, and otherwise null is returned.
        /// </summary>
        private ProcessorInfo LoadProcessorByName(List<ProcessorInfo> processors, string name)
        {
            _processorsLock.EnterWriteLock();
            try
            {
                var processorInfo = processors.FirstOrDefault(p => p.Name == name);

                if (processorInfo == null)
                {
                    using (new AuthorizationOverride("Administrator"))
                    {
                        var processor = _directory.Get("/Processors/" + name) as Processor;

                        if (processor != null)
                        {
                            processorInfo = ProcessorEntryToProcessorInfo(processor);
                            processors.Add(processorInfo);
                        }
                    }
                }

                return processorInfo;
            }
            finally 
            {
                _processorsLock.ExitWriteLock();
            }
        }

        /// <summary>
        /// Called only while OnRemove holds the upgradeable read lock, which keeps other writers
        /// out during the scan; the write lock is taken just for RemoveAt and the dispose.
        /// </summary>
        private void RemoveProcessor(List<ProcessorInfo> processors, Func<ProcessorInfo, bool> criteria)
        {
            var processorIndex = -1;
            for (var i = 0; i < processors.Count; i++)
            {
                // ReSharper disable once PossibleInvalidOperationException
                if (criteria(processors[i]))
                {
                    processorIndex = i;
                    break;
                }
            }

            if (processorIndex >= 0)
            {
                _processorsLock.EnterWriteLock();
                try
                {
                    var serviceIface = processors[processorIndex].NotificationInterface;

                    processors.RemoveAt(processorIndex);

                    // The service proxy is disposed only if it implements IDisposable, and only
                    // after it has left the list.
                    if (serviceIface != null)
                    {
                        // ReSharper disable once SuspiciousTypeConversion.Global
                        var disposable = serviceIface as IDisposable;
                        if (disposable != null)
                        {
                            disposable.Dispose();
                        }
                    }
                }
                finally
                {
                    _processorsLock.ExitWriteLock();
                }
            }
        }

        /// <summary>
        /// Finds the processor whose Pending folder the command touched, either by folder id or by
        /// a /Processors/&lt;name&gt;/Pending path, and asks it to check pending processes.
        /// </summary>
        private void Notify(string folder, DateTime commandCreatedAt)
        {
            var processors = _processors.Value;
            
            ProcessorInfo processor = null;

            if (DirectoryUtil.IsId(folder))
            {
                processor = GetProcessor(processors, p => p.PendingFolderId == folder);
            }
            else
            {
                string[] pathParts = DirectoryUtil.SplitPath(folder);
                if (pathParts.Length == 3 && pathParts[0] == "Processors")
                {
                    // Any three-segment path under Processors, such as /Processors/P1/Running,
                    // loads and caches P1 if it is unknown, although only a Pending path goes on
                    // to notify.
                    var processorByPath = GetProcessor(processors, p => p.Name == pathParts[1])
                                          ?? LoadProcessorByName(processors, pathParts[1]);

                    if (pathParts[2] == "Pending")
                    {
                        processor = processorByPath;
                    }
                }
            }

            if (processor != null && processor.NotificationInterface != null)
            {
                try
                {
                    // The per-processor lock serializes notifications to one processor across
                    // actor threads, so LastNotifiedAt is read and written consistently.
                    lock (processor)
                    {
                        // Skips commands that are not newer than the last notification: after a
                        // command at T=5 notifies, a command stamped T=3 or T=5 does nothing.
                        if (processor.LastNotifiedAt < commandCreatedAt)
                        {
                            processor.NotificationInterface.CheckPendingProcesses();
                            // Set only after CheckPendingProcesses returns, so a failed call
                            // leaves the time unchanged and a later command tries again.
                            processor.LastNotifiedAt = commandCreatedAt;
                        }
                    }
                }
                catch (WcfClientException ex)
                {
                    // A communication failure is logged as a warning with its message only; other
                    // client errors and general errors are logged as errors with the exception.
                    if (ex.InnerException is CommunicationException)
                    {
                        Log.Warning(string.Format("Failed to notify processor {0}: {1}.", processor.Name, ex.Message));
                    }
                    else
                    {
                        Log.Error(string.Format("Failed to notify processor {0}.", processor.Name), ex);
                    }
                }
                catch (Exception ex)
                {
                    Log.Error(string.Format("Failed to notify processor {0}.", processor.Name), ex);
                }
            }
        }

        /// <summary>
        /// A Save with a null folder argument is ignored. Otherwise the folder is notified first.
        /// Then, if the save went into /Processors by path or by id, the saved Processor is added
        /// to the cache unless one with the same name is already there.
        /// </summary>
        private void OnSave(Command command)
        {
            string folder = command.Invocation.Arguments[0] as string;

            if (folder == null)
            {
                return;
            }

            Notify(folder, command.CreatedAt);

            Processor newProcessor = null;

            if (DirectoryUtil.IsId(folder))
            {
                if (folder == _processorsFolderId.Value)
                {
                    newProcessor = command.Invocation.Arguments[1] as Processor;
                }
            }
            else if (folder == "/Processors")
            {
                newProcessor = command.Invocation.Arguments[1] as Processor;
            }

            if (newProcessor != null) 
            {
                var processors = _processors.Value;
                _processorsLock.EnterWriteLock();

                try
                {
                    // Name is the uniqueness key, so a second save of an existing processor leaves
                    // its cached info, service and Pending id as they were.
                    if (processors.All(p => p.Name != newProcessor.Name))
                    {
                        processors.Add(ProcessorEntryToProcessorInfo(newProcessor));
                    }
                }
                finally
                {
                    _processorsLock.ExitWriteLock();
                }
            }
        }

        /// <summary>
        /// Only the destination is notified, so moving an item into a Pending folder wakes that
        /// processor.
        /// </summary>
        private void OnMove(Command command)
        {
            var newPath = (string)command.Invocation.Arguments[1];

            Notify(newPath, command.CreatedAt);
        }

        /// <summary>
        /// Removing /Processors/&lt;name&gt;, or an id that matches a cached processor's Id, drops
        /// it from the cache; other removals change nothing.
        /// </summary>
        private void OnRemove(Command command)
        {
            var processors = _processors.Value;
            string what = (string)command.Invocation.Arguments[0];
            // The upgradeable read lock is held for the whole scan, so RemoveProcessor can enter
            // the write lock without releasing it.
            _processorsLock.EnterUpgradeableReadLock();

            try
            {
                if (DirectoryUtil.IsId(what))
                {
                    RemoveProcessor(processors, p => p.Id == what);
                }
                else
                {
                    var pathParts = DirectoryUtil.SplitPath(what);
                    if (pathParts.Length == 2 && pathParts[0] == "Processors")
                    {
                        RemoveProcessor(processors, p => p.Name == pathParts[1]);
                    }
                }
            }
            finally
            {
                _processorsLock.ExitUpgradeableReadLock();
            }
        }
    }
}
