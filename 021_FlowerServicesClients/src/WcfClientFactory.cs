using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using Spring.Aop;
using Spring.Aop.Framework;

namespace Flower.Services.Clients
{
	/// <summary>
	/// Creates proxies for services and wraps them with a 
	/// <see cref="WcfClientInterceptor{TSvc}"/> instance.
	/// </summary>
	/// <typeparam name="TSvc">The service contract type.</typeparam>
	public class WcfClientFactory<TSvc>
		where TSvc : class
	{
		/// <summary>
		/// When null, Wrap returns proxies without extra advice.
		/// </summary>
		readonly IList<IAdvisor> _advisors;
		/// <summary>
		/// When null, endpoints keep only the behaviors from configuration or binding.
		/// </summary>
		readonly IList<IEndpointBehavior> _behaviors;

		/// <summary>
		/// Constructor for <see cref="WcfClientFactory{TSvc}"/>
		/// </summary>
		public WcfClientFactory()
		{
			_advisors = null;
			_behaviors = null;
		}

		/// <summary>
		/// Constructor that accepts list of <see cref="IAdvisor"/>s.
		/// </summary>
		/// <param name="advisors">The advisors list.</param>
		/// <param name="behaviors">The behaviors list.</param>
		public WcfClientFactory(IList<IAdvisor> advisors, IList<IEndpointBehavior> behaviors)
		{
			_advisors = advisors;
			_behaviors = behaviors;
		}

		/// <summary>
		/// Creates a client for a service represented by the provided endpoint name defined in configuration.
		/// </summary>
		/// <param name="endpointConfigurationName">The name of the endpoint in configuration file.</param>
		/// <returns>A proxy that implements <see cref="TSvc"/> contract.</returns>
		public TSvc Create(string endpointConfigurationName)
		{
			if (endpointConfigurationName == null)
			{
				throw new ArgumentNullException("endpointConfigurationName");
			}

			// Passes a factory rather than a client, so a new WcfClient is built for every call
			// and closed after it.
			return CreateProxy(() => new WcfClient<TSvc>(endpointConfigurationName));
		}

		/// <summary>
		/// Creates a WCF client for the service instance represented by the specified endpoint config name 
		/// and address.
		/// </summary>
		/// <param name="endpointConfigurationName">The name of the endpoint in a configuration file.</param>
		/// <param name="remoteAddress">The endpoint's address as a <see cref="string"/>.</param>
		/// <returns>A proxy that implements <see cref="TSvc"/> contract.</returns>
		public TSvc Create(string endpointConfigurationName, string remoteAddress)
		{
			if (endpointConfigurationName == null)
			{
				throw new ArgumentNullException("endpointConfigurationName");
			}

			if (remoteAddress == null)
			{
				throw new ArgumentNullException("remoteAddress");
			}

			return CreateProxy(() => new WcfClient<TSvc>(endpointConfigurationName, remoteAddress));
		}

		/// <summary>
		/// Creates a WCF client for the service instance represented by the specified endpoint 
		/// configuration name and the <see cref="EndpointAddress"/> instance.
		/// </summary>
		/// <param name="endpointConfigurationName">The name of the endpoint in a configuration file.</param>
		/// <param name="remoteAddress">The endpoint's address as a <see cref="EndpointAddress"/>.</param>
		/// <returns>A proxy that implements <see cref="TSvc"/> contract.</returns>
		public TSvc Create(string endpointConfigurationName, EndpointAddress remoteAddress)
		{
			if (endpointConfigurationName == null)
			{
				throw new ArgumentNullException("endpointConfigurationName");
			}

			if (remoteAddress == null)
			{
				throw new ArgumentNullException("remoteAddress");
			}

			return CreateProxy(() => new WcfClient<TSvc>(endpointConfigurationName, remoteAddress));
		}

		/// <summary>
		/// Creates a WCF client for the service instance represented by the specified binding and
		/// <see cref="EndpointAddress"/> instance.
		/// </summary>
		/// <param name="binding">A binding object</param>
		/// <param name="remoteAddress">The endpoint's address as a <see cref="string"/>.</param>
		/// <returns>A proxy that implements <see cref="TSvc"/> contract.</returns>
		public TSvc Create(Binding binding, string remoteAddress)
		{
			if (binding == null)
			{
				throw new ArgumentNullException("binding");
			}

			if (remoteAddress == null)
			{
				throw new ArgumentNullException("remoteAddress");
			}

			// The address string is parsed on every call, when the client is created, not here, so
			// a malformed address fails at call time.
			return CreateProxy(() => new WcfClient<TSvc>(binding, new EndpointAddress(remoteAddress)));
		}

		/// <summary>
		/// Creates a WCF client for the service instance represented by the specified binding and
		/// <see cref="EndpointAddress"/> instance.
		/// </summary>
		/// <param name="binding">A binding object</param>
		/// <param name="remoteAddress">The endpoint's address as a <see cref="EndpointAddress"/> instance.</param>
		/// <returns>A proxy that implements <see cref="TSvc"/> contract.</returns>
		public TSvc Create(Binding binding, EndpointAddress remoteAddress)
		{
			if (binding == null)
			{
				throw new ArgumentNullException("binding");
			}

			if (remoteAddress == null)
			{
				throw new ArgumentNullException("remoteAddress");
			}

			return CreateProxy(() => new WcfClient<TSvc>(binding, remoteAddress));
		}

		/// <summary>
		/// Creates a client based on a list og specified service proxy instances
		/// that will act as a load-balancer between service endpoints.
		/// </summary>
		/// <param name="clients">List of service proxies.</param>
		/// <returns>Client of the services.</returns>
		public TSvc CreateBalancingClient(IList<TSvc> clients)
		{
			if (clients == null)
			{
				throw new ArgumentNullException("clients");
			}

			if (clients.Count == 0)
			{
				throw new ArgumentException("Clients list must not be empty.");
			}

			// The clients are usually proxies made by Create, so each balanced call still opens
			// and closes its own connection.
			return (TSvc)Wrap(new ProxyFactory(typeof(TSvc), new BalancingInterceptor<TSvc>(clients)).GetProxy());
		}

		/// <summary>
		/// Creates a client based on a list og specified service proxy instances
		/// that will fail over to the next service when a call fails.
		/// </summary>
		/// <param name="clients">List of service proxies.</param>
		/// <returns>Client of the services.</returns>
		public TSvc CreateFailoverClient(IList<TSvc> clients)
		{
			if (clients == null)
			{
				throw new ArgumentNullException("clients");
			}

			if (clients.Count == 0)
			{
				throw new ArgumentException("Clients list must not be empty.");
			}

			return (TSvc)Wrap(new ProxyFactory(typeof(TSvc), new FailoverInterceptor<TSvc>(clients)).GetProxy());
		}

		/// <summary>
		/// Creates a client based on a list og specified service proxy instances
		/// that will route calls to multiple services at once.
		/// </summary>
		/// <param name="clients">List of service proxies.</param>
		/// <returns>Client of the services.</returns>
		public TSvc CreateBroadcastClient(IList<TSvc> clients)
		{
			if (clients == null)
			{
				throw new ArgumentNullException("clients");
			}

			if (clients.Count == 0)
			{
				throw new ArgumentException("Clients list must not be empty.");
			}

			return (TSvc)Wrap(new ProxyFactory(typeof(TSvc), new BroadcastInterceptor<TSvc>(clients)).GetProxy());
		}

        /// <summary>
        /// IList overloads serve the non-generic factory, which calls them dynamically. They return
        /// object because the caller's type is only known at run time.
        /// </summary>
        internal object CreateBalancingClientDynamic(IList clients)
        {
            if (clients == null)
            {
                throw new ArgumentNullException("clients");
            }

            if (clients.Count == 0)
            {
                throw new ArgumentException("Clients list must not be empty.");
            }

            // Each element is cast to TSvc when the interceptor is built, so a wrong element type
            // fails here with InvalidCastException.
            return Wrap(new ProxyFactory(typeof(TSvc), new BalancingInterceptor<TSvc>(clients)).GetProxy());
        }

        internal object CreateFailoverClientDynamic(IList clients)
        {
            if (clients == null)
            {
                throw new ArgumentNullException("clients");
            }

            if (clients.Count == 0)
            {
                throw new ArgumentException("Clients list must not be empty.");
            }

            return Wrap(new ProxyFactory(typeof(TSvc), new FailoverInterceptor<TSvc>(clients)).GetProxy());
        }

        internal object CreateBroadcastClientDynamic(IList clients)
        {
            if (clients == null)
            {
                throw new ArgumentNullException("clients");
            }

            if (clients.Count == 0)
            {
                throw new ArgumentException("Clients list must not be empty.");
            }

            return Wrap(new ProxyFactory(typeof(TSvc), new BroadcastInterceptor<TSvc>(clients)).GetProxy());
        }

        #region Private methods

		/// <summary>
		/// Shared method for all proxy creation.
		/// </summary>
		/// <param name="createClient">Function that creates the WCF client for each call.</param>
		/// <returns>A proxy that implements the service contract.</returns>
		private TSvc CreateProxy(Func<WcfClient<TSvc>> createClient)
		{
			// The inner proxy routes every contract call through WcfClientInterceptor. Wrap then
			// layers the configured advisors around it.
			return (TSvc)Wrap(new ProxyFactory(typeof(TSvc), new WcfClientInterceptor<TSvc>(createClient, _behaviors)).GetProxy());
		}

		/// <summary>
		/// Advisors go on an outer proxy, so they run before any balancing, failover or per-call
		/// client logic.
		/// </summary>
		private object Wrap(object service)
		{
			if (_advisors != null)
			{
				var proxyFactory = new ProxyFactory(service);

				foreach (var advisor in _advisors)
				{
					proxyFactory.AddAdvisor(advisor);
				}

				return proxyFactory.GetProxy();
			}

			return service;
		}

		#endregion
	}

