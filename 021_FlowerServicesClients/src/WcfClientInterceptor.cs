using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.ServiceModel;
using AopAlliance.Intercept;
using System.ServiceModel.Description;

namespace Flower.Services.Clients
{
	/// <summary>
	/// Interceptor that represents a proxy for a WCF service client that intercepts any
	/// method call, wrapped in a WCF service client.
	/// </summary>
	/// <typeparam name="TSvc">The type of service to wrap.</typeparam>
	internal class WcfClientInterceptor<TSvc> : IMethodInterceptor
		where TSvc : class
	{
		private readonly Func<WcfClient<TSvc>> _createClient;
		private readonly IList<IEndpointBehavior> _behaviors;

		public WcfClientInterceptor(Func<WcfClient<TSvc>> createClient, IList<IEndpointBehavior> behaviors)
		{
			_createClient = createClient;
			_behaviors = behaviors;
		}

		public object Invoke(IMethodInvocation invocation)
		{
			// A new client per call means no channel is shared between calls or threads.
			var client = _createClient();

			try
			{
				// Behaviors are added to each new client's endpoint, so the same behavior
				// instances are shared by all clients.
				if (_behaviors != null)
				{
					foreach (var behavior in _behaviors)
					{
						client.Endpoint.EndpointBehaviors.Add(behavior);
					}
				}

				var result = client.InvokeChannel(invocation);

				// Handle returned tasks (async/await implementation)
				var taskResult = result as Task;
				if (taskResult != null)
				{
					// For async methods the channel must stay open until the task ends. Closing
					// now would cancel the pending call, so closing is deferred to the
					// continuation.
					taskResult.ContinueWith(t => CloseClient(client));
				}
				else
				{
					CloseClient(client);
				}

				return result;
			}

			catch (Exception)
			{
				// Closes on every failure, including behavior setup, so failed calls do not leak
				// channels.
				CloseClient(client);
				throw;
			}
		}

		private static void CloseClient(WcfClient<TSvc> client)
		{
			try
			{
				// Close does a graceful shutdown and can throw if the channel is faulted. Abort
				// then releases it without throwing.
				client.Close();
			}

			catch (Exception)
			{
				client.Abort();
			}
		}
	}
}
