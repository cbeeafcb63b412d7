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

		private static readonly TimeSpan OpenWait = TimeSpan.FromSeconds(10);
		private const int OpenTries = 3;

		public WcfClientInterceptor(Func<WcfClient<TSvc>> createClient, IList<IEndpointBehavior> behaviors)
		{
			_createClient = createClient;
			_behaviors = behaviors;
		}

		public object Invoke(IMethodInvocation invocation)
		{
			return Invoke(invocation, 1);
		}

		private object Invoke(IMethodInvocation invocation, int tries)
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

				// Mono's net.tcp listener can leave an accepted connection unread, and the open then
				// waits for ever, or drop it, and the open fails: an open that has not ended within
				// OpenWait is aborted, and after a failed open (nothing has been sent yet) the call
				// goes to a new client; the last one ends with the open's own error.
				try
				{
					client.Open(OpenWait);
				}
				catch (WcfClientException) when (tries < OpenTries)
				{
					return Invoke(invocation, tries + 1);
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