	/// <summary>
	/// Non-generic implementation of a WCF client factory, designed to be used from Spring.NET.
	/// </summary>
	public class WcfClientFactory
	{
		/// <summary>
		/// Lazy defers building the generic factory until first use. This lets Spring set Contract,
		/// Advisors and Behaviors as properties after construction. After the first use, later
		/// property changes have no effect.
		/// </summary>
		private readonly Lazy<dynamic> _factory;

		/// <summary>
		/// An assembly-qualified type name, as Type.GetType expects. Types outside mscorlib or this
		/// assembly are not found without the assembly part.
		/// </summary>
		public string Contract { get; set; }

		public IList Advisors { get; set; }

		public IList Behaviors { get; set; }

		public WcfClientFactory()
		{
			_factory = new Lazy<dynamic>(CreateFactory);
		}

		private object CreateFactory()
		{
			if (Contract == null)
			{
				throw new TypeLoadException("Contract is not specified.");
			}

			// Type.GetType returns null instead of throwing when the type is missing, hence the
			// explicit check.
			var contractType = Type.GetType(Contract);
			if (contractType == null)
			{
				throw new TypeLoadException(string.Format("Failed to load type {0}. Type not found.", Contract));
			}

			var factoryType = typeof(WcfClientFactory<>);
			var concreteType = factoryType.MakeGenericType(contractType);

