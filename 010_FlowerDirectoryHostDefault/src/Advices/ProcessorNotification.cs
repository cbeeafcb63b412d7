/*
 * Intercepts directory calls and, once Save, Move or Remove has completed, tells the affected
 * processor to check its pending processes. Invoke runs the real call first, then schedules the
 * matching handler on a pool task, either at once or only after an ambient transaction commits.
 * Handlers resolve a folder id or path to a ProcessorInfo in a shared list. That list is built
 * lazily from the children of the Processors folder, and each processor's stored configuration
 * yields its notification object. The list grows when a processor is saved or first named in a
 * path, shrinks on removal or a failed notification, and is guarded by one reader-writer lock.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Transactions;
using AopAlliance.Intercept;
using Flower.Directory.Data;
using Flower.Directory.Service;
using Flower.Directory.Util;
using Flower.Logging;
using Flower.Security;
using Spring.Context.Support;
using Spring.Core.IO;

namespace Flower.Directory.Host.Default.Advices
{
    internal class ProcessorNotification: IMethodInterceptor
    {
        /// <summary>
        /// Name of the object fetched from the application context built from each processor's
        /// configuration bytes.
        /// </summary>
        internal const String ProcessorObjectName = "processor";
        private static readonly Log Log = LogManager.CreateLog(typeof (ProcessorNotification).Name);
        /// <summary>
        /// Keyed by the intercepted method's name; calls to any other method pass through without a
        /// notification.
        /// </summary>
        private readonly Dictionary<String, Action<IMethodInvocation>> _methodCallHandlers;
        private readonly IDirectory _directory;
        private readonly Lazy<List<ProcessorInfo>> _processors;
        private readonly Lazy<String> _processorsFolderId;
        /// <summary>
        /// Guards the contents of the cached list; the Lazy only covers its creation, while
        /// handlers running on pool threads read and change it afterwards.
        /// </summary>
        private readonly ReaderWriterLockSlim _processorsLock = new ReaderWriterLockSlim();

        public ProcessorNotification(IDirectory directory)
        {
            _directory = directory;
            _methodCallHandlers = new Dictionary<String, Action<IMethodInvocation>>
            {
                { "Save", OnSave },
                { "Move", OnMove },
                { "Remove", OnRemove }
            };
            // Lazy defers directory access until the first notification instead of doing it at
            // construction. A load that throws is not kept, so the next notification loads again.
            _processors = new Lazy<List<ProcessorInfo>>(LoadProcessors, LazyThreadSafetyMode.PublicationOnly);
            _processorsFolderId = new Lazy<String>(GetProcessorsFolderId, LazyThreadSafetyMode.PublicationOnly);
        }
        
        public Object Invoke(IMethodInvocation invocation)
        {
            // The real call runs first, so if it throws, the exception reaches the caller and no
            // handler is scheduled.
            var result = invocation.Proceed();

            try
            {
                Action<IMethodInvocation> handler;
                // The try covers only the lookup and the scheduling; the handler itself runs later
                // on its own task, outside this catch.
                if (_methodCallHandlers.TryGetValue(invocation.Method.Name, out handler))
                {
                    // With an ambient transaction the notification waits for completion and fires
                    // only on Committed, so an aborted save, move or remove notifies nobody.
                    var transaction = Transaction.Current;
                    if (transaction == null)
                        Task.Factory.StartNew(() => handler(invocation));
                    else
                        transaction.TransactionCompleted += (sender, args) =>
                        {
                            if (args.Transaction.TransactionInformation.Status == TransactionStatus.Committed)
                                Task.Factory.StartNew(() => handler(invocation));
                        };
                }
            }
            catch (Exception ex)
            {
                // A failure to schedule is only logged, so the intercepted call's result is still
                // returned.
                Log.Warning("Error occured in intent to start processor notification.", ex);
            }

            return result;
        }

        private String GetProcessorsFolderId()
        {
            // The lookup runs inside an AuthorizationOverride scope, which is disposed when the
            // using block ends.
            using (new AuthorizationOverride("Administrator"))
            {
                var processorsFolder = _directory.Get("/Processors");
                if (processorsFolder != null)
                    return processorsFolder.Id;
                // Returning null lets OnSave's id comparison fall through, so saves by folder id
                // then never register a new processor.
                Log.Warning("No Processors folder found.");
                return null;
            }
        }

        /// <summary>
        /// The range 0 to Int64.MaxValue fetches every Processor child in one call, and each entry
        /// is cast to Processor. Building each ProcessorInfo also reads its Pending folder and
        /// parses its configuration, so the first notification pays for all processors at once.
        /// </summary>
        private List<ProcessorInfo> LoadProcessors()
        {
            List<ProcessorInfo> processors;
            using (new AuthorizationOverride("Administrator"))
                processors = _directory.GetChildren("/Processors", DirectoryEntryTypes.Processor, SortProperty.Type, SortOrder.Ascending, 0L, Int64.MaxValue).Select(
                    processorEntry => ProcessorEntryToProcessorInfo((Processor) processorEntry)).ToList();
            return processors;
        }

        private ProcessorInfo ProcessorEntryToProcessorInfo(Processor processorEntry)
        {
            return new ProcessorInfo
            {
                Id = processorEntry.Id,
                Name = processorEntry.Name,
                PendingFolderId = GetPendingFolderId(processorEntry.Name),
                NotificationInterface = CreateProcessorNotificationInterface(processorEntry),
            };
        }

        /// <summary>
        /// Returns null when there is no configuration or it cannot be turned into an IProcessor;
        /// Notify skips entries with a null interface, but they stay in the list.
        /// </summary>
        private IProcessor CreateProcessorNotificationInterface(Processor processor)
        {
            if (processor.Configuration == null)
                return null;

            try
            {
                var referencedXmlConfig = new XmlApplicationContextArgs();
                // The stored configuration bytes are read as a single XML resource from memory.
                referencedXmlConfig.ConfigurationResources = new IResource[] { new InputStreamResource(new MemoryStream(processor.Configuration.Data), "Configuration") };
                var processorContext = new XmlApplicationContext(referencedXmlConfig);
                return (IProcessor)processorContext.GetObject(ProcessorObjectName);
            }
            catch (Exception ex)
            {
                Log.Warning(String.Format("Failed to obtain an instance of the notification interface of the processor {0}.", processor.Name), ex);
                return null;
            }
        }

        /// <summary>
        /// A null result means id-based notifications can never match this processor; only
        /// path-based ones reach it.
        /// </summary>
        private String GetPendingFolderId(String processorName)
        {
            using (new AuthorizationOverride("Administrator"))
            {
                var processorsFolder = _directory.Get("/Processors/" + processorName + "/Pending");
                if (processorsFolder != null)
                    return processorsFolder.Id;
                Log.Warning(String.Format("No Pending folder found for processor {0}.", processorName));
                return null;
            }
        }

        /// <summary>
        /// Enumeration happens under the read lock because other threads add and remove entries
        /// under the write lock.
        /// </summary>
        private ProcessorInfo GetProcessor(IEnumerable<ProcessorInfo> processors, Func<ProcessorInfo, Boolean> criteria)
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
        /// The name is checked again under the write lock because another thread may have added it
        /// after the caller's read-locked miss. If no Processor entry exists at that path, null is
        /// returned and nothing is added.
        /// </summary>
        private ProcessorInfo LoadProcessorByName(List<ProcessorInfo> processors, String name)
        {
            _processorsLock.EnterWriteLock();
            try
            {
                var proc = processors.FirstOrDefault(p => p.Name == name);
                if (proc != null)
                    return proc;
                using (new AuthorizationOverride("Administrator"))
                {
                    var procEntry = _directory.Get("/Processors/" + name) as Processor;
                    if (procEntry != null)
                    {
                        proc = ProcessorEntryToProcessorInfo(procEntry);
                        processors.Add(proc);
                    }
                }
                return proc;
            }
            finally
            {
                _processorsLock.ExitWriteLock();
            }
        }

        /// <summary>
        /// The search runs under the write lock, so the index stays valid up to the removal, both
        /// under OnRemove's upgradeable read lock and from Notify, which holds no lock.
        /// </summary>
        private void RemoveProcessor(List<ProcessorInfo> processors, Func<ProcessorInfo, Boolean> criteria)
        {
            _processorsLock.EnterWriteLock();
            try
            {
                var procIndex = -1;
                for (var i = 0; i < processors.Count; i++)
                    if (criteria(processors[i]))
                    {
                        procIndex = i;
                        break;
                    }
                if (procIndex >= 0)
                {
                    // The interface is taken before RemoveAt so it can still be disposed after
                    // leaving the list.
                    var processor = processors[procIndex].NotificationInterface;
                    processors.RemoveAt(procIndex);
                    if (processor != null)
                    {
                        var processorDispose = processor as IDisposable;
                        if (processorDispose != null)
                            processorDispose.Dispose();
                    }
                }
            }
            finally
            {
                _processorsLock.ExitWriteLock();
            }
        }
        
        /// <summary>
        /// The folder is either an id, matched only against cached Pending folder ids, or a path. A
        /// path must split into three parts with Processors first: for parts Processors, A,
        /// Pending, processor A is looked up, loaded if missing, and notified.
        /// </summary>
        private void Notify(String folder)
        {
            var processors = _processors.Value;
            ProcessorInfo proc = null;
            if (folder.IsId())
                proc = GetProcessor(processors, p => p.PendingFolderId == folder);
            else
            {
                var pathParts = DirectoryUtil.SplitPath(folder);
                if (pathParts.Length == 3 && pathParts[0] == "Processors")
                {
                    // A three-part path under Processors loads an unknown processor into the list
                    // even when the third part is not Pending, though only Pending selects it for
                    // notification.
                    var processorByPath = GetProcessor(processors, p=>p.Name == pathParts[1]) ?? LoadProcessorByName(processors, pathParts[1]);
                    if (pathParts[2] == "Pending")
                        proc = processorByPath;
                }
            }
            if (proc != null && proc.NotificationInterface != null)
                try
                {
                    proc.NotificationInterface.CheckPendingProcesses(); 
                }
                catch (Exception ex)
                {
                    Log.Warning(String.Format("Failed to notify processor {0}.", proc.Name), ex);
                    // A processor whose notification throws is dropped and disposed; it is only
                    // rebuilt when it is saved again into the Processors folder or next named in a
                    // path.
                    RemoveProcessor(processors, p => p.Id == proc.Id);
                }
        }

        private void OnSave(IMethodInvocation invocation)
        {
            // Argument 0 is the destination folder id or path, and argument 1 is the saved entry.
            var destinationFolder = (String)invocation.Arguments[0];
            Notify(destinationFolder);
            
            // If we are saving a processor, update the list of live processors
            Processor newProcessor = null;
            if (destinationFolder.IsId())
            {
                // Only saves directly into the Processors folder, given by its id or by the exact
                // path, can add a processor.
                if (destinationFolder == _processorsFolderId.Value)
                    newProcessor = invocation.Arguments[1] as Processor;
            }
            else if (destinationFolder == "/Processors")
                newProcessor = invocation.Arguments[1] as Processor;

            if (newProcessor != null)
            {
                var processors = _processors.Value;
                _processorsLock.EnterWriteLock();
                try
                {
                    // Names are unique in the list; a processor saved again under an existing name
                    // keeps its old cached info. Its info is built while the write lock is held,
                    // so directory reads happen under it.
                    if (processors.All(p => p.Name != newProcessor.Name))
                        processors.Add(ProcessorEntryToProcessorInfo(newProcessor));
                }
                finally
                {
                    _processorsLock.ExitWriteLock();
                }
            }
        }

        private void OnMove(IMethodInvocation invocation)
        {
            // For Move, the destination folder is argument 1.
            var destinationFolder = (String)invocation.Arguments[1];
            Notify(destinationFolder);
        }

        private void OnRemove(IMethodInvocation invocation)
        {
            var processors = _processors.Value;
            var what = (String)invocation.Arguments[0];
            // The upgradeable lock lets RemoveProcessor upgrade to the write lock. Only one thread
            // at a time can hold this mode.
            _processorsLock.EnterUpgradeableReadLock();
            try
            {
                if (what.IsId())
                    RemoveProcessor(processors, p => p.Id == what);
                else
                {
                    var pathParts = DirectoryUtil.SplitPath(what);
                    // Only a two-part path such as Processors then A names a processor itself;
                    // deeper paths remove nothing from the list.
                    if (pathParts.Length == 2 && pathParts[0] == "Processors")
                        RemoveProcessor(processors, p => p.Name == pathParts[1]);
                }
            }
            finally
            {
                _processorsLock.ExitUpgradeableReadLock();
            }
        }
        
        /// <summary>
        /// Cached per-processor data. PendingFolderId and NotificationInterface may be null when
        /// the Pending folder or a usable configuration is missing.
        /// </summary>
        private class ProcessorInfo
        {
            public String Id;
            public String Name;
            public IProcessor NotificationInterface;
            public String PendingFolderId;
        }
    }
}
