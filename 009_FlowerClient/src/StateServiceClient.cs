using Flower.Services;
using System;
using System.ServiceModel;
using System.ServiceModel.Channels;
using Flower.Services.Data;

namespace Flower.Client
{
    /// <summary>
    ///   Proxy for <see cref="IStateService"/>.
    /// </summary>
    public class StateServiceClient : IStateService
    {
        /// <summary>
        /// All state calls go through this wrapper and, unlike DirectoryClient, errors are passed
        /// through without translation.
        /// </summary>
        private readonly WcfClient<IStateService> _client;

        /// <summary>
        /// Initializes a new instance of the <see cref="StateServiceClient"/>
        /// class.
        /// </summary>
        public StateServiceClient()
        {
            // Uses the default endpoint configuration for IStateService.
            _client = new WcfClient<IStateService>();
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="StateServiceClient"/>
        /// class.
        /// </summary>
        /// <param name="endpointConfigurationName">
        /// Name of the endpoint configuration.
        /// </param>
        public StateServiceClient(string endpointConfigurationName)
        {
            _client = new WcfClient<IStateService>(endpointConfigurationName);
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="StateServiceClient"/>
        /// class.
        /// </summary>
        /// <param name="endpointConfigurationName">
        /// Name of the endpoint configuration.
        /// </param>
        /// <param name="remoteAddress">
        /// The remote address.
        /// </param>
        public StateServiceClient(string endpointConfigurationName,
                                   string remoteAddress)
        {
            // The string address overrides the address of the named endpoint configuration.
            _client = new WcfClient<IStateService>(endpointConfigurationName,
                                                    remoteAddress);
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="StateServiceClient"/>
        /// class.
        /// </summary>
        /// <param name="endpointConfigurationName">
        /// Name of the endpoint configuration.
        /// </param>
        /// <param name="remoteAddress">
        /// The remote address.
        /// </param>
        public StateServiceClient(string endpointConfigurationName,
                                   EndpointAddress remoteAddress)
        {
            // Takes an EndpointAddress instead of a string, so identity and headers can be
            // supplied along with the address.
            _client = new WcfClient<IStateService>(endpointConfigurationName
                                                   , remoteAddress);
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="StateServiceClient"/>
        /// class.
        /// </summary>
        /// <param name="binding">
        /// The binding.
        /// </param>
        /// <param name="remoteAddress">
        /// The remote address.
        /// </param>
        public StateServiceClient(Binding binding,
                                   EndpointAddress remoteAddress)
        {
            // Binding and address are used directly, without reading configuration.
            _client = new WcfClient<IStateService>(binding, remoteAddress);
        }

        /// <summary>
        /// Saves the process state.
        /// </summary>
        /// <param name="pid">The pid.</param>
        /// <param name="state">The state.</param>
        /// <param name="isKeyState">
        /// Whether the state is to be considered a key-state.
        /// </param>
        /// <returns>The unique identifier of the state.</returns>
        public Guid Save(string pid, Blob state, bool isKeyState)
        {
            // The returned Guid identifies this one saved state, not the process; the same pid
            // gets a new id on each save.
            return _client.Eval(
                svc => svc.Save(pid, state, isKeyState));
        }

        /// <summary>
        /// Gets the latest process state with the specified pid.
        /// </summary>
        /// <param name="pid">The pid.</param>
        /// <returns>
        /// The process state if found, otherwise null.
        /// </returns>
        public ProcessState GetLatestState(string pid)
        {
            // Returns null when no state exists for the pid, so callers must handle a missing
            // state.
            return _client.Eval(
                svc => svc.GetLatestState(pid));
        }

        /// <summary>
        /// Marks the latest state with the specified pid as a key-state.
        /// </summary>
        /// <param name="pid">The pid.</param>
        public void MarkLatestStateAsKeyState(string pid)
        {
            // Acts on whichever state is latest when the service runs it, so a Save from another
            // caller in between changes which state gets marked.
            _client.Exec(
                svc => svc.MarkLatestStateAsKeyState(pid));
        }

        /// <summary>
        /// Marks the latest state with the specified pid as a final state.
        /// </summary>
        /// <param name="pid">The pid.</param>
        public void MarkLatestStateAsFinalState(string pid)
        {
            // Like the key-state marking, it targets the latest state at the moment of the call,
            // not a specific state id.
            _client.Exec(
                svc => svc.MarkLatestStateAsFinalState(pid));
        }
    }
}