			// Selects the two-list constructor; the arrays built below satisfy both IList
			// parameter types.
			var constructor = concreteType.GetConstructor(new[] { typeof(IList<IAdvisor>), typeof(IList<IEndpointBehavior>) });
			// Casting the elements fails with InvalidCastException if a configured entry is not an
			// advisor or a behavior.
			return constructor.Invoke(new object[]
				{
					Advisors != null
						? Advisors.Cast<IAdvisor>().ToArray()
						: null,

					Behaviors != null
						? Behaviors.Cast<IEndpointBehavior>().ToArray()
						: null
				});
		}

		/// <summary>
		/// Creates a client for a service represented by the provided endpoint name defined in configuration.
		/// </summary>
		/// <param name="endpointConfigurationName">The name of the endpoint in configuration file.</param>
		/// <returns>A proxy that implements <see cref="object"/> contract.</returns>
		public object Create(string endpointConfigurationName)
		{
			// The call binds at run time. The generic factory's null checks and exceptions pass
			// straight through, and the result is a TSvc proxy typed as object.
			return _factory.Value.Create(endpointConfigurationName);
		}

		/// <summary>
		/// Creates a WCF client for the service instance represented by the specified endpoint config name 
		/// and address.
		/// </summary>
		/// <param name="endpointConfigurationName">The name of the endpoint in a configuration file.</param>
		/// <param name="remoteAddress">The endpoint's address as a <see cref="string"/>.</param>
		/// <returns>A proxy that implements <see cref="Object"/> contract.</returns>
		public object Create(string endpointConfigurationName, string remoteAddress)
		{
			return _factory.Value.Create(endpointConfigurationName, remoteAddress);
		}

