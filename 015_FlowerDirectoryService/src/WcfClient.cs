/*
 * Runs one call at a time against a WCF service of contract `T`. Each `Exec` or `Eval` builds a
 * new proxy from the factory chosen by the constructor and runs the delegate on its channel. It
 * then closes that proxy, so no proxy is shared between calls.
 */
using System;
using System.ServiceModel;
using System.ServiceModel.Channels;

namespace Flower.Directory.Service
{
    public class WcfClient<T> where T : class
    {
        /// <summary>
        /// `ClientBase&lt;T&gt;.Channel` is protected, so this nested subclass hands it to the
        /// caller's delegate.
        /// </summary>
        private class Client : ClientBase<T>
        {
            public Client()
            {
            }

            public Client(string endpointConfigurationName)
                : base(endpointConfigurationName)
            {
            }

            public Client(string endpointConfigurationName, string remoteAddress)
                : base(endpointConfigurationName, remoteAddress)
            {
            }

            public Client(string endpointConfigurationName, EndpointAddress remoteAddress)
                : base(endpointConfigurationName, remoteAddress)
            {
            }

            public Client(Binding binding, EndpointAddress remoteAddress)
                : base(binding, remoteAddress)
            {
            }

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
        /// This factory is the only state, and it holds the constructor's arguments. Every call
        /// gets a fresh proxy, so a faulted channel never carries over to the next call.
        /// </summary>
        private readonly Func<Client> _createClient;

        public WcfClient()
        {
            this._createClient = () => new Client();
        }

        public WcfClient(string endpointConfigurationName)
        {
            this._createClient = () => new Client(endpointConfigurationName);
        }

        public WcfClient(string endpointConfigurationName, string remoteAddress)
        {
            this._createClient = () => new Client(endpointConfigurationName, remoteAddress);
        }

        public WcfClient(string endpointConfigurationName, EndpointAddress remoteAddress)
        {
            this._createClient = () => new Client(endpointConfigurationName, remoteAddress);
        }

        public WcfClient(Binding binding, EndpointAddress remoteAddress)
        {
            this._createClient = () => new Client(binding, remoteAddress);
        }

        public void Exec(Action<T> action)
        {
            var client = this._createClient();
            // The `finally` runs whether the delegate returns or throws. An exception from the
            // delegate still propagates after cleanup.
            try
            {
                client.Exec(action);
            }
            finally
            {
                // `Close` can throw, for example on a faulted channel. Catching it keeps any
                // exception from the delegate from being replaced.
                try
                {
                    client.Close();
                }
                catch (Exception)
                {
                    // `Abort` drops the channel without a graceful close, so the proxy is still
                    // released when `Close` failed.
                    client.Abort();
                }
            }
        }

        public TResult Eval<TResult>(Func<T, TResult> func)
        {
            var client = this._createClient();
            try
            {
                // The result is computed before the `finally` closes the proxy, so `func` must not
                // return anything that needs the open channel later.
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
            }
        }
    }
}
