using System;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Threading;
using AopAlliance.Intercept;

namespace Flower.Services.Clients
{
	/// <summary>
	/// The client of a service that uses an explicit contract type.
	/// Declares the methods used by the client to invoke the service.
	/// This class is intended for advanced scenarios where the WCF's 
	/// idea of creating a proxy using the <see cref="ChannelFactory{TChannel}"/> factory 
	/// class doesn't quite fit the bill.
	/// </summary>
	/// <typeparam name="TSvc">The type of the service proxy.</typeparam>
	/// <remarks>
	/// <para>
	/// This type inherits all the logic of <see cref="ClientBase{TChannel}"/> but
	/// adds the ability to invoke service methods through the 
	/// <see cref="IMethodInvocation"/> interface.
	/// </para>
	/// </remarks>
	internal class WcfClient<TSvc> : ClientBase<TSvc>
		where TSvc : class
	{
		public WcfClient()
		{
		}
		
		public WcfClient(string endpointConfigurationName)
			:
			base(endpointConfigurationName)
		{
		}

		public WcfClient(string endpointConfigurationName, string remoteAddress)
			:
			base(endpointConfigurationName, remoteAddress)
		{
		}

		public WcfClient(string endpointConfigurationName, EndpointAddress remoteAddress)
			:
			base(endpointConfigurationName, remoteAddress)
		{
		}

		public WcfClient(Binding binding, EndpointAddress remoteAddress)
			:
			base(binding, remoteAddress)
		{
		}

		/// <summary>
		/// Opens the channel, and aborts the open when it has not ended within
		/// <paramref name="wait"/>. The wait is a registered wait on an event that the end of the
		/// open sets, not a Timer, whose scheduler thread can lock Mono's open out. Mono's open, like a
		/// call, replaces Transaction.Current; its error comes out as WcfClientException, as a
		/// call's does.
		/// </summary>
		public void Open(TimeSpan wait)
		{
			var callerTransaction = System.Transactions.Transaction.Current;
			var opened = new ManualResetEvent(false);
			ThreadPool.RegisterWaitForSingleObject(opened, (_, timedOut) =>
			{
				if (timedOut && State == CommunicationState.Opening)
					Abort();
			}, null, wait, true);
			try
			{
				Open();
			}
			catch (Exception ex)
			{
				throw new WcfClientException(ex);
			}
			finally
			{
				opened.Set();
				System.Transactions.Transaction.Current = callerTransaction;
			}
		}

		/// <summary>
		/// Calls the intercepted contract method on this client's channel. Transport exceptions
		/// from the channel come out as WcfClientException, the type the failover and balancing
		/// interceptors look for.
		/// </summary>
		public object InvokeChannel(IMethodInvocation invocation)
		{
			// Mono's net.tcp channel replaces Transaction.Current with one of its own on every call,
			// which breaks the caller's TransactionScope; the caller's transaction is put back.
			var callerTransaction = System.Transactions.Transaction.Current;
			try
			{
				// Method comes from the contract interface, so it can be invoked on Channel, which
				// implements TSvc.
				return invocation.Method.Invoke(Channel, invocation.Arguments);
			}
			catch (System.Reflection.TargetInvocationException tiex)
			{
				// Wrap the inner exception of the target exception
				// and rethrow that
				if (tiex.InnerException != null)
				{
					// Wrapping marks the exception as coming from the channel. The inner exception
					// keeps the original type, including FaultException, so callers can still tell
					// faults apart.
					throw new WcfClientException(tiex.InnerException);
				}

				// Let other exceptions bubble outwards
				throw;
			}
			finally
			{
				if (System.Transactions.Transaction.Current != callerTransaction)
					System.Transactions.Transaction.Current = callerTransaction;
			}
		}
	}
}