		/// <summary>
		/// Creates a WCF client for the service instance represented by the specified endpoint 
		/// configuration name and the <see cref="EndpointAddress"/> instance.
		/// </summary>
		/// <param name="endpointConfigurationName">The name of the endpoint in a configuration file.</param>
		/// <param name="remoteAddress">The endpoint's address as a <see cref="EndpointAddress"/>.</param>
		/// <returns>A proxy that implements <see cref="Object"/> contract.</returns>
		public object Create(string endpointConfigurationName, EndpointAddress remoteAddress)
		{
			return _factory.Value.Create(endpointConfigurationName, remoteAddress);
		}

		/// <summary>
		/// Creates a WCF client for the service instance represented by the specified binding and
		/// <see cref="EndpointAddress"/> instance.
		/// </summary>
		/// <param name="binding">A binding object</param>
		/// <param name="remoteAddress">The endpoint's address as a <see cref="string"/>.</param>
		/// <returns>A proxy that implements <see cref="object"/> contract.</returns>
		public object Create(Binding binding, string remoteAddress)
		{
			return _factory.Value.Create(binding, remoteAddress);
		}

		/// <summary>
		/// Creates a WCF client for the service instance represented by the specified binding and
		/// <see cref="EndpointAddress"/> instance.
		/// </summary>
		/// <param name="binding">A binding object</param>
		/// <param name="remoteAddress">The endpoint's address as a <see cref="EndpointAddress"/> instance.</param>
		/// <returns>A proxy that implements <see cref="object"/> contract.</returns>
		public object Create(Binding binding, EndpointAddress remoteAddress)
		{
			return _factory.Value.Create(binding, remoteAddress);
		}

		/// <summary>
		/// Creates a client based on a list og specified service proxy instances
		/// that will act as a load-balancer between service endpoints.
		/// </summary>
		/// <param name="clients">List of service proxies.</param>
		/// <returns>Client of the services.</returns>
		public object CreateBalancingClient(IList clients)
		{
			// The internal IList overload is needed here: dynamic dispatch cannot turn a
			// non-generic IList into IList<TSvc>.
			return _factory.Value.CreateBalancingClientDynamic(clients);
		}

		/// <summary>
		/// Creates a client based on a list og specified service proxy instances
		/// that will fail over to the next service when a call fails.
		/// </summary>
		/// <param name="clients">List of service proxies.</param>
		/// <returns>Client of the services.</returns>
		public object CreateFailoverClient(IList clients)
		{
			return _factory.Value.CreateFailoverClientDynamic(clients);
		}

		/// <summary>
		/// Creates a client based on a list of specified service proxy instances
		/// that will route calls to multiple services at once.
		/// </summary>
		/// <param name="clients">List of service proxies.</param>
		/// <returns>Client of the services.</returns>
		public object CreateBroadcastClient(IList clients)
		{
			return _factory.Value.CreateBroadcastClientDynamic(clients);
		}
	}
}
