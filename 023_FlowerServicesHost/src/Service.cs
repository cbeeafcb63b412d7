/*
 * Runs as a Windows service that opens WCF hosts for up to three injected back ends (directory,
 * state, queue) and starts further hosts, each in its own AppDomain, from configured configuration
 * paths. Setters fill the dependencies and the semicolon-separated user and role lists; the lists
 * feed the Spring AOP proxies that add logging and authorization in front of the state and queue
 * services. DoStart opens whatever was configured and then, when a directory is present, tells
 * every registered processor to check pending processes in the background. DoStop closes the hosts
 * in reverse order and disposes the injected services, then stops and unloads the hosted
 * AppDomains.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Runtime.Remoting.Lifetime;
using System.ServiceModel;
using System.ServiceProcess;
using System.Threading.Tasks;
using Flower.Logging;
using Flower.Security;
using Flower.Services.Data;
using Flower.Directory.Util;
using Spring.Aop.Framework;
using Spring.Aop.Support;

namespace Flower.Services.Host
{
	public class Service : ServiceBase
	{
		private static readonly Log Log = LogManager.CreateLog(typeof(Service).Name);

		/// <summary>
		/// Pairs the cross-domain manager proxy with the AppDomain it lives in, so stopping can
		/// call Stop on it and then unload that domain.
		/// </summary>
		private class ServiceHostInfo
		{
			public IServiceHostManager Manager;
			public AppDomain AppDomain;
		}

		#region Properties
		private IDirectory _directory;
		public IDirectory Directory
		{
			set { _directory = value; }
		}

		private IStateService _stateService;
		public IStateService StateService
		{
			set { _stateService = value; }
		}

		private IQueueService _queueService;
		public IQueueService QueueService
		{
			set { _queueService = value; }
		}

		/// <summary>
		/// Empty and whitespace-only items are dropped, so " alice ; ;bob;" yields "alice" and
		/// "bob". The Split runs at once, so a null list throws in the setter; the trimming and
		/// filtering are deferred and run again on each enumeration.
		/// </summary>
		private static IEnumerable<string> SplitSemicolonSeparatedList(string list)
		{
			return list.Split(';').Select(item => item.Trim()).Where(item => item.Length > 0);
		}

		private IEnumerable<string> _allowSaveStateToUsers;
		public string AllowSaveStateToUsers
		{
			set { _allowSaveStateToUsers = SplitSemicolonSeparatedList(value); }
		}

		private IEnumerable<string> _allowSaveStateToRoles;
		public string AllowSaveStateToRoles
		{
			set { _allowSaveStateToRoles = SplitSemicolonSeparatedList(value); }
		}

		private IEnumerable<string> _allowEnqueueToUsers;
		public string AllowEnqueueToUsers
		{
			set { _allowEnqueueToUsers = SplitSemicolonSeparatedList(value); }
		}

		private IEnumerable<string> _allowEnqueueToRoles;
		public string AllowEnqueueToRoles
		{
			set { _allowEnqueueToRoles = SplitSemicolonSeparatedList(value); }
		}

		private IEnumerable<string> _allowDequeueToUsers;
		public string AllowDequeueToUsers
		{
			set { _allowDequeueToUsers = SplitSemicolonSeparatedList(value); }
		}

		private IEnumerable<string> _allowDequeueToRoles;
		public string AllowDequeueToRoles
		{
			set { _allowDequeueToRoles = SplitSemicolonSeparatedList(value); }
		}

		private IEnumerable<string> _allowQueueManagementToUsers;
		public string AllowQueueManagementToUsers
		{
			set { _allowQueueManagementToUsers = SplitSemicolonSeparatedList(value); }
		}

		private IEnumerable<string> _allowQueueManagementToRoles;
		public string AllowQueueManagementToRoles
		{
			set { _allowQueueManagementToRoles = SplitSemicolonSeparatedList(value); }
		}

		private string[] _hostedServices;
		/// <summary>
		/// Every item is cast to string, so a non-string entry throws InvalidCastException in the
		/// setter.
		/// </summary>
		public IList HostedServices { set { _hostedServices = value.Cast<string>().ToArray(); } }
		#endregion

		#region Дочерние службы

		private ServiceHost _directoryServiceHost;
		private ServiceHost _stateServiceHost;
		private ServiceHost _queueServiceHost;
		private ServiceHostInfo[] _serviceHosts;

		#endregion

		/// <summary>
		/// Keeps the remoting leases of the manager proxies renewed, so the objects in child
		/// domains are not collected while their hosts run.
		/// </summary>
		private readonly ClientSponsor _sponsor = new ClientSponsor();

		public Service()
		{
			InitializeComponent();
		}

		protected override void OnStart(string[] args)
		{
			DoStart();
		}

		protected override void OnStop()
		{
			DoStop();
		}

		/// <summary>
		/// Each part starts only if its dependency was set. A failure is logged as fatal, but
		/// startup goes on with the remaining parts and the Windows service still reports started.
		/// </summary>
		internal void DoStart()
		{
			if (_directory != null)
			{
				Log.Trace("Starting the directory service.");
				try
				{
					_directoryServiceHost = new ServiceHost(new Directory(_directory));
					_directoryServiceHost.Open();
				}
				catch (Exception ex)
				{
					Log.Fatal("Failed to start the directory service.", ex);
				}

				// Runs in the background so OnStart is not held up by remote processors; a fault
				// is only logged.
				Task.Factory.StartNew(NotifyProcessorsOnStartup)
					.ContinueWith(task => Log.Error("Failed to notify processors on startup.", task.Exception), TaskContinuationOptions.OnlyOnFaulted);
			}

			if (_stateService != null)
			{
				Log.Trace("Starting the state service.");
				try
				{
					_stateServiceHost = new ServiceHost(MakeStateService());
					_stateServiceHost.Open();
				}
				catch (Exception ex)
				{
					Log.Fatal("Failed to start the state service.", ex);
				}
			}

			if (_queueService != null)
			{
				Log.Trace("Starting the queue service.");
				try
				{
					_queueServiceHost = new ServiceHost(MakeQueueService());
					_queueServiceHost.Open();
				}
				catch (Exception ex)
				{
					Log.Fatal("Failed to start the queue service.", ex);
				}
			}

			if (_hostedServices != null)
			{
				Log.Trace("Starting service hosts.");
				var serviceHosts = new ConcurrentBag<ServiceHostInfo>();
				// Paths are started in parallel, which is why a concurrent bag collects the
				// results; only hosts whose Start returned true end up in _serviceHosts.
				_hostedServices.AsParallel().ForAll(path => StartServiceHost(path, serviceHosts));
				_serviceHosts = serviceHosts.ToArray();
			}

			Log.Info("Service started.");
		}

		/// <summary>
		/// The new domain is named after the configuration path, shares this domain's base
		/// directory and private search path, and does not shadow-copy assemblies. The domain is
		/// unloaded on any failure, so it does not linger.
		/// </summary>
		private void StartServiceHost(string configurationPath, IProducerConsumerCollection<ServiceHostInfo> serviceHosts)
		{
			AppDomain appDomain = null;
			try
			{
				Log.Trace(() => string.Format("Starting service host {0}.", configurationPath));

				var currentAppDomain = AppDomain.CurrentDomain;
				appDomain = AppDomain.CreateDomain(configurationPath, null, currentAppDomain.BaseDirectory, currentAppDomain.RelativeSearchPath, false);
				// Creates ServiceHostManager inside the new domain and returns a proxy to it;
				// FullName is the normal case, with Name as the fallback when it is null.
				var manager = (IServiceHostManager)appDomain.CreateInstanceAndUnwrap(System.Reflection.Assembly.GetExecutingAssembly().FullName, typeof(ServiceHostManager).FullName ?? typeof(ServiceHostManager).Name);
				_sponsor.Register((MarshalByRefObject)manager);
				appDomain.UnhandledException += OnUnhandledServiceException;
				// A false result means the host did not start, so the domain is unloaded
				// immediately instead of being kept.
				if (manager.Start(configurationPath))
					serviceHosts.TryAdd(new ServiceHostInfo {Manager = manager, AppDomain = appDomain});
				else
					AppDomain.Unload(appDomain);
			}
			catch (Exception ex)
			{
				Log.Error(string.Format("Failed to start service host {0}.", configurationPath), ex);
				if (appDomain != null)
					AppDomain.Unload(appDomain);
			}
		}

		private static void OnUnhandledServiceException(object sender, UnhandledExceptionEventArgs e)
		{
			Log.Error(string.Format("Unhandled exception in the service host.\n{0}", e.ExceptionObject));
		}

		/// <summary>
		/// Shuts down in the opposite order to DoStart: queue, state, directory, then hosted
		/// domains. Injected services are disposed only when they implement IDisposable.
		/// </summary>
		internal void DoStop()
		{
			if (_queueService != null)
			{
				Log.Trace("Stopping the queue service.");
				CloseServiceHost(_queueServiceHost);
				var disposable = _queueService as IDisposable;
				if (disposable != null)
					disposable.Dispose();
			}

			if (_stateService != null)
			{
				Log.Trace("Stopping the state service.");
				CloseServiceHost(_stateServiceHost);
				var disposable = _stateService as IDisposable;
				if (disposable != null)
					disposable.Dispose();
			}

			if (_directory != null)
			{
				Log.Trace("Stopping the directory service.");
				CloseServiceHost(_directoryServiceHost);
				var disposable = _directory as IDisposable;
				if (disposable != null)
					disposable.Dispose();
			}

			// _serviceHosts stays null when no hosted services were configured; otherwise each
			// domain is stopped in parallel.
			if (_serviceHosts != null) _serviceHosts.AsParallel().ForAll(StopServiceHost);

			Log.Info("Service stopped.");
		}

		/// <summary>
		/// A host that failed to construct is null and one that failed to open is faulted; Close
		/// would throw on either, so the first is skipped and the second aborted.
		/// </summary>
		private static void CloseServiceHost(ServiceHost serviceHost)
		{
			if (serviceHost == null)
				return;
			if (serviceHost.State == CommunicationState.Faulted)
				serviceHost.Abort();
			else
				serviceHost.Close();
		}

		private void StopServiceHost(ServiceHostInfo serviceHost)
		{
			// Read before the domain is unloaded so the error message can still name it.
			var serviceHostName = serviceHost.AppDomain.FriendlyName;
			try
			{
				Log.Trace(() => string.Format("Stopping service host {0}.", serviceHostName));
				serviceHost.Manager.Stop();
				AppDomain.Unload(serviceHost.AppDomain);
			}
			catch (Exception ex)
			{
				Log.Error(string.Format("Failed to stop service host {0}.", serviceHostName), ex);
			}
		}

		/// <summary>
		/// Logging (order 10) has no pointcut and so wraps every method; it runs outside the
		/// authorization advisors (order 20). Enqueue and Dequeue are checked against their own
		/// user and role lists, and every other IQueueService method name is checked against the
		/// queue-management lists.
		/// </summary>
		private IQueueService MakeQueueService()
		{
			var proxyFactory = new ProxyFactory(_queueService);
			proxyFactory.AddAdvisor(new DefaultPointcutAdvisor
			{
				Advice = new DefaultLogging("QueueService"),
				Order = 10
			});
			proxyFactory.AddAdvisor(new DefaultPointcutAdvisor
			{
				Pointcut = new NameMatchMethodPointcut { MappedName = "Enqueue" },
				Advice = new AuthorizationAdvice(_allowEnqueueToUsers, _allowEnqueueToRoles),
				Order = 20
			});
			proxyFactory.AddAdvisor(new DefaultPointcutAdvisor
			{
				Pointcut = new NameMatchMethodPointcut { MappedName = "Dequeue" },
				Advice = new AuthorizationAdvice(_allowDequeueToUsers, _allowDequeueToRoles),
				Order = 20
			});
			// Overloaded names produce one advisor per overload, each with the same lists.
			var queueManagementMethodNames = typeof(IQueueService).GetMethods().Select(meth => meth.Name).Where(name => name != "Enqueue" && name != "Dequeue");
			foreach (var name in queueManagementMethodNames)
				proxyFactory.AddAdvisor(new DefaultPointcutAdvisor
				{
					Pointcut = new NameMatchMethodPointcut { MappedName = name },
					Advice = new AuthorizationAdvice(_allowQueueManagementToUsers, _allowQueueManagementToRoles),
					Order = 20
				});
			// The QueueService wrapper is what WCF hosts; calls then pass through the proxy's
			// advice to the injected implementation.
			return new QueueService((IQueueService)proxyFactory.GetProxy());
		}

		/// <summary>
		/// No pointcut is set on the authorization advisor, so every state service method requires
		/// a user or role from the save-state lists.
		/// </summary>
		private IStateService MakeStateService()
		{
			var proxyFactory = new ProxyFactory(_stateService);
			proxyFactory.AddAdvisor(new DefaultPointcutAdvisor
			{
				Advice = new DefaultLogging("StateService"),
				Order = 10
			});
			proxyFactory.AddAdvisor(new DefaultPointcutAdvisor
			{
				Advice = new AuthorizationAdvice(_allowSaveStateToUsers, _allowSaveStateToRoles),
				Order = 20
			});
			return new StateService((IStateService)proxyFactory.GetProxy());
		}

		/// <summary>
		/// Reads every child of /Processors, using offset 0 and a count of long.MaxValue to take
		/// all of them. Entries that are not Processor objects are skipped by OfType. Each
		/// processor is contacted in parallel, and its errors are only traced, so one unreachable
		/// processor does not stop the others.
		/// </summary>
		private void NotifyProcessorsOnStartup()
		{
			Log.Trace("Notifying processors on the directory startup.");
			IList<DirectoryEntry> processors;
			// The override lasts only for this statement, so only the directory read runs as
			// Administrator.
			using (new AuthorizationOverride("Administrator"))
				processors = _directory.GetChildren("/Processors", DirectoryEntryTypes.Processor, SortProperty.Default, SortOrder.Asc, 0, long.MaxValue);
			processors.OfType<Processor>().AsParallel().ForAll(processor =>
			{
				IProcessor iprocessor;
				try
				{
					iprocessor = DirectoryUtil.GetService<IProcessor>(processor, "processor");
				}
				catch (Exception ex)
				{
					Log.Trace(() => string.Format("Failed to obtain service interface of the processor {0}.\n{1}", processor.Name, ex));
					return;
				}
				// A processor with no service interface is silently skipped.
				if (iprocessor != null)
					try
					{
						Log.Trace(() => string.Format("Notifying {0} on startup.", processor.Name));
						iprocessor.CheckPendingProcesses();
					}
					catch (Exception ex)
					{
						Log.Trace(() => string.Format("Failed to notify the processor {0} on startup.\n{1}", processor.Name, ex));
					}
			});
		}

		#region Windows Component Designer generated code

		private IContainer components;

		protected override void Dispose(bool disposing)
		{
			if (disposing && (components != null))
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		/// <summary>
		/// Sets the name the service runs under.
		/// </summary>
		private void InitializeComponent()
		{
			this.ServiceName = "Flower.Services.Host";
		}
		#endregion
	}
}
