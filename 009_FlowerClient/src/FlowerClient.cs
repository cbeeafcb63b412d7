/*
 * Gives a program access to a directory-backed service system: it resolves services from Spring
 * XML application contexts built from service container entries, starts workflow processes, reads
 * and writes messages, locks resources through directory scripts, and optionally hosts a net.tcp
 * callback queue. GetService first checks the per-path context cache; on a miss it sends a request
 * to a pool of loader actors and blocks until one of them replies. Loaders build the context and
 * queue a Register command for the single expiration-manager thread, which a timer wakes with
 * Refresh commands to drop stale contexts. Containers under /Services share one parent context
 * built from all global containers, and a change to any global container empties the whole cache.
 * Dispose closes the callback host, stops the timer and background workers, and unhooks the
 * assembly resolver.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization.Formatters;
using System.ServiceModel;
using System.Threading;
using System.Transactions;
using AopAlliance.Intercept;
using Flower.Actors;
using Flower.Directory.Util;
using Flower.Logging;
using Flower.Services;
using Flower.Services.Data;
using Flower.Workflow;
using Spring.Aop.Framework;
using Spring.Context;
using Spring.Context.Support;
using Spring.Core.IO;
using Spring.Objects.Factory;
using Assembly = System.Reflection.Assembly;
using Log = Flower.Logging.Log;
using Message = Flower.Services.Data.Message;
using Process = Flower.Services.Data.Process;
using SortOrder = Flower.Services.Data.SortOrder;

namespace Flower.Client
{
    public sealed class FlowerClient : IFlowerClient, IServicesProvider, ILockManager, IDisposable
    {
        private static readonly Log Log = LogManager.CreateLog(typeof(FlowerClient).Name);

        /// <summary>
        /// Reused as the empty argument list when StartProcess invokes a workflow's parameterless
        /// constructor.
        /// </summary>
        private static readonly object[] EmptyObjectArray = { };

        private const string REMOVE_MESSAGE_SCRIPT = "@RemoveMessage";

        private const string START_PROCESS_SCRIPT = "@StartProcess";


        /// <summary>
        /// Guards Dispose, so a second call skips the shutdown steps and only calls
        /// GC.SuppressFinalize.
        /// </summary>
        private bool _isDisposed;

        /// <summary>
        /// Handed to a workflow's Initialize by StartProcess. It exposes the client as services
        /// provider and lock manager, and exposes itself as processes manager, so a workflow can
        /// start further processes while it initializes.
        /// </summary>
        private class InitializationContext : IInitializationContext, IProcessesManager
        {
            private readonly FlowerClient _client;
            private readonly WorkflowLogAdapter _log;

            public InitializationContext(FlowerClient client, Log log)
            {
                _client = client;
                _log = new WorkflowLogAdapter(log);
            }

            public IServicesProvider ServicesProvider
            {
                get { return _client; }
            }

            public ILockManager LockManager
            {
                get { return _client; }
            }

            public IProcessesManager ProcessesManager
            {
                get { return this; }
            }

            ILog IInitializationContext.Log
            {
                get { return _log; }
            }

            /// <summary>
            /// This runs during Initialize, inside the scope opened by the outer StartProcess. The
            /// client's Required scope therefore joins that transaction, so a child process start
            /// rolls back together with its parent.
            /// </summary>
            public ProcessStartResult<TOut> StartProcess<TIn, TOut>(string workflow, TIn args)
            {
                return _client.StartProcess<TIn, TOut>(workflow, args, _log.Log);
            }
        }

        private readonly IDirectory _directory;
        public IDirectory Directory
        {
            get { return _directory; }
        }

        private readonly FlowerClientSettings _settings;


        /// <summary>
        /// Value kept in the context cache. Id and LastUpdatedOn copy the directory entry so the
        /// expiration manager can ask whether it changed. In loader replies, a set Exception means
        /// loading failed, and a null AppContext with no exception means the container was not
        /// found.
        /// </summary>
        private struct AppContextContainer
        {
            public string Id;
            public IApplicationContext AppContext;
            public Exception Exception;
            public DateTime LastUpdatedOn;
        }

        /// <summary>
        /// Both are null when callbacks are disabled in settings; AddRecipient and RemoveRecipient
        /// check this first.
        /// </summary>
        private readonly CallbackQueue _callbackQueue;
        private readonly ServiceHost _callbackHost;

        /// <summary>
        /// Parent context of every context loaded from a /Services path. It is rebuilt under the
        /// write lock of _globalAppContextLock.
        /// </summary>
        private IApplicationContext _globalAppContext;
        private readonly ReaderWriterLockSlim _globalAppContextLock = new ReaderWriterLockSlim();
        private IList<DirectoryEntry> _globalServiceContainers = new List<DirectoryEntry>();

        /// <summary>
        /// Keyed by service container path, which is the service path minus its last segment.
        /// Entries are removed by the expiration manager, or all at once when the global containers
        /// change.
        /// </summary>
        private readonly ConcurrentDictionary<string, AppContextContainer> _appContexts = new ConcurrentDictionary<string, AppContextContainer>();


        /// <summary>
        /// Request to a loader actor. Process adds exactly one item to Reply on every path, so the
        /// Take in GetService always gets an answer.
        /// </summary>
        private class LoadAppContextMessage : IMessage<AppContextsLoader>
        {
            public string ServiceContainerPath;
            public BlockingCollection<AppContextContainer> Reply;

            public void Process(AppContextsLoader processor)
            {
                processor.Process(this);
            }
        }

        /// <summary>
        /// Pool of ApplicationContextLoadersCount actors, created in StartAppContextsManagers and
        /// disposed first in StopAppContextsManagers.
        /// </summary>
        private IActor<LoadAppContextMessage> _appContextsLoader;


        private class AppContextsLoader
        {
            private readonly FlowerClient _client;

            public AppContextsLoader(FlowerClient client)
            {
                _client = client;
            }

            /// <summary>
            /// GetOrAdd returns an already-cached context without loading it again. LoadAppContext
            /// signals "not found" with IndexOutOfRangeException, which becomes a reply with a null
            /// AppContext. Any other failure is passed back in Exception, for GetService to
            /// rethrow.
            /// </summary>
            public void Process(LoadAppContextMessage message)
            {
                try
                {
                    message.Reply.Add(_client._appContexts.GetOrAdd(message.ServiceContainerPath, LoadAppContext));
                }
                catch (IndexOutOfRangeException)
                {
                    message.Reply.Add(new AppContextContainer { AppContext = null });
                }
                catch (Exception ex)
                {
                    message.Reply.Add(new AppContextContainer { Exception = ex });
                }
            }

            /// <summary>
            /// Holds the upgradeable read lock for the whole load. ReaderWriterLockSlim admits only
            /// one upgradeable holder at a time, so loads run one after another across all loaders.
            /// The lock still allows entering the write lock to rebuild the global context.
            /// </summary>
            private AppContextContainer LoadAppContext(string serviceContainerPath)
            {
                Log.Trace(() => string.Format("Loading service container '{0}' from the directory.", serviceContainerPath));

                _client._globalAppContextLock.EnterUpgradeableReadLock();

                try
                {
                    IList<DirectoryEntry> globalServiceContainers;
                    DirectoryEntry serviceContainer;
                    bool svcCntIsGlobal;

                    // Paths beginning with "/Services" are global-scope containers. They are
                    // fetched by script inside a one-minute ReadCommitted transaction, which also
                    // gets the current global list. If the script throws, the scope is disposed
                    // without Complete and the transaction rolls back.
                    if (serviceContainerPath.StartsWith("/Services"))
                    {
                        svcCntIsGlobal = true;

                        var options = new TransactionOptions
                        {
                            IsolationLevel = IsolationLevel.ReadCommitted,
                            Timeout = TimeSpan.FromMinutes(1)
                        };

                        using (var tx = new TransactionScope(TransactionScopeOption.Required, options))
                        {
                            Script.Result result = _client.CreateScript()
                                .SetText("@GetServiceContainer")
                                .AddParameter("serviceContainerPath", serviceContainerPath)
                                .AddParameter("globalServiceContainers", _client._globalServiceContainers)
                                .Execute();

                            globalServiceContainers = result.Get<IList<DirectoryEntry>>("globalServiceContainers");
                            serviceContainer = result.Get<DirectoryEntry>("serviceContainer");

                            tx.Complete();
                        }
                    }
                    else
                    {
                        // Any other container is read directly with no transaction, and later gets
                        // no parent context, so it cannot see global services.
                        svcCntIsGlobal = false;

                        globalServiceContainers = null;
                        serviceContainer = _client.Directory.Get(serviceContainerPath);
                    }

                    // The global context is rebuilt only when the script result carries a global
                    // list. It is built with no parent, from all global entries as configuration
                    // resources.
                    if (globalServiceContainers != null)
                    {
                        Log.Trace("Updating global app. context.");

                        _client._globalAppContextLock.EnterWriteLock();

                        try
                        {
                            _client._globalAppContext =
                                ServiceContainersToAppContext(null,
                                    globalServiceContainers.Select(svcnt => (ServiceContainer)svcnt));

                            // Before the list is stored, each global entry has its Configuration
                            // cleared and its UpdatedOn moved one millisecond later. The stored
                            // timestamps therefore differ from the directory's by that amount.
                            foreach (DirectoryEntry gsc in globalServiceContainers)
                            {
                                ((ServiceContainer)gsc).Configuration = null;
                                gsc.UpdatedOn += TimeSpan.FromMilliseconds(1);
                            }

                            _client._globalServiceContainers = globalServiceContainers;

                            // Every cached context is dropped, including local ones, and the
                            // expiration manager is told to forget its tracked entries. The Clear
                            // command is queued before this load's own Register command, so that
                            // Register survives.
                            _client._appContexts.Clear();
                            _client._appContextExpirationManagerCommands.Add(new AppContextExpirationManagerCommand
                            {
                                Action = AppContextExpirationManagerAction.Clear
                            });
                        }
                        finally
                        {
                            _client._globalAppContextLock.ExitWriteLock();
                        }
                    }

                    // A global container gets the freshly read _globalAppContext as parent; this
                    // is consistent because the upgradeable lock is still held. The Register
                    // command lets the expiration manager track the entry's Id and UpdatedOn under
                    // this path.
                    if (serviceContainer != null)
                    {
                        var appContext = new AppContextContainer
                        {
                            Id = serviceContainer.Id,
                            LastUpdatedOn = serviceContainer.UpdatedOn,
                            AppContext =
                                ServiceContainersToAppContext(svcCntIsGlobal ? _client._globalAppContext : null,
                                    new[] { serviceContainer })
                        };

                        _client._appContextExpirationManagerCommands.Add(new AppContextExpirationManagerCommand
                        {
                            Action = AppContextExpirationManagerAction.Register,
                            ServiceContainerPath = serviceContainerPath,
                            AppContext = appContext
                        });

                        return appContext;
                    }

                    Log.Trace(() =>
                        string.Format("Service container '{0}' has not been found.", serviceContainerPath));

                    // Thrown inside the locked region so the finally releases the lock; Process
                    // turns it into a "not found" reply.
                    throw new IndexOutOfRangeException("Service container has not been found.");
                }

                finally
                {
                    _client._globalAppContextLock.ExitUpgradeableReadLock();
                }
            }
        }

        /// <summary>
        /// Register comes from loaders, Refresh from the timer, Clear from a global rebuild, and
        /// Stop from Dispose.
        /// </summary>
        private enum AppContextExpirationManagerAction
        {
            Register,
            Refresh,
            Clear,
            Stop
        }

        private struct AppContextExpirationManagerCommand
        {
            public AppContextExpirationManagerAction Action;
            public string ServiceContainerPath;
            public AppContextContainer AppContext;
        }

        /// <summary>
        /// Consumed only by the single expiration-manager thread. That thread alone owns the lists
        /// it keeps, so they need no locking.
        /// </summary>
        private readonly BlockingCollection<AppContextExpirationManagerCommand> _appContextExpirationManagerCommands =
            new BlockingCollection<AppContextExpirationManagerCommand>();

        private readonly Timer _appContextExpirationManagerTimer;

        /// <summary>
        /// One completion event per background thread, indexed by the number passed to
        /// QueueUserWorkItem; slot 0 is the expiration manager.
        /// </summary>
        private readonly ManualResetEventSlim[] _threadStopEvents;


        public FlowerClient(IDirectory directory) : this(directory, new FlowerClientSettings())
        {
        }

        /// <summary>
        /// A null settings object is not checked here. Callbacks, when enabled, listen on net.tcp
        /// with SecurityMode.None at CallbackEndpointAddress. The assembly resolver is hooked last
        /// and unhooked in Dispose.
        /// </summary>
        public FlowerClient(IDirectory directory, FlowerClientSettings settings)
        {
            if (directory == null)
            {
                throw new ArgumentNullException("directory");
            }

            _directory = directory;
            _settings = settings;

            _threadStopEvents = new ManualResetEventSlim[1 /* AppContextExpirationManager */];

            StartAppContextsManagers();

            // First fires after one interval and then every interval. It only queues Refresh; the
            // check itself runs on the manager thread.
            _appContextExpirationManagerTimer = new Timer(state =>
                    _appContextExpirationManagerCommands.Add(new AppContextExpirationManagerCommand
                    {
                        Action = AppContextExpirationManagerAction.Refresh
                    }),
                null,
                settings.ApplicationContextExpirationCheckInterval,
                settings.ApplicationContextExpirationCheckInterval);

            if (settings.EnableCallbacks)
            {
                _callbackQueue = new CallbackQueue();
                _callbackHost = new ServiceHost(_callbackQueue);
                _callbackHost.AddServiceEndpoint(typeof(IQueueService), new NetTcpBinding(SecurityMode.None), settings.CallbackEndpointAddress);
                _callbackHost.Open();
            }
            else
            {
                _callbackQueue = null;
                _callbackHost = null;
            }

            AppDomain.CurrentDomain.AssemblyResolve += CurrentDomainOnAssemblyResolve;
        }

        /// <summary>
        /// Requests for satellite ".resources" assemblies return null so the runtime can fall back.
        /// An already loaded assembly is matched by simple name only, ignoring version, and
        /// returned. Otherwise the image is looked up via the path from
        /// DirectoryUtil.ResolveAssemblyName and loaded from its bytes, or null is returned if
        /// nothing is found. Failures are logged as fatal and rethrown.
        /// </summary>
        private Assembly CurrentDomainOnAssemblyResolve(Object sender, ResolveEventArgs args)
        {
            try
            {
                var asmName = new AssemblyName(args.Name);

                if (asmName.Name.EndsWith(".resources"))
                {
                    return null;
                }

                Log.Trace(() => string.Format("Resolving assembly {0}.", args.Name));

                Assembly[] loadedAsms = AppDomain.CurrentDomain.GetAssemblies();
                for (int i = 0; i < loadedAsms.Length; i++)
                {
                    Assembly asm = loadedAsms[i];
                    if (asm.GetName().Name == asmName.Name)
                    {
                        Log.Trace(() => string.Format("Assembly {0} found for the name {1}.", asm.FullName, args.Name));
                        return asm;
                    }
                }

                Log.Trace(() => string.Format("Loading assembly {0} from the directory.", asmName.Name));

                string path = DirectoryUtil.ResolveAssemblyName(args.Name);

                Script.Result result = CreateScript().SetText("@GetResolveLinks").AddParameter("path", path).Execute();

                var assemblyEntry = result.Get<Flower.Services.Data.Assembly>("result");

                return assemblyEntry != null ? Assembly.Load(assemblyEntry.Image) : null;
            }
            catch (Exception ex)
            {
                Log.Fatal(string.Format("Failed to resolve assembly {0}.", args.Name), ex);

                throw;
            }
        }

        /// <summary>
        /// The event must exist before the thread is queued, because the thread's Stop branch sets
        /// it. Index 0 passed to the thread matches the event slot.
        /// </summary>
        private void StartAppContextsManagers()
        {
            _threadStopEvents[0] = new ManualResetEventSlim(false);
            ThreadPool.QueueUserWorkItem(AppContextsExpirationManager, 0);

            _appContextsLoader = new MultiActor<AppContextsLoader, LoadAppContextMessage>(
                _settings.ApplicationContextLoadersCount,
                i => new Actor<AppContextsLoader, LoadAppContextMessage>(new AppContextsLoader(this)));
        }

        /// <summary>
        /// Stop is queued behind any pending commands, so those are handled first. Each thread gets
        /// up to 30 seconds to finish; a timeout is only logged.
        /// </summary>
        private void StopAppContextsManagers()
        {
            _appContextsLoader.Dispose();

            _appContextExpirationManagerCommands.Add(new AppContextExpirationManagerCommand
            {
                Action = AppContextExpirationManagerAction.Stop
            });

            foreach (ManualResetEventSlim stopEvent in _threadStopEvents)
            {
                if (!stopEvent.Wait(TimeSpan.FromSeconds(30)))
                {
                    Log.Error("Failed to stop thread correctly.");
                }
            }

            Log.Trace("All directory client threads are stopped.");
        }

        /// <summary>
        /// Returns the raw XML configuration bytes of a ServiceContainer or Processor entry. A
        /// Processor without configuration raises InvalidOperationException; any other entry type
        /// raises ArgumentException.
        /// </summary>
        private static byte[] GetServiceContainerData(DirectoryEntry directoryEntry)
        {
            var svcCnt = directoryEntry as ServiceContainer;
            if (svcCnt != null)
            {
                return svcCnt.Configuration.Data;
            }

            var proc = directoryEntry as Processor;
            if (proc != null)
            {
                if (proc.Configuration == null)
                {
                    throw new InvalidOperationException(string.Format("Processor {0} has no configuration.",
                        proc.Name));
                }
                return proc.Configuration.Data;
            }

            throw new ArgumentException(
                string.Format("Directory entry type {0} is not supported as a services container.",
                    directoryEntry.GetType().Name));
        }

        /// <summary>
        /// Each entry becomes an in-memory XML resource named after the entry. The parent context
        /// lets objects in the new context resolve definitions from the global one.
        /// </summary>
        private static IApplicationContext ServiceContainersToAppContext(IApplicationContext parentContext,
            IEnumerable<DirectoryEntry> serviceContainers)
        {
            var args = new XmlApplicationContextArgs
            {
                ParentContext = parentContext,
                ConfigurationResources = serviceContainers.Select(serviceContainer =>
                    (IResource)new InputStreamResource(
                        new MemoryStream(GetServiceContainerData(serviceContainer)),
                        serviceContainer.Name)).ToArray()
            };

            return new XmlApplicationContext(args);
        }

        /// <summary>
        /// Runs until it takes a Stop command. An exception in one command is logged and the loop
        /// goes on with the next. localServiceContainers holds stub entries with only Id and
        /// UpdatedOn, and serviceContainerPathes maps each Id back to its cache key.
        /// </summary>
        private void AppContextsExpirationManager(object arg)
        {
            int threadIndex = (int)arg;

            var localServiceContainers = new List<ServiceContainer>();
            var serviceContainerPathes = new Dictionary<string, string>();

            var lastCheckTime = DateTime.MinValue;

            while (true)
            {
                AppContextExpirationManagerCommand command = _appContextExpirationManagerCommands.Take();

                try
                {
                    switch (command.Action)
                    {
                        case AppContextExpirationManagerAction.Register:
                            Log.Trace(() => string.Format("Registering service container '{0}' in the expiration check list.", command.ServiceContainerPath));

                            localServiceContainers.Add(new ServiceContainer
                            {
                                Id = command.AppContext.Id,
                                UpdatedOn = command.AppContext.LastUpdatedOn
                            });
                            // A second Register for the same Id adds another stub to the list,
                            // while the map keeps only the latest path.
                            serviceContainerPathes[command.AppContext.Id] = command.ServiceContainerPath;

                            break;

                        case AppContextExpirationManagerAction.Refresh:
                            // lastCheckTime starts at MinValue, so the first Refresh always
                            // checks. Later Refreshes that arrive less than one interval after the
                            // previous check began are skipped. Example: with a 60 s interval, a
                            // check starting at 10:00:00 runs 70 s, and the Refresh queued at
                            // 10:01:00 is taken at 10:01:10. Since 70 s is at least 60 s, it
                            // checks again.
                            if (DateTime.Now - lastCheckTime >= _settings.ApplicationContextExpirationCheckInterval)
                            {
                                Log.Trace("Checking service containers for expiration.");
                                // Taken before the check, so its duration does not delay the next one.
                                var checkTime = DateTime.Now;

                                // The script gets local stubs and global entries together and
                                // returns the Ids it considers expired.
                                Script.Result result = CreateScript()
                                    .SetText("@GetExpiredServiceContainersIds")
                                    .AddParameter("serviceContainers",
                                        localServiceContainers.Union(_globalServiceContainers))
                                    .Execute();

                                var expiredServiceContainersIds =
                                    result.Get<IList<string>>("expiredServiceContainersIds");

                                if (expiredServiceContainersIds != null)
                                {
                                    // If any global container expired, every cached context and
                                    // all tracking are dropped. The global context itself is
                                    // rebuilt only when a later /Services load's script returns a
                                    // global list.
                                    if (
                                        _globalServiceContainers.Any(
                                            gsc => expiredServiceContainersIds.Contains(gsc.Id)))
                                    {
                                        Log.Trace("One of the global service containers expired. Removing all service containers from the expiration check list.");

                                        _appContexts.Clear();
                                        localServiceContainers.Clear();
                                        serviceContainerPathes.Clear();
                                    }
                                    else
                                    {
                                        // Ids with no known path are ignored. A path's tracking
                                        // entries are removed only if its cache entry was still
                                        // there to remove.
                                        foreach (string id in expiredServiceContainersIds)
                                        {
                                            string path;
                                            if (serviceContainerPathes.TryGetValue(id, out path))
                                            {
                                                Log.Trace(() => string.Format("Service container '{0}' has expired.", path));


                                                AppContextContainer appContext;
                                                if (_appContexts.TryRemove(path, out appContext))
                                                {
                                                    localServiceContainers.RemoveAll(svcnt => svcnt.Id == id);
                                                    serviceContainerPathes.Remove(id);
                                                }
                                            }
                                        }
                                    }
                                }
                                // Reached only if the script succeeded. After a failure,
                                // lastCheckTime is unchanged, so the next Refresh checks again
                                // regardless of the interval.
                                lastCheckTime = checkTime;
                            }
                            break;

                        // Only forgets tracking; the sender has already cleared the cache itself.
                        case AppContextExpirationManagerAction.Clear:
                            Log.Trace("Removing all service containers from the expiration check list.");

                            localServiceContainers.Clear();
                            serviceContainerPathes.Clear();
                            break;

                        case AppContextExpirationManagerAction.Stop:
                            Log.Trace("App. context expiration manager is stopped.");

                            // Commands queued after Stop are never processed.
                            _threadStopEvents[threadIndex].Set();
                            return;

                        default:
                            throw new ArgumentOutOfRangeException(string.Format("Unknown action {0}.", command.Action));
                    }
                }
                catch (Exception ex)
                {
                    Log.Error("Error ocured in app. context expiration manager.", ex);
                }
            }
        }

        /// <summary>
        /// Relative paths are placed under /Services. For example, "Mail/sender" becomes
        /// "/Services/Mail/sender", with container "/Services/Mail" and service "sender". The
        /// /Services/Flower check runs after this prefixing, so "Flower/x" is rejected too. A cache
        /// hit skips the loaders; a miss blocks on reply.Take with no timeout until a loader
        /// answers.
        /// </summary>
        public TSvc GetService<TSvc>(string servicePath)
        {
            if (string.IsNullOrEmpty(servicePath))
            {
                throw new ArgumentException("Service path has not been provided.", "servicePath");
            }

            if (!servicePath.StartsWith("/"))
            {
                servicePath = "/Services/" + servicePath;
            }

            if (servicePath.StartsWith("/Services/Flower/", StringComparison.Ordinal))
            {
                throw new InvalidOperationException(
                    @"Service containers in '/Services/Flower' are not accessible directly.");
            }

            string containerPath, serviceId;
            DirectoryUtil.CutPathTailSegment(servicePath, out containerPath, out serviceId);

            if (string.IsNullOrEmpty(containerPath))
            {
                throw new ArgumentException("Service path doesn't contain a service container path.", "servicePath");
            }
            if (string.IsNullOrEmpty(serviceId))
            {
                throw new ArgumentException("Service path doesn't contain a service code within the container.",
                    "servicePath");
            }

            AppContextContainer appContext;
            if (_appContexts.TryGetValue(containerPath, out appContext))
            {
                return GetServiceInstance<TSvc>(appContext.AppContext, containerPath, serviceId);
            }

            var reply = new BlockingCollection<AppContextContainer>();

            _appContextsLoader.Send(new LoadAppContextMessage
            {
                ServiceContainerPath = containerPath,
                Reply = reply
            });

            AppContextContainer loadedAppContext = reply.Take();

            if (loadedAppContext.Exception != null)
            {
                throw new ServicesProviderException(loadedAppContext.Exception);
            }
            if (loadedAppContext.AppContext == null)
            {
                throw new ServicesProviderException(string.Format("Service container {0} doesn't exist.",
                    containerPath));
            }

            return GetServiceInstance<TSvc>(loadedAppContext.AppContext, containerPath, serviceId);
        }

        /// <summary>
        /// For an interface type whose object is a singleton, the fetched instance serves only for
        /// the type test. The caller instead receives a Spring proxy whose
        /// AutorefreshingProxyInterceptor holds the full service path and the check interval. Other
        /// services are returned as fetched. An undefined id becomes a "not defined"
        /// ServicesProviderException.
        /// </summary>
        private TSvc GetServiceInstance<TSvc>(IApplicationContext appContext, string serviceContainerPath,
            string serviceId)
        {
            try
            {
                object svcInstance = appContext.GetObject(serviceId);

                if (svcInstance is TSvc)
                {
                    if (typeof(TSvc).IsInterface && appContext.IsSingleton(serviceId))
                    {
                        string servicePath = serviceContainerPath + "/" + serviceId;

                        Log.Trace(() => string.Format("Service {0} is wrapped into an autorefreshing proxy.",
                            servicePath));

                        return (TSvc)new ProxyFactory(typeof(TSvc),
                            new AutorefreshingProxyInterceptor(this, servicePath,
                                _settings.ApplicationContextExpirationCheckInterval)).GetProxy();
                    }

                    return (TSvc)svcInstance;
                }

                throw new ServicesProviderException(string.Format(
                    "Service {0}/{1} has type {2} which is not convertible to type {3}.",
                    serviceContainerPath,
                    serviceId,
                    svcInstance.GetType().AssemblyQualifiedName,
                    typeof(TSvc).AssemblyQualifiedName));
            }
            catch (NoSuchObjectDefinitionException)
            {
                throw new ServicesProviderException(string.Format("Service {0} is not defined in the container {1}.",
                    serviceId,
                    serviceContainerPath));
            }
            catch (Exception ex)
            {
                throw new ServicesProviderException(ex);
            }
        }

        /// <summary>
        /// The id-to-path lookup runs with the ambient transaction suppressed, so it does not
        /// enlist in it. The queue path is built as /Processors/{second segment}/queue from the
        /// segments returned by SplitPath.
        /// </summary>
        public IQueueService GetProcessQueue(string pid)
        {
            string processorPath;

            using (new TransactionScope(TransactionScopeOption.Suppress))
            {
                processorPath = _directory.GetPathById(pid);
            }

            string[] pathParts = DirectoryUtil.SplitPath(processorPath);

            return GetService<IQueueService>("/Processors/" + pathParts[1] + "/queue");
        }

        /// <summary>
        /// A null pid in the script result means no process was scheduled; the public StartProcess
        /// checks for this.
        /// </summary>
        private static void StartProcess(IFlowerClient client, string workflow, DirectoryEntry newProcess,
            DirectoryEntry initialState, IEnumerable<DirectoryEntry> localSets, out string pid, out string processorName)
        {
            var result = client.CreateScript().SetText(START_PROCESS_SCRIPT)
                .AddParameter("workflow", workflow)
                .AddParameter("newProcess", newProcess)
                .AddParameter("initialState", initialState)
                .AddParameter("localSets", localSets)
                .Execute();

            pid = result.Get<string>("pid");
            processorName = result.Get<string>("processorName");
        }

        /// <summary>
        /// Collects the local sets declared by a workflow. "Log" is accepted but ignored because
        /// GetLocalSets always appends it itself, and a repeated name throws. An acl lambda must
        /// return the SetPermissionBuilder chain, since its result is cast back to read Acl;
        /// without one the ACL is an empty list.
        /// </summary>
        private class SetsBuilder : ISetsBuilder
        {
            public readonly List<Set> Sets = new List<Set>();

            public ISetsBuilder Set(string name, Type messageType, int capacity = 0,
                Func<ISetPermissionBuilder, ISetPermissionBuilder> acl = null)
            {
                if (name == "Log")
                {
                    return this; // Built-in set: Log.
                }

                if (Sets.Any(s => s.Name == name))
                {
                    throw new InvalidOperationException(string.Format("Local set {0} is already defined.", name));
                }

                Sets.Add(new Set
                {
                    Name = name,
                    MessageType = messageType.AssemblyQualifiedName,
                    Capacity = capacity,
                    AccessControlList = acl != null ? ((SetPermissionBuilder)acl(new SetPermissionBuilder())).Acl : new List<AccessControlEntry>()
                });

                return this;
            }
        }

        /// <summary>
        /// Being an iterator, it does not call DefineLocalSets until the sequence is first
        /// enumerated, and calls it again on each enumeration. The built-in Log set of strings is
        /// always yielded last.
        /// </summary>
        private static IEnumerable<Set> GetLocalSets<TIn, TOut>(IWorkflow<TIn, TOut> wfDefinition)
        {
            var builder = new SetsBuilder();
            wfDefinition.DefineLocalSets(builder);

            foreach (Set set in builder.Sets)
            {
                yield return set;
            }

            yield return new Set { Name = "Log", MessageType = typeof(string).AssemblyQualifiedName }; // Built-in set: Log.
        }

        /// <summary>
        /// Covers instance properties without index parameters and fields of the object's runtime
        /// type, public or not. Reflection on the derived type does not return private fields
        /// declared in base classes. Members typed IDirectory always get the directory; other
        /// members are filled only if they carry ServiceAttribute.
        /// </summary>
        public void InjectServices(object target)
        {
            Type t = target.GetType();

            foreach (PropertyInfo prop in t.GetProperties(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.SetProperty))
            {
                if (prop.GetIndexParameters().Length == 0)
                {
                    if (prop.PropertyType == typeof (IDirectory))
                    {
                        prop.SetValue(target, _directory);
                    }
                    else
                    {
                        TryInjectService(target, prop);
                    }
                }
            }

            foreach (FieldInfo field in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.SetField))
            {
                if (field.FieldType == typeof(IDirectory))
                {
                    field.SetValue(target, _directory);
                }
                else
                {
                    TryInjectService(target, field);
                }
            }
        }

        /// <summary>
        /// Only the first ServiceAttribute is used. Because the type asked for is object,
        /// GetService returns the raw instance rather than a proxy. Errors from GetService
        /// propagate, while a failed assignment or a null instance only logs a warning.
        /// </summary>
        private void TryInjectService(object target, MemberInfo targetMember)
        {
            object[] attributes = targetMember.GetCustomAttributes(typeof(ServiceAttribute), false);
            if (attributes.Length > 0)
            {
                var attribute = attributes[0] as ServiceAttribute;
                if (attribute != null)
                {
                    string servicePath = attribute.ServicePath.StartsWith("/")
                        ? attribute.ServicePath
                        : "/Services/" + attribute.ServicePath;

                    object instance = GetService<object>(servicePath);
                    if (instance != null)
                    {
                        try
                        {
                            if (targetMember is FieldInfo)
                            {
                                ((FieldInfo)targetMember).SetValue(target, instance);
                            }
                            else if (targetMember is PropertyInfo)
                            {
                                ((PropertyInfo)targetMember).SetValue(target, instance);
                            }
                        }
                        catch (Exception ex)
                        {
                            Log.Warning(string.Format("Failed to inject the service '{0}': {1}.", servicePath, ex.Message));
                        }
                    }
                    else
                    {
                        Log.Warning(string.Format("Failed to inject the service '{0}': service not found.", servicePath));
                    }
                }
            }
        }

        /// <summary>
        /// Names starting with neither "#" nor "/" go under /Workflows, so "Order" becomes
        /// "/Workflows/Order". The definition type is loaded by name, which may go through the
        /// directory assembly resolver, and must match IWorkflow&lt;TIn, TOut&gt; or the cast
        /// throws. Services are injected before the transaction starts.
        /// </summary>
        public ProcessStartResult<TOut> StartProcess<TIn, TOut>(string workflow, TIn args, Log log)
        {
            if (workflow == null)
            {
                throw new ArgumentNullException("workflow");
            }
            if (log == null)
            {
                throw new ArgumentNullException("log");
            }

            if (!workflow.StartsWith("#") && !workflow.StartsWith("/"))
            {
                workflow = "/Workflows/" + workflow;
            }

            var wfEntry = _directory.Get(workflow) as Flower.Services.Data.Workflow;
            if (wfEntry == null)
            {
                throw new ArgumentException(string.Format("The workflow '{0}' doesn't exist.", workflow), "workflow");
            }

            Type wfType = Type.GetType(wfEntry.DefinitionType);
            if (wfType == null)
            {
                throw new TypeLoadException(string.Format("Cannot load type {0}.", wfEntry.DefinitionType));
            }

            ConstructorInfo wfCtor = wfType.GetConstructor(Type.EmptyTypes);
            if (wfCtor == null)
            {
                throw new InvalidOperationException(
                    string.Format("The type {0} has no parameterless constructor.", wfEntry.DefinitionType));
            }

            var wfDefinition = (IWorkflow<TIn, TOut>)wfCtor.Invoke(EmptyObjectArray);
            InjectServices(wfDefinition);

            var options = new TransactionOptions
            {
                IsolationLevel = IsolationLevel.ReadCommitted,
                Timeout = _settings.TransactionTimeout
            };

            // Initialize runs inside the transaction, and the workflow object is serialized
            // afterwards, so the stored state includes whatever Initialize set. If no processor
            // takes the process, the throw skips Complete and everything done in the scope rolls
            // back.
            using (TransactionScope tx = new TransactionScope(TransactionScopeOption.Required, options))
            {
                var result = new ProcessStartResult<TOut>
                {
                    Result = wfDefinition.Initialize(new InitializationContext(this, log), args)
                };

                // The process records the workflow's definition type name, while the script
                // receives the directory path separately.
                var newProcess = new Process { Workflow = wfEntry.DefinitionType };

                var initialState = new Flower.Services.Data.State
                {
                    Name = Guid.NewGuid().ToString(),
                    Data = BlobUtil.ToBlob(wfDefinition, BlobFormat.BinXml, true)
                };

                string pid, processorName;

                StartProcess(this, workflow, newProcess, initialState, GetLocalSets(wfDefinition), out pid,
                    out processorName);

                if (pid == null)
                {
                    throw new InvalidOperationException("Failed to schedule a process. No processors available.");
                }

                result.Pid = pid;
                result.ProcessorName = processorName;

                tx.Complete();

                return result;
            }
        }

        /// <summary>
        /// Children of the subset are filtered to Message entries, which the cast relies on. They
        /// are paged by offset and limit, and each payload is deserialized to TMsg.
        /// </summary>
        public IList<Message<TMsg>> GetMessages<TMsg>(string subset, SortProperty property, SortOrder order,
            long offset, long limit)
        {
            IList<DirectoryEntry> messages = _directory.GetChildren(subset, DirectoryEntryTypes.Message, property, order,
                offset, limit);
            return
                messages.Select(msg => MessageEntryToMessage<TMsg>((Message)msg))
                    .ToList();
        }

        /// <summary>
        /// Returns null when the entry is missing or is not a Message.
        /// </summary>
        public Message<TMsg> GetMessage<TMsg>(string message)
        {
            var directoryEntry = _directory.Get(message) as Message;
            if (directoryEntry == null)
            {
                return null;
            }

            return MessageEntryToMessage<TMsg>(directoryEntry);
        }

        private static Message<TMsg> MessageEntryToMessage<TMsg>(Message message)
        {
            return new Message<TMsg>
            {
                Id = message.Id,
                Name = message.Name,
                Data = BlobUtil.To<TMsg>(message.Data)
            };
        }

        /// <summary>
        /// A Required scope joins any ambient transaction, so the enqueue commits only with the
        /// caller's. Returns the Enqueue script's bool.
        /// </summary>
        public bool PutMessage<TMsg>(string subset, string name, TMsg message, BlobFormat format)
        {
            var options = new TransactionOptions
            {
                IsolationLevel = IsolationLevel.ReadCommitted,
                Timeout = _settings.TransactionTimeout
            };

            using (TransactionScope tx = new TransactionScope(TransactionScopeOption.Required, options))
            {
                var result = ScriptHelper.Enqueue(this, subset,
                    new Message { Name = name, Data = BlobUtil.ToBlob(message, format, false) }, null);
                tx.Complete();
                return result;
            }
        }

        /// <summary>
        /// A null names list leaves every message unnamed. Otherwise names is indexed by message
        /// position, so it needs at least as many items as messages.
        /// </summary>
        public int PutMessages<TMsg>(string subset, IList<string> names, IList<TMsg> messages, BlobFormat format)
        {
            var options = new TransactionOptions
            {
                IsolationLevel = IsolationLevel.ReadCommitted,
                Timeout = _settings.TransactionTimeout
            };

            using (TransactionScope tx = new TransactionScope(TransactionScopeOption.Required, options))
            {
                int result = ScriptHelper.EnqueueMultiple(this, subset,
                    messages
                        .Select((m, i) => (DirectoryEntry)new Message { Name = names != null ? names[i] : null, Data = BlobUtil.ToBlob(m, format, false) })
                        .ToList());
                tx.Complete();
                return result;
            }
        }

        /// <summary>
        /// No scope is opened here; the script runs in whatever ambient transaction exists.
        /// </summary>
        public void RemoveMessage(string message)
        {
            CreateScript().SetText(REMOVE_MESSAGE_SCRIPT).AddParameter("message", message).Execute();
        }

        /// <summary>
        /// The isolation level is copied from any ambient transaction, because a nested Required
        /// scope requesting a different level throws ArgumentException.
        /// </summary>
        public LockFailure[] Lock(IEnumerable<string> resources, string owner)
        {
            Transaction currentTransaction = Transaction.Current;
            var options = new TransactionOptions
            {
                IsolationLevel = currentTransaction != null
                    ? currentTransaction.IsolationLevel
                    : IsolationLevel.ReadCommitted,
                Timeout = _settings.TransactionTimeout
            };

            using (TransactionScope tx = new TransactionScope(TransactionScopeOption.Required, options))
            {
                LockFailure[] result = ScriptHelper.Lock(this, resources, owner, null);
                tx.Complete();
                return result;
            }
        }

        public void Unlock(IEnumerable<string> resources, string owner)
        {
            ScriptHelper.Unlock(this, resources, owner);
        }

        /// <summary>
        /// Each script-based operation in this class gets a fresh Script bound to the directory.
        /// </summary>
        public Script CreateScript()
        {
            return new Script(_directory);
        }

        /// <summary>
        /// The handler is wrapped so that deserialization or handler failures are logged and not
        /// passed back to the callback queue.
        /// </summary>
        public void AddRecipient<TMsg>(string recipient, Action<TMsg> handler)
        {
            if (_callbackQueue == null)
            {
                throw new InvalidOperationException("Callbacks are disabled.");
            }

            if (recipient == null)
            {
                throw new ArgumentNullException("recipient");
            }
            if (handler == null)
            {
                throw new ArgumentNullException("handler");
            }

            _callbackQueue.AddRecipient(recipient, delegate(Blob blob)
            {
                Log.Trace(
                    () => string.Format("Received message {0} at {1}.", typeof(TMsg).FullName, recipient));
                try
                {
                    handler(BlobUtil.To<TMsg>(blob));
                }
                catch (Exception ex)
                {
                    Log.Error(
                        string.Format("Failed to handle message {0} at {1}.", typeof(TMsg).FullName,
                            recipient),
                        ex);
                }
            });
        }

        public void RemoveRecipient(string recipient)
        {
            if (_callbackQueue == null)
            {
                throw new InvalidOperationException("Callbacks are disabled.");
            }

            if (recipient == null)
            {
                throw new ArgumentNullException("recipient");
            }

            _callbackQueue.RemoveRecipient(recipient);
        }

        /// <summary>
        /// The callback host is closed first so no new callbacks arrive, and the timer is disposed
        /// before the workers are stopped. _isDisposed is set only after the shutdown steps
        /// complete.
        /// </summary>
        public void Dispose()
        {
            if (!_isDisposed)
            {
                if (_callbackHost != null)
                {
                    _callbackHost.Close();
                }

                _appContextExpirationManagerTimer.Dispose();

                StopAppContextsManagers();

                AppDomain.CurrentDomain.AssemblyResolve -= CurrentDomainOnAssemblyResolve;

                _isDisposed = true;
            }
            GC.SuppressFinalize(this);
        }
    }
}
