/*
 * Starts and stops one WCF service host whose settings are fetched through a Flower client. Start
 * loads the client from a Spring XML context and reads the host configuration stored under the
 * given path. It then builds the host in one of two ways: around one ready service object,
 * initialized once, or around a service type. For a service type, the nested InstanceProvider
 * creates an instance for each request and is attached to every endpoint through
 * InstanceProviderBehavior. InstanceProvider calls methods marked with InitAttribute after
 * creation and ReleaseAttribute methods on release. Stop relies on the host built by Start: it
 * releases the singleton, if there is one, and closes the host.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.ServiceModel.Dispatcher;
using Flower.Client;
using Flower.Logging;
using Flower.Workflow;
using Spring.Context;
using Spring.Context.Support;
using Spring.Objects.Factory;

namespace Flower.Services.Host
{
    /// <summary>
    /// Start reports success as a boolean, so callers learn of a failure from the return value
    /// rather than from an exception.
    /// </summary>
    internal interface IServiceHostManager
    {
        bool Start(string configurationPath);
        void Stop();
    }

    /// <summary>
    /// Derives from MarshalByRefObject so that calls from another application domain reach this
    /// instance through a proxy rather than through a copy.
    /// </summary>
    internal class ServiceHostManager : MarshalByRefObject,
                                        IServiceHostManager
    {
        private static readonly Log Log = LogManager.CreateLog(typeof(ServiceHostManager).Name);

        /// <summary>
        /// Kept only so that Stop can name the configuration in its error log.
        /// </summary>
        private string _configurationPath;
        private ServiceHost _serviceHost;
        private IFlowerClient _flowerClient;

        /// <summary>
        /// Set only when the configuration supplies a ready service object; Stop checks it to
        /// decide whether release methods must run.
        /// </summary>
        private object _singletonInstance;

        public bool Start(string configurationPath)
        {
            try
            {
                _configurationPath = configurationPath;

                // The Spring context file is read from the application's base directory and does
                // not depend on configurationPath; it must define an object named flowerClient.
                IApplicationContext context = new XmlApplicationContext(AppDomain.CurrentDomain.BaseDirectory + "\\Flower.Services.Host.config");

                try
                {
                    // The as cast turns an object of the wrong type into null, which is handled
                    // just below; an undefined name raises the exception caught next.
                    _flowerClient = context.GetObject("flowerClient") as IFlowerClient;

                    if (_flowerClient == null)
                    {
                        Log.Error("An object 'flowerClient' doesn't implement " + typeof(IFlowerClient).Name + ".");
                        return false;
                    }
                }
                catch (NoSuchObjectDefinitionException)
                {
                    Log.Error("An object 'flowerClient' is not defined in Flower.Services.Host.config.");
                    return false;
                }

                // The client is used through its IServicesProvider side to look up the host
                // configuration stored under configurationPath.
                IServicesProvider servicesProvider = _flowerClient;

                ServiceHostConfiguration configuration = servicesProvider.GetService<ServiceHostConfiguration>(configurationPath);

                // At least one of Service or ServiceType must be set; when both are set, the
                // branch below uses Service and ignores ServiceType.
                if (configuration.Service == null && configuration.ServiceType == null)
                {
                    Log.Error(string.Format("Service host configuration {0} has neither service nor service type defined.", configurationPath));
                    return false;
                }

                if (configuration.Endpoints == null || configuration.Endpoints.Count == 0)
                {
                    Log.Error(string.Format("Service host configuration {0} has no endpoints defined.", configurationPath));
                    return false;
                }

                // Base addresses are optional, and each entry is parsed as a Uri, so a malformed
                // string throws and lands in the outer catch, making Start return false.
                Uri[] baseAddresses = configuration.BaseAddresses != null
                                          ? configuration.BaseAddresses.Cast<string>().Select(uri => new Uri(uri)).ToArray()
                                          : new Uri[0];

                // A supplied service object becomes the host's only instance, and its Init methods
                // run once, here, before the host exists.
                if (configuration.Service != null)
                {
                    var instanceProvider = new InstanceProvider(_flowerClient);

                    _singletonInstance = instanceProvider.InitService(configuration.Service);

                    _serviceHost = new ServiceHost(_singletonInstance, baseAddresses);
                }
                else
                {
                    // Type.GetType returns null rather than throwing when the name cannot be
                    // resolved, which is why the null check follows.
                    Type serviceType = Type.GetType(configuration.ServiceType);

                    if (serviceType == null)
                    {
                        Log.Error(string.Format("Failed to load type {0}. Type not found.", configuration.ServiceType));
                        return false;
                    }
                    // The parameterless constructor is required because
                    // InstanceProvider.GetInstanceByType creates every instance through it.
                    if (serviceType.GetConstructor(new Type[] {}) == null)
                    {
                        Log.Error(string.Format("The type {0} cannot be used as a service implementation because it has no parameterless constructor.", configuration.ServiceType));
                        return false;
                    }

                    _serviceHost = new ServiceHost(serviceType, baseAddresses);
                }

                if (configuration.Behaviors != null)
                {
                    foreach (IServiceBehavior behavior in configuration.Behaviors)
                    {
                        _serviceHost.Description.Behaviors.Add(behavior);
                    }
                }

                // The index only labels endpoints in log messages, and it advances before
                // validation so that skipped endpoints keep their position; for example, the third
                // configured endpoint is always reported as 2.
                int endpointIndex = 0;
                foreach (ServiceEndpointConfiguration endpointConfiguration in configuration.Endpoints)
                {
                    int currentIndex = endpointIndex++;

                    // An incomplete endpoint is logged and skipped without failing Start, so Open
                    // still runs with whatever endpoints passed these checks.
                    if (String.IsNullOrEmpty(endpointConfiguration.Contract))
                    {
                        Log.Error(string.Format("Endpoint {0} of the service host configuration {1} has no contract defined.", currentIndex, configurationPath));
                        continue;
                    }
                    if (endpointConfiguration.Binding == null)
                    {
                        Log.Error(string.Format("Endpoint {0} of the service host configuration {1} has no binding defined.", currentIndex, configurationPath));
                        continue;
                    }
                    if (String.IsNullOrEmpty(endpointConfiguration.Address))
                    {
                        Log.Error(string.Format("Endpoint {0} of the service host configuration {1} has no address defined.", currentIndex, configurationPath));
                        continue;
                    }

                    // When ListenUri is set, the host listens there while Address remains the
                    // address the endpoint is known by.
                    ServiceEndpoint endpoint = _serviceHost.AddServiceEndpoint
                    (
                        endpointConfiguration.Contract,
                        endpointConfiguration.Binding,
                        endpointConfiguration.Address,
                        endpointConfiguration.ListenUri != null ? new Uri(endpointConfiguration.ListenUri) : null
                    );

                    // Only type-based hosts get the custom instance provider; a singleton host
                    // already has its instance, and Init already ran on it above.
                    if(configuration.Service == null)
                    {
                        endpoint.EndpointBehaviors.Add(new InstanceProviderBehavior(_flowerClient));
                    }

                    if (endpointConfiguration.Behaviors != null)
                    {
                        foreach (IEndpointBehavior behavior in endpointConfiguration.Behaviors)
                        {
                            endpoint.EndpointBehaviors.Add(behavior);
                        }
                    }
                }

                // Opening is the last step, and any exception up to here is logged by the catch
                // below and turned into false.
                _serviceHost.Open();

                return true;
            }
            catch (Exception e)
            {
                Log.Error(String.Format("Failed to start service host {0}.", configurationPath), e);
                return false;
            }
        }

        /// <summary>
        /// Errors from the release methods or from closing are logged and not rethrown, so the
        /// caller cannot tell whether Stop succeeded.
        /// </summary>
        public void Stop()
        {
            try
            {
                // Release methods on the singleton run before the host closes, mirroring the Init
                // call in Start. The host closes even if one of them throws.
                try
                {
                    if(_singletonInstance != null)
                    {
                        // A fresh provider is enough here because a provider holds no state
                        // besides the client.
                        var instanceProvider = new InstanceProvider(_flowerClient);

                        instanceProvider.ReleaseService(_singletonInstance);
                    }
                }
                finally
                {
                    _serviceHost.Close();
                }
            }
            catch (Exception e)
            {
                Log.Error(String.Format("Failed to stop service host {0}.", _configurationPath), e);
            }
        }

        /// <summary>
        /// Creates service instances on behalf of WCF and runs their lifecycle hooks: every
        /// instance method marked with InitAttribute is invoked after construction, and every
        /// method marked with ReleaseAttribute on release.
        /// </summary>
        private class InstanceProvider : IInstanceProvider
        {
            private static readonly Type[] EmptyTypesArray = new Type[0];
            private static readonly object[] EmptyObjectsArray = new object[0];

            private readonly IFlowerClient _flowerClient;

            public InstanceProvider(IFlowerClient flowerClient)
            {
                _flowerClient = flowerClient;
            }

            /// <summary>
            /// Both overloads ignore the message and construct a new object of the host's service
            /// type, so each call yields a freshly initialized instance.
            /// </summary>
            public object GetInstance(InstanceContext instanceContext, Message message)
            {
                return InitService(GetInstanceByType(instanceContext.Host.Description.ServiceType));
            }

            public object GetInstance(InstanceContext instanceContext)
            {
                return InitService(GetInstanceByType(instanceContext.Host.Description.ServiceType));
            }

            /// <summary>
            /// Release hooks run each time WCF hands an instance back.
            /// </summary>
            public void ReleaseInstance(InstanceContext instanceContext, object instance)
            {
                ReleaseService(instance);
            }

            public object GetInstanceByType(Type type)
            {
                // Relies on the parameterless constructor that Start checks for before it builds a
                // type-based host.
                return type.GetConstructor(EmptyTypesArray).Invoke(EmptyObjectsArray);
            }

            public object InitService(object service)
            {
                Type serviceType = service.GetType();

                // Public and non-public instance methods are all searched, and Init methods run in
                // the order reflection returns them.
                foreach (MethodInfo method in serviceType.GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance))
                {
                    if (method.GetCustomAttribute<InitAttribute>() != null)
                    {
                        List<object> parameters = new List<object>();

                        ParameterInfo[] parameterInfos = method.GetParameters();

                        foreach (ParameterInfo parameterInfo in parameterInfos)
                        {
                            // A parameter of type IFlowerClient receives the provider's own
                            // client, with no attribute needed.
                            if (parameterInfo.ParameterType == typeof(IFlowerClient))
                            {
                                parameters.Add(_flowerClient);

                                continue;
                            }

                            ServiceAttribute serviceRefAttribute = parameterInfo.GetCustomAttribute<ServiceAttribute>();

                            if (serviceRefAttribute != null)
                            {
                                // Any other parameter needs ServiceAttribute: its path is resolved
                                // through the client, and the result must be assignable to the
                                // parameter type; for example, a parameter typed IStateService
                                // accepts any object that implements that interface.
                                object targetService = _flowerClient.GetService<object>(serviceRefAttribute.ServicePath);

                                if (parameterInfo.ParameterType.IsAssignableFrom(targetService.GetType()))
                                {
                                    parameters.Add(targetService);
                                }
                                else
                                {
                                    throw new ServicesProviderException(string.Format("Failed to resolve the service {0} for the parameter {1} of the method {2}.{3}. Service doesn't implement the interface requested. The service implements {4}.",
                                                                                      parameterInfo.ParameterType.AssemblyQualifiedName,
                                                                                      parameterInfo.Name,
                                                                                      serviceType.FullName,
                                                                                      method.Name,
                                                                                      string.Join(", ", targetService.GetType().GetInterfaces().Select(it => it.AssemblyQualifiedName))));
                                }
                            }
                            else
                            {
                                // A parameter that has neither the client type nor
                                // ServiceAttribute aborts initialization with an exception, so the
                                // Init methods that have not run yet are skipped.
                                throw new ServicesProviderException(string.Format("Failed to resolve the service {0} for the parameter {1} of the method {2}.{3}. Service path is not specified.",
                                                                      parameterInfo.ParameterType.FullName,
                                                                      parameterInfo.Name,
                                                                      serviceType.FullName,
                                                                      method.Name));
                            }
                        }

                        if (parameterInfos.Length == parameters.Count)
                        {
                            method.Invoke(service, parameters.ToArray());
                        }
                    }
                }

                // Returns the same object so that construction and initialization can be chained,
                // as GetInstance does.
                return service;
            }

            public void ReleaseService(object service)
            {
                Type serviceType = service.GetType();

                foreach (MethodInfo method in serviceType.GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance))
                {
                    if (method.GetCustomAttribute<ReleaseAttribute>() != null)
                    {
                        // A release method that takes parameters is not invoked; a warning is
                        // logged instead, and the remaining methods are still checked.
                        if (method.GetParameters().Length == 0)
                        {
                            method.Invoke(service, new object[0]);
                        }
                        else
                        {
                            Log.Warning(string.Format("Failed to invoke stop method of the service {0}. The method must be parameterless.", serviceType.FullName));
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Installs InstanceProvider on the endpoint's dispatch runtime, so WCF obtains and
        /// releases service instances through it instead of constructing them directly.
        /// </summary>
        private class InstanceProviderBehavior: IEndpointBehavior
        {
            private readonly IFlowerClient _flowerClient;

            public InstanceProviderBehavior(IFlowerClient flowerClient)
            {
                _flowerClient = flowerClient;
            }

            /// <summary>
            /// Left empty because only the dispatch side needs to change.
            /// </summary>
            public void AddBindingParameters(ServiceEndpoint endpoint, BindingParameterCollection bindingParameters)
            {
            }

            public void ApplyClientBehavior(ServiceEndpoint endpoint, ClientRuntime clientRuntime)
            {
            }

            public void ApplyDispatchBehavior(ServiceEndpoint endpoint, EndpointDispatcher endpointDispatcher)
            {
                // Each endpoint gets its own provider, and the providers share only the client.
                endpointDispatcher.DispatchRuntime.InstanceProvider = new InstanceProvider(_flowerClient);
            }

            public void Validate(ServiceEndpoint endpoint)
            {
            }
        }
    }
}
