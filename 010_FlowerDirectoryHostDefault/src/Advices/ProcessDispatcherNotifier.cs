/*
 * Forwards directory changes to a processes dispatcher after the wrapped directory call has run.
 * Invoke lets the call proceed, captures the call target once as both the directory and the
 * dispatcher holder, and then looks up a handler by method name for Save, Move and Remove. Inside
 * an ambient transaction the handler waits for the transaction to complete and runs only if it
 * committed; otherwise it runs at once. Handlers read the path or id argument and turn it into a
 * workflow refresh, a processor refresh or a process status change. Handler failures are logged as
 * warnings and never change the call's result.
 */
using System;
using System.Collections.Generic;
using AopAlliance.Intercept;
using Flower.Directory.Util;
using Flower.Logging;
using Flower.Services.Data;
using Flower.Security;
using IDirectory = Flower.Services.IDirectory;

namespace Flower.Directory.Host.Default.Advices
{
    class ProcessDispatcherNotifier : IMethodInterceptor
    {
        private static readonly Log Log = LogManager.CreateLog(typeof(ProcessDispatcherNotifier).Name);

        /// <summary>
        /// Keyed by intercepted method name; methods not listed pass through without any
        /// notification.
        /// </summary>
        private readonly Dictionary<string, Action<IMethodInvocation>> _methodCallHandlers;
        /// <summary>
        /// Resolved on the first id-based Save, by which time _directory has been set; it lets a
        /// folder id argument be compared with the id of the active processors folder.
        /// </summary>
        private readonly Lazy<string> _activeProcessorsFolderId;

        private volatile IDirectory _directory;
        private volatile IProcessesDispatcher _dispatcher;
        /// <summary>
        /// Set once the target has been inspected, even when it implemented neither interface, so a
        /// wrong target is reported only once and later calls skip notification because the fields
        /// stay null.
        /// </summary>
        private volatile bool _dispatcherObtained;

        public ProcessDispatcherNotifier()
        {
            _methodCallHandlers = new Dictionary<string, Action<IMethodInvocation>>
            {
                {
                    "Save", OnSave
                },
                {
                    "Move", OnMove
                },
                {
                    "Remove", OnRemove
                }
            };

            _activeProcessorsFolderId = new Lazy<string>(
                () => GetFolderId("/Processors/Active"));
        }

        private string GetFolderId(string path)
        {
            // The lookup runs under an Administrator AuthorizationOverride for the length of the
            // using block; a missing folder gives null, which matches no id in OnSave.
            using (new AuthorizationOverride("Administrator"))
            {
                DirectoryEntryInfo folder = _directory.GetInfo(path);
                if (folder == null)
                {
                    Log.Warning(string.Format("Folder {0} not found.", path));
                    return null;
                }

                return folder.Id;
            }
        }

        /// <summary>
        /// Proceed runs first, so an exception from the directory call propagates with no
        /// notification, and the caller gets the same return value whatever the handlers do.
        /// </summary>
        public object Invoke(IMethodInvocation invocation)
        {
            object resultValue = invocation.Proceed();

            EnsureDispatcherAndDirectory(invocation);

