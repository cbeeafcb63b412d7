using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Threading.Tasks;

using Flower.Services;
using Sample.ServiceContracts;

namespace Sample.Services {
    /// <summary>
    /// The sample Echo service: hosted by the services host from the ServiceHostConfiguration in
    /// /Services/Samples/Hosts, and answers each message with the message itself. Each call gets
    /// its own instance, so leaves calling at the same time don't wait on each other.
    /// </summary>
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.PerCall, ConcurrencyMode = ConcurrencyMode.Multiple)]
    public class EchoService : IEchoAsync {
        public string Echo(string message) {
            return message;
        }

        public Task<string> EchoAsync(string message) {
            return Task.FromResult(Echo(message));
        }
    }

    /// <summary>
    /// Client of the Echo service, the object "Echo" of the container /Services/Samples/Clients.
    /// Each call opens a fresh channel; EchoAsync runs the Echo operation on a task, since Mono's
    /// WCF doesn't carry task-based operations. The calls take turns: Mono's net.tcp listener
    /// encodes the replies of all its sessions with one encoder, so two replies written at once
    /// can each carry the other session's dictionary strings, and their callers can't read them
    /// or never get them; the leaves of a processor share this client.
    /// </summary>
    public class EchoClient : IEchoAsync {
        private readonly WcfClient<IEchoAsync> _client;

        public EchoClient(Binding binding, EndpointAddress remoteAddress) {
            _client = new WcfClient<IEchoAsync>(binding, remoteAddress);
        }

        public string Echo(string message) {
            lock (_client) {
                return _client.Eval(svc => svc.Echo(message));
            }
        }

        public Task<string> EchoAsync(string message) {
            return Task.Factory.StartNew(() => Echo(message));
        }
    }
}
