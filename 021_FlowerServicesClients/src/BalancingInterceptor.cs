/*
 * Spreads intercepted calls over a fixed set of service clients in round-robin order by invoking
 * the method through reflection. A shared counter picks the starting client, and a
 * WcfClientException that does not wrap a FaultException moves the call to the next client, trying
 * each client at most once.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;

using AopAlliance.Intercept;

namespace Flower.Services.Clients
{
	/// <summary>
	/// Perform load-balanced calls to WCF service clients.
	/// </summary>
	/// <typeparam name="TSvc">The type of the service being wrapped.</typeparam>
	internal class BalancingInterceptor<TSvc> : IMethodInterceptor
		where TSvc : class
	{
		private readonly TSvc[] _services;

		private long _counter;

		public BalancingInterceptor(IList<TSvc> services)
		{
			_services = services.ToArray();
		}
		public BalancingInterceptor(IList services)
		{
			_services = services.Cast<TSvc>().ToArray();
		}

		public object Invoke(IMethodInvocation invocation)
		{
			// The counter's first increment gives 1, so with three clients successive calls start
			// at indexes 1, 2, 0, 1.
			var index = Interlocked.Increment(ref _counter) % _services.Length;

			var loops = 0;

			while (true)
			{
				loops++;

				try
				{
					return invocation.Method.Invoke(_services[index], invocation.Arguments);
				}
				catch (TargetInvocationException tiex)
				{
					if (tiex.InnerException == null)
					{
						throw;
					}

					var wcfex = tiex.InnerException as WcfClientException;

					if (wcfex == null)
					{
						throw;
					}

					// Rethrow FaultException if thrown
					if (wcfex.InnerException is System.ServiceModel.FaultException)
					{
						throw wcfex;
					}

					// With three clients, a call starting at 2 tries 2, 0, 1, then throws.
					if (loops < _services.Length)
					{
						index = (index + 1) % _services.Length;
					}
					else
					{
						// Finally, rethrow WcfClientException if reached end
						throw wcfex;
					}
				}
			}
		}
	}
}
