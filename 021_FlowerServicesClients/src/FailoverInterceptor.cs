using System.Linq;
using System.Reflection;
using System.Collections.Generic;
using System.Collections;

using AopAlliance.Intercept;

namespace Flower.Services.Clients
{
	/// <summary>
	/// Perform failover calls to WCF service clients.
	/// </summary>
	/// <typeparam name="TSvc">The type of the service being wrapped.</typeparam>
	internal class FailoverInterceptor<TSvc> : IMethodInterceptor
		where TSvc : class
	{
		private readonly TSvc[] _services;

		public FailoverInterceptor(IList<TSvc> services)
		{
			_services = services.ToArray();
		}
		public FailoverInterceptor(IList services)
		{
			_services = services.Cast<TSvc>().ToArray();
		}

		public object Invoke(IMethodInvocation invocation)
		{
			// Always starts from the first endpoint, so endpoints later in the list act only as
			// backups.
			var index = 0;

			while (true)
			{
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

					// Only WcfClientException counts as a connection failure that can be retried
					// on the next endpoint. Other exceptions propagate at once.
					var wcfex = tiex.InnerException as WcfClientException;

					if (wcfex == null)
					{
						throw;
					}

					// Rethrow FaultException if thrown
					if (wcfex.InnerException is System.ServiceModel.FaultException)
					{
						// A fault is the service's own answer, so failing over would repeat it
						// rather than recover.
						throw wcfex;
					}

					// Stops after the last endpoint and surfaces that endpoint's failure; earlier
					// failures are dropped.
					if (index + 1 < _services.Length)
					{
						index++;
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
