using System;
using System.ServiceModel;
using System.Threading;

// ReSharper disable CheckNamespace
namespace Flower.Services
{
    /// <summary>
    /// Simplified WCF client.
    /// </summary>
    /// <typeparam name="T">Service interface.</typeparam>
    public class WcfClient<T> where T : class
    {
        /// <summary>
        /// Private proxy that only exposes Channel through Exec and Eval, so every call goes
        /// through the outer open-and-close wrapper.
        /// </summary>
        private class Client : ClientBase<T>
        {
            public Client() { }
            public Client(string endpointConfigurationName) : base(endpointConfigurationName) { }
            public Client(string endpointConfigurationName, string remoteAddress) : base(endpointConfigurationName, remoteAddress) { }
            public Client(string endpointConfigurationName, EndpointAddress remoteAddress) : base(endpointConfigurationName, remoteAddress) { }
            public Client(System.ServiceModel.Channels.Binding binding, EndpointAddress remoteAddress) : base(binding, remoteAddress) { }

            public void Exec(Action<T> action)
            {
                action(Channel);
            }
            public TResult Eval<TResult>(Func<T, TResult> func)
            {
                return func(Channel);
            }
        }

        /// <summary>
        /// Stores how to build a proxy rather than a proxy, so each call gets a fresh channel and a
        /// faulted one is never reused.
        /// </summary>
        private readonly Func<Client> _createClient;

        private static readonly TimeSpan OpenWait = TimeSpan.FromSeconds(10);
        private const int OpenTries = 3;

        public WcfClient()
        {
            _createClient = () => new Client();
        }
        public WcfClient(string endpointConfigurationName)
        {
            _createClient = () => new Client(endpointConfigurationName);
        }
        public WcfClient(string endpointConfigurationName, string remoteAddress)
        {
            _createClient = () => new Client(endpointConfigurationName, remoteAddress);
        }
        public WcfClient(string endpointConfigurationName, EndpointAddress remoteAddress)
        {
            _createClient = () => new Client(endpointConfigurationName, remoteAddress);
        }
        public WcfClient(System.ServiceModel.Channels.Binding binding, EndpointAddress remoteAddress)
        {
            _createClient = () => new Client(binding, remoteAddress);
        }

        /// <summary>
        /// Opens the proxy's channel. Mono's net.tcp listener can leave an accepted connection
        /// unread, and the open then waits for ever, or drop it, and the open fails: an open that
        /// has not ended within OpenWait is aborted, and a failed open is made again on a new
        /// proxy (nothing has been sent yet); the last one ends with its own error. The wait is a
        /// registered wait on an event that the end of the open sets, not a Timer: Mono's timer
        /// scheduler thread and a Timer's constructor or Dispose can lock each other out.
        /// </summary>
        private void Open(ref Client client)
        {
            for (var tries = 1; ; tries++)
            {
                var opening = client;
                var opened = new ManualResetEvent(false);
                ThreadPool.RegisterWaitForSingleObject(opened, (_, timedOut) =>
                {
                    if (timedOut && opening.State == CommunicationState.Opening)
                        opening.Abort();
                }, null, OpenWait, true);
                try
                {
                    client.Open();
                    return;
                }
                catch (Exception) when (tries < OpenTries)
                {
                }
                finally
                {
                    opened.Set();
                }
                client = _createClient();
            }
        }

        public void Exec(Action<T> action)
        {
            // A new proxy per call; nothing is shared between calls, so one failed call cannot
            // poison later ones.
            // Mono's net.tcp channel factory leaves a transaction scope of its own current on open,
            // so the caller's ambient transaction is put back after the call.
            var transaction = System.Transactions.Transaction.Current;
            var client = _createClient();
            try
            {
                Open(ref client);
                client.Exec(action);
            }
            finally
            {
                try
                {
                    // Close can throw when the channel is faulted or the service is unreachable,
                    // which would hide the action's own exception.
                    client.Close();
                }
                catch (Exception)
                {
                    // Abort tears the channel down without talking to the service. On Mono it
                    // makes the channel again when none was made, which sets a transaction of its
                    // own and throws when the service is unreachable, hence the finally below.
                    client.Abort();
                }
                finally
                {
                    System.Transactions.Transaction.Current = transaction;
                }
            }
        }
        public TResult Eval<TResult>(Func<T, TResult> func)
        {
            var transaction = System.Transactions.Transaction.Current;
            var client = _createClient();
            try
            {
                Open(ref client);
                // The result is returned before the finally block closes the proxy, so func must
                // not hand back anything that needs the open channel.
                return client.Eval(func);
            }
            finally
            {
                try
                {
                    client.Close();
                }
                catch (Exception)
                {
                    client.Abort();
                }
                finally
                {
                    System.Transactions.Transaction.Current = transaction;
                }
            }
        }
    }
}