            // Either field stays null when the target lacks that interface, and then notification
            // is skipped entirely.
            if (!(_directory == null || _dispatcher == null))
            {
                try
                {
                    Action<IMethodInvocation> handler;
                    if (_methodCallHandlers.TryGetValue(invocation.Method.Name, out handler))
                    {
                        // With a transaction the handler is attached to the completion event
                        // together with this invocation, and any outcome other than Committed
                        // drops it.
                        var transaction = System.Transactions.Transaction.Current;
                        if (transaction == null)
                        {
                            handler(invocation);
                        }
                        else
                        {
                            transaction.TransactionCompleted += delegate(object sender, System.Transactions.TransactionEventArgs args)
                            {
                                if (args.Transaction.TransactionInformation.Status ==
                                    System.Transactions.TransactionStatus.Committed)
                                {
                                    try
                                    {
                                        handler(invocation);
                                    }
                                    catch (Exception ex)
                                    {
                                        Log.Warning("Failed to notify the processes dispatcher.", ex);
                                    }
                                }
                            };
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Catches failures of handlers run inline, such as an unknown status thrown by
                    // ParseProcessStatus.
                    Log.Warning("Failed to notify the processes dispatcher.", ex);
                }
            }

            return resultValue;
        }

        /// <summary>
        /// Double-checked under lock(this): the volatile flag lets later calls skip the lock, and
        /// the second check keeps two first callers from inspecting the target twice.
        /// </summary>
        private void EnsureDispatcherAndDirectory(IMethodInvocation invocation)
        {
            if (!_dispatcherObtained)
            {
                lock (this)
                {
                    // ReSharper disable InconsistentlySynchronizedField
                    if (!_dispatcherObtained)
                    {
                        var idir = invocation.Target as IDirectory;
                        if (idir != null)
                        {
                            _directory = idir;
                        }
                        else
                        {
                            Log.Error(string.Format(
                                "The object wrapped by ProcessDispatcherNotifier is not IDirectory ({0})",
                                invocation.Target));
                        }

                        var holder = invocation.Target as IProcessesDispatcherHolder;
                        if (holder != null)
                        {
                            _dispatcher = holder.ProcessesDispatcher;
                        }
                        else
                        {
                            Log.Error(string.Format(
                                "The object wrapped by ProcessDispatcherNotifier is not IProcessesDispatcherHolder ({0})",
                                invocation.Target));
                        }

                        _dispatcherObtained = true;
                    }
                    // ReSharper restore InconsistentlySynchronizedField
                }
            }
        }

        /// <summary>
        /// Arguments are read as (path or id, entry); a null path means the entry stands on its
        /// own, and only a Workflow is acted on, by resolving its id back to a path.
        /// </summary>
        private void OnSave(IMethodInvocation invocation)
        {
            object[] args = invocation.Arguments;

            var path = args[0] as string;

            var entry = args[1] as DirectoryEntry;

            if (path == null)
            {
                var workflow = entry as Workflow;

                if (workflow != null)
                {
                    _dispatcher.RefreshWorkflow(_directory.GetPathById(workflow.Id));
                }
            }
            else if (DirectoryUtil.IsId(path))
            {
                // An id argument matters only if it is the active processors folder's id, and then
                // the processor named by the saved entry is refreshed.
                if (path == _activeProcessorsFolderId.Value)
                {
                    _dispatcher.RefreshProcessor(entry.Name);
                }
            }
            else
            {
                if (path == "/Processors/Active")
                {
                    _dispatcher.RefreshProcessor(entry.Name);
                }
                else if (path.StartsWith("/Processors/"))
                {
                    // For a three-segment path such as /Processors/P1/Running the name is P1 and
                    // the status Running; deeper or shallower paths are ignored.
                    string[] parts = DirectoryUtil.SplitPath(path);
                    // Suspended is excluded here and has no case in ParseProcessStatus; any other
                    // unlisted status makes that parser throw.
                    if (parts.Length == 3 && parts[2] != "Suspended")
                    {
                        var status = parts[2];
                        var name = parts[1];
                        _dispatcher.ProcessStatusChanged(ParseProcessStatus(status), name);
                    }
                }
                else if ((path + "/").StartsWith("/Workflows/"))
                {
                    // Path and name are joined with one "/", so "/Workflows" or "/Workflows/"
                    // plus "Flow1" yields "/Workflows/Flow1".
                    _dispatcher.RefreshWorkflow(path.TrimEnd('/') + "/" + entry.Name);
                }
            }
        }

        /// <summary>
        /// Only the destination path is read: a move into a processor's status folder reports that
        /// status, parsed as in OnSave.
        /// </summary>
        private void OnMove(IMethodInvocation invocation)
        {
            var newPath = invocation.Arguments[1] as string;

            if (newPath.StartsWith("/Processors/"))
            {
                string[] parts = DirectoryUtil.SplitPath(newPath);
                if (parts.Length == 3 && parts[2] != "Suspended")
                {
                    var status = parts[2];
                    var name = parts[1];
                    _dispatcher.ProcessStatusChanged(ParseProcessStatus(status), name);
                }
            }
        }

        /// <summary>
        /// A removal under /Processors/Active/ refreshes the processor named by the last segment,
        /// and a removal under /Workflows/ refreshes that workflow path as given.
        /// </summary>
        private void OnRemove(IMethodInvocation invocation)
        {
            var what = invocation.Arguments[0] as string;

            if (what.StartsWith("/Processors/Active/"))
            {
                string[] parts = DirectoryUtil.SplitPath(what);
                if (parts.Length == 3)
                {
                    _dispatcher.RefreshProcessor(parts[2]);
                }
            }
            else if (what.StartsWith("/Workflows/"))
            {
                _dispatcher.RefreshWorkflow(what);
            }
        }

        /// <summary>
        /// Maps status folder names to ProcessStatus by exact, case-sensitive match; Suspended and
        /// any other name throw ArgumentException.
        /// </summary>
        private static ProcessStatus ParseProcessStatus(string status)
        {
            switch (status)
            {
                case "Pending": return ProcessStatus.Pending;
                case "Running": return ProcessStatus.Running;
                case "Waiting": return ProcessStatus.Waiting;
                case "Finished": return ProcessStatus.Finished;
                case "Broken": return ProcessStatus.Broken;
                case "Migrated": return ProcessStatus.Migrated;
                default: throw new ArgumentException(string.Format("Unknown process status {0}.", status), "status");
            }

        }
    }
}
