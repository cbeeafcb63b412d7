/*
 * Sends each intercepted call to every client in list order and returns the last client's result.
 * The first failure stops the loop, so the remaining clients are not called.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

using AopAlliance.Intercept;

namespace Flower.Services.Clients
{
	/// <summary>
	/// Broadcast calls to all WCF client services. Returns the response of the last service.
	/// </summary>
	internal class BroadcastInterceptor<TSvc> : IMethodInterceptor
		where TSvc : class
	{
		private readonly TSvc[] _services;

		public BroadcastInterceptor(IList<TSvc> services)
		{
			_services = services.ToArray();
		}
		public BroadcastInterceptor(IList services)
		{
			_services = services.Cast<TSvc>().ToArray();
		}

		public object Invoke(IMethodInvocation invocation)
		{
			object result = null;

			foreach (var svc in _services)
			{
				try
				{
					result = invocation.Method.Invoke(svc, invocation.Arguments);
				}
				catch (TargetInvocationException tiex)
				{
					if (tiex.InnerException == null)
					{
						throw;
					}

					// Unwraps the reflection wrapper so the caller sees the service's own
					// exception.
					throw tiex.InnerException;
				}
			}

			return result;
		}
	}
}
