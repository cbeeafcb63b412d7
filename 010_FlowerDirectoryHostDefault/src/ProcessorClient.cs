/*
 * Implements IProcessor on the calling side by forwarding each call, with its arguments, to a
 * WcfClient<IProcessor> built once in the constructor; the constructors only choose which endpoint
 * settings that client receives.
 */
using System.ServiceModel;
using System.ServiceModel.Channels;
using Flower.Services;
namespace Flower.Directory.Host.Default
{
    public class ProcessorClient : IProcessor
    {
        /// <summary>
        /// Every constructor sets this and nothing replaces it, so all calls on one instance go
        /// through the same endpoint settings.
        /// </summary>
        private readonly WcfClient<IProcessor> _client;
        
        public ProcessorClient()
        {
            _client = new WcfClient<IProcessor>();
        }
        
        public ProcessorClient(string endpointConfigurationName)
        {
            _client = new WcfClient<IProcessor>(endpointConfigurationName);
        }
        
        public ProcessorClient(string endpointConfigurationName, string remoteAddress)
        {
            _client = new WcfClient<IProcessor>(endpointConfigurationName, remoteAddress);
        }
        
        public ProcessorClient(string endpointConfigurationName, EndpointAddress remoteAddress)
        {
            _client = new WcfClient<IProcessor>(endpointConfigurationName, remoteAddress);
        }
        
        public ProcessorClient(Binding binding, EndpointAddress remoteAddress)
        {
            _client = new WcfClient<IProcessor>(binding, remoteAddress);
        }
        public void CheckPendingProcesses()
        {
            _client.Exec((p) => { p.CheckPendingProcesses(); });
        }
        
        /// <summary>
        /// The lambda captures state and passes it unchanged to the remote IsRunning.
        /// </summary>
        public void IsRunning(bool state)
        {
            _client.Exec((p) => { p.IsRunning(state); });
        }
    }
}
