/*
 * Wraps calls on a proxy so that each one is forwarded to a service object fetched by path from
 * the Flower client, and fetches that object again once a fixed interval has passed. The object
 * and its expiry time are kept on the interceptor and shared by every call made through it.
 */
using System;
using System.Reflection;
using AopAlliance.Intercept;
using Flower.Logging;
using Flower.Workflow;

namespace Flower.Client
{
    internal class AutorefreshingProxyInterceptor : IMethodInterceptor
    {
        private static readonly Log Log = LogManager.CreateLog(typeof(AutorefreshingProxyInterceptor).Name);

        private readonly IFlowerClient _flowerClient;

        private readonly TimeSpan _expirationInterval;
        private readonly string _servicePath;

        private object _service;
        private DateTime _expiresAt;

        public AutorefreshingProxyInterceptor(IFlowerClient flowerClient, string servicePath, TimeSpan expirationInterval)
        {
            _flowerClient = flowerClient;
            _servicePath = servicePath;
            _expirationInterval = expirationInterval;
            // Setting the expiry to the creation time means the first Invoke always fetches the
            // service before it forwards anything.
            _expiresAt = DateTime.Now;
        }

        public object Invoke(IMethodInvocation invocation)
        {
            var now = DateTime.Now;
            if (now >= _expiresAt)
            {
                Log.Trace(() => $"Service {_servicePath} has been expired and needs to be refreshed.");
                _service = _flowerClient.GetService<object>(_servicePath);
                // The expiry is measured from the moment of the refresh. For example, a 5-minute
                // interval refreshed at 10:00 lasts until 10:05.
                _expiresAt = now + _expirationInterval;
            }
            try
            {
                return invocation.Method.Invoke(_service, invocation.Arguments);
            }
            catch (TargetInvocationException ex)
            {
                // Reflection wraps any exception the service throws, so the inner exception is
                // thrown instead and callers see the service's own error type.
                throw ex.InnerException;
            }
        }
    }
}
