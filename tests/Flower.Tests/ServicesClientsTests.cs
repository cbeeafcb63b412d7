using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.ServiceModel;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Transactions;
using Flower.Services.Clients;
using Spring.Context;
using Spring.Context.Support;
using Spring.Core.IO;
using Xunit;

namespace Flower.Tests
{
    [ServiceContract]
    public interface IEchoService
    {
        [OperationContract]
        string Echo(string text);
    }

    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single)]
    public class EchoService : IEchoService
    {
        public int Calls;

        public string Echo(string text)
        {
            Interlocked.Increment(ref Calls);
            if (text == "fault")
                throw new FaultException("refused");
            return "echo " + text;
        }
    }

    public class ServicesClientsTests
    {
        internal static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>
        /// Mono's WCF leaves a completed TransactionScope current on the thread that hosts and calls
        /// these services, which would fail every later test run on that thread.
        /// </summary>
        internal static void OnOwnThread(Action action)
        {
            Exception failure = null;
            var thread = new Thread(() => failure = Record.Exception(action));
            thread.Start();
            thread.Join();
            if (failure != null)
                throw failure;
        }

        private static ServiceHost Host(EchoService service, int port)
        {
            var host = new ServiceHost(service, new Uri("http://127.0.0.1:" + port + "/echo"));
            host.AddServiceEndpoint(typeof(IEchoService), new BasicHttpBinding(), "");
            host.Open();
            return host;
        }

        /// <summary>A failover client over two endpoints, made the way a Spring config makes it (the non-generic factory).</summary>
        private static IEchoService FailoverClient(int firstPort, int secondPort)
        {
            var xml = @"<objects xmlns='http://www.springframework.net'>
  <object id='factory' type='Flower.Services.Clients.WcfClientFactory, Flower.Services.Clients'>
    <property name='Contract' value='" + typeof(IEchoService).AssemblyQualifiedName + @"' />
  </object>
  <object id='binding' type='System.ServiceModel.BasicHttpBinding, System.ServiceModel' />
  <object id='echo' factory-object='factory' factory-method='CreateFailoverClient'>
    <constructor-arg>
      <list>
        <object factory-object='factory' factory-method='Create'>
          <constructor-arg ref='binding' /><constructor-arg value='http://127.0.0.1:" + firstPort + @"/echo' />
        </object>
        <object factory-object='factory' factory-method='Create'>
          <constructor-arg ref='binding' /><constructor-arg value='http://127.0.0.1:" + secondPort + @"/echo' />
        </object>
      </list>
    </constructor-arg>
  </object>
</objects>";
            IApplicationContext context = new XmlApplicationContext(new XmlApplicationContextArgs
            {
                ConfigurationResources = new IResource[] { new InputStreamResource(new MemoryStream(Encoding.UTF8.GetBytes(xml)), "test") }
            });
            return (IEchoService)context.GetObject("echo");
        }

        /// <summary>
        /// 001's WcfClient, as the processor calls a service that is gone: Mono's Abort makes the channel
        /// again, which puts a transaction of its own on the thread and throws; the caller's stays current.
        /// </summary>
        [Fact]
        public void FailedCallOfAnUnreachableServiceLeavesTheCallersTransactionCurrent()
        {
            OnOwnThread(() =>
            {
                using (var scope = new TransactionScope())
                {
                    var transaction = Transaction.Current;
                    var client = new Flower.Services.WcfClient<IEchoService>(new NetTcpBinding(SecurityMode.None),
                        new EndpointAddress("net.tcp://127.0.0.1:" + FreePort() + "/echo"));
                    Assert.ThrowsAny<Exception>(() => client.Eval(svc => svc.Echo("hi")));
                    Assert.Same(transaction, Transaction.Current);
                    scope.Complete();
                }
            });
        }

        /// <summary>
        /// A service that takes the connection and never answers the open, as Mono's listener can leave
        /// one: 001's and 021's clients give the open up, try again on new connections and end with an
        /// error instead of waiting for ever.
        /// </summary>
        [Fact]
        public void CallsEndWithAnErrorWhenTheOpenIsNeverAnswered()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var binding = new NetTcpBinding(SecurityMode.None);
            var address = "net.tcp://127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port + "/echo";

            var calls = new[]
            {
                Task.Run(() => Record.Exception(() =>
                    new Flower.Services.WcfClient<IEchoService>(binding, new EndpointAddress(address)).Eval(svc => svc.Echo("hi")))),
                Task.Run(() => Record.Exception(() =>
                    new WcfClientFactory<IEchoService>().Create(binding, address).Echo("hi")))
            };

            Assert.True(Task.WaitAll(calls, TimeSpan.FromSeconds(60)));
            Assert.NotNull(calls[0].Result);
            Assert.IsType<WcfClientException>(calls[1].Result);
            var connections = 0;
            for (; listener.Pending(); connections++)
                listener.AcceptTcpClient().Close();
            listener.Stop();
            Assert.Equal(6, connections);
        }

        /// <summary>
        /// A service whose connections are reset during the open every other time, as Mono's listener
        /// can drop one: 001's and 021's clients open again on a new connection, and the call goes
        /// through. The service is reached through a relay, which resets a connection and hands the next
        /// one on to the service's own port.
        /// </summary>
        [Fact]
        public void CallsOpenAgainWhenTheConnectionIsReset()
        {
            var relay = new TcpListener(IPAddress.Loopback, 0);
            relay.Start();
            var port = FreePort();
            var connections = 0;
            Task.Run(() =>
            {
                while (true)
                {
                    var connection = relay.AcceptTcpClient();
                    if (Interlocked.Increment(ref connections) % 2 == 1)
                    {
                        connection.Client.LingerState = new LingerOption(true, 0);
                        connection.Close();
                        continue;
                    }
                    var service = new TcpClient("127.0.0.1", port).GetStream();
                    connection.GetStream().CopyToAsync(service);
                    service.CopyToAsync(connection.GetStream());
                }
            });

            var binding = new NetTcpBinding(SecurityMode.None);
            var address = "net.tcp://127.0.0.1:" + ((IPEndPoint)relay.LocalEndpoint).Port + "/echo";
            string[] answers = null;
            OnOwnThread(() =>
            {
                using (var host = new ServiceHost(new EchoService()))
                {
                    host.AddServiceEndpoint(typeof(IEchoService), binding, address, new Uri("net.tcp://127.0.0.1:" + port + "/echo"));
                    host.Open();
                    answers = new[]
                    {
                        new Flower.Services.WcfClient<IEchoService>(binding, new EndpointAddress(address)).Eval(svc => svc.Echo("hi")),
                        new WcfClientFactory<IEchoService>().Create(binding, address).Echo("hi")
                    };
                }
            });
            relay.Stop();

            Assert.Equal(new[] { "echo hi", "echo hi" }, answers);
            Assert.Equal(4, connections);
        }

        [Fact]
        public void FailoverClientMovesToSecondEndpointWhenFirstIsDown()
        {
            var service = new EchoService();
            int downPort = FreePort(), livePort = FreePort();
            string answer = null;
            OnOwnThread(() =>
            {
                using (Host(service, livePort))
                    answer = FailoverClient(downPort, livePort).Echo("hi");
            });

            Assert.Equal("echo hi", answer);
            Assert.Equal(1, service.Calls);
        }

        /// <summary>A fault is the service's own answer: the failover client doesn't try the next endpoint.</summary>
        [Fact]
        public void FailoverClientRethrowsFaultWithoutTryingNextEndpoint()
        {
            EchoService first = new EchoService(), second = new EchoService();
            int firstPort = FreePort(), secondPort = FreePort();
            Exception ex = null;
            OnOwnThread(() =>
            {
                using (Host(first, firstPort))
                using (Host(second, secondPort))
                    ex = Record.Exception(() => FailoverClient(firstPort, secondPort).Echo("fault"));
            });

            Assert.IsAssignableFrom<FaultException>(Assert.IsType<WcfClientException>(ex).InnerException);
            Assert.Equal(1, first.Calls);
            Assert.Equal(0, second.Calls);
        }
    }
}
