/*
 * Runs the services host from its shipped configuration inside a separate app domain, so the
 * Spring context and WCF endpoints read that exe.config rather than the test runner's. Host is
 * created in that domain, and each fact passes a lambda that calls one Host method across the
 * domain boundary. Each Host method starts the service from the Spring context, uses it, and stops
 * it in a finally block so the next test can bind the same endpoints. HostedEcho is the service
 * defined by a container's Spring XML, and its Echo reply shows whether Init handed it a working
 * client.
 */
namespace Flower.Tests
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.ServiceModel;
    using System.Text;
    using Flower.Client;
    using Flower.Services;
    using Flower.Services.Clients;
    using Flower.Services.Data;
    using Flower.Services.Host;
    using Flower.Workflow;
    using Spring.Context.Support;
    using Xunit;

    /// <summary>
    /// Runs a program's code in an app domain whose configuration file is the program's shipped
    /// exe.config (copied beside the tests with the program), as the program itself would read it.
    /// </summary>
    internal static class ProgramDomain
    {
        /// <summary>
        /// The test assembly's folder, which holds the copied program files and their configs. It
        /// is used as the new domain's application base and as the folder in which relative config
        /// names are resolved.
        /// </summary>
        public static readonly string BinDir = Path.GetDirectoryName(new Uri(typeof(ProgramDomain).Assembly.CodeBase).LocalPath);

        /// <summary>
        /// T must derive from MarshalByRefObject so that the unwrapped object is a proxy and every
        /// call the test makes runs inside the new domain, under its config. Path.Combine returns
        /// the second argument as it stands when that argument is absolute, so callers can pass
        /// either a name in BinDir or a full temp-file path.
        /// </summary>
        public static void Run<T>(string exeConfig, Action<T> test) where T : MarshalByRefObject
        {
            // The domain is not unloaded: Mono 6.8 crashes (SIGSEGV) unloading a domain whose
            // services have run.
            var domain = AppDomain.CreateDomain(exeConfig, null,
                new AppDomainSetup { ApplicationBase = BinDir, ConfigurationFile = Path.Combine(BinDir, exeConfig) });
            // CreateInstanceAndUnwrap builds T with its parameterless constructor inside the new
            // domain. The test runs synchronously, so an exception from a remote call comes back
            // through this line.
            test((T)domain.CreateInstanceAndUnwrap(typeof(T).Assembly.FullName, typeof(T).FullName));
        }
    }

    [ServiceContract]
    public interface IHostedEcho
    {
        [OperationContract]
        string Echo(string message);
    }

    /// <summary>
    /// A single instance serves every call, so the _client stored by Init is still there when Echo
    /// runs.
    /// </summary>
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single)]
    public class HostedEcho : IHostedEcho
    {
        private IFlowerClient _client;

        [Init]
        private void Init(IFlowerClient client)
        {
            _client = client;
        }

        public string Echo(string message)
        {
            // Echo returns the message only when the lookup of this service's own path, container
            // "Test" plus object "echo", comes back non-null. If Init had never set _client the
            // call would throw, so getting "hello" back shows that Init ran.
            return _client.GetService<ServiceHostConfiguration>("Test/echo") != null ? message : null;
        }
    }

    public class ServicesHostTests
    {
        public class Host : MarshalByRefObject
        {
            /// <summary>
            /// Builds the Spring context from Flower.Services.Host.config and starts the "service"
            /// object. It also hands out the in-process "directory" object, so a test can compare
            /// what a WCF client sees with what the host itself holds. Callers own the returned
            /// service and must call DoStop on it.
            /// </summary>
            private static Service StartService(out IDirectory directory)
            {
                var context = new XmlApplicationContext(Path.Combine(ProgramDomain.BinDir, "Flower.Services.Host.config"));
                var service = (Service)context.GetObject("service");
                directory = (IDirectory)context.GetObject("directory");
                service.DoStart();
                return service;
            }

            /// <summary>
            /// Returns, in order: the id returned by Save over WCF, the id from Get over WCF, the
            /// id read directly from the hosted directory, the folder name, and the script's
            /// output. The fact requires the three ids to be equal and both names to be "Test".
            /// </summary>
            public string[] SaveGetAndRunScript()
            {
                IDirectory hosted;
                var service = StartService(out hosted);
                try
                {
                    // The client's endpoint is the one named "Directory" in this domain's
                    // exe.config.
                    var directory = new WcfClientFactory<IDirectory>().Create("Directory");
                    var id = directory.Save("/", new Folder { Name = "Test" });
                    var folder = directory.Get("/Test");
                    // The script reads the "path" input, gets that entry and writes its name to
                    // the "name" output. Single throws unless exactly one output parameter has
                    // that name.
                    var output = directory.ExecuteScript("$out.name = $dir.get($in.path).name;",
                        new List<ScriptParameter> { new StringScriptParameter { Name = "path", Value = "/Test" } });
                    return new[] { id, folder.Id, hosted.Get("/Test").Id, folder.Name, ((StringScriptParameter)output.Single(p => p.Name == "name")).Value };
                }
                finally
                {
                    // Stopping in finally releases the endpoints even when a call above throws.
                    service.DoStop();
                }
            }

            public void StartAndStop()
            {
                IDirectory hosted;
                // Passes as long as start followed by stop raises nothing, including when the
                // directory's host could not be made.
                StartService(out hosted).DoStop();
            }

            public string HostServiceFromItsContainer()
            {
                IDirectory hosted;
                var first = StartService(out hosted);
                // The container is named "Test" and its Spring XML defines the object "echo",
                // which makes "Test/echo" the path that both Start and HostedEcho.Echo use.
                hosted.Save("/Services", new ServiceContainer
                {
                    Name = "Test",
                    Configuration = new Blob { Format = BlobFormat.TextXml, Data = Encoding.UTF8.GetBytes(
@"<objects xmlns='http://www.springframework.net'>
  <object id='echo' type='Flower.Services.Host.ServiceHostConfiguration, Flower.Services.Host'>
    <property name='Service'><object type='Flower.Tests.HostedEcho, Flower.Tests' /></property>
    <property name='Endpoints'><list>
      <object type='Flower.Services.Host.ServiceEndpointConfiguration, Flower.Services.Host'>
        <property name='Contract' value='Flower.Tests.IHostedEcho' />
        <property name='Binding'><object type='System.ServiceModel.NetTcpBinding, System.ServiceModel'><constructor-arg value='flower' /></object></property>
        <property name='Address' value='net.tcp://127.0.0.1:8197/Echo' />
      </object>
    </list></property>
  </object>
</objects>") }
                });
                // What Service.StartServiceHost runs in the app domain it makes for each hosted
                // service; Mono gives that domain the process's config, not this domain's.
                var manager = new ServiceHostManager();
                try
                {
                    // When Start returns false the method returns null, so the assertion against
                    // "hello" fails. The client binding is built in code rather than taken from
                    // config.
                    return manager.Start("Test/echo")
                        ? new ChannelFactory<IHostedEcho>(new NetTcpBinding(SecurityMode.None), "net.tcp://127.0.0.1:8197/Echo").CreateChannel().Echo("hello")
                        : null;
                }
                finally
                {
                    // The hosted service is stopped before the service it was started from, the
                    // reverse of the order in which they started.
                    manager.Stop();
                    first.DoStop();
                }
            }
        }

        [Fact]
        public void HostFromShippedConfigServesTheDirectory()
        {
            ProgramDomain.Run<Host>("Flower.Services.Host.exe.config", host =>
            {
                var result = host.SaveGetAndRunScript();
                Assert.Equal(result[0], result[1]);
                Assert.Equal(result[0], result[2]);
                Assert.Equal("Test", result[3]);
                Assert.Equal("Test", result[4]);
            });
        }

        [Fact]
        public void StopsWhenTheDirectoryFailedToStart()
        {
            // A behavior configuration that the exe.config lacks: the directory's host can't be made.
            var exeConfig = Path.GetTempFileName();
            // Renames the referenced behavior configuration so that no behavior with that name
            // exists.
            File.WriteAllText(exeConfig, File.ReadAllText(Path.Combine(ProgramDomain.BinDir, "Flower.Services.Host.exe.config"))
                .Replace("behaviorConfiguration=\"flower\"", "behaviorConfiguration=\"flowers\""));
            // The temp path is absolute, so Run loads it as given instead of looking for it in
            // BinDir.
            ProgramDomain.Run<Host>(exeConfig, host => host.StartAndStop());
        }

        [Fact]
        public void HostedServiceOpensFromItsContainerWithItsInitRun()
        {
            ProgramDomain.Run<Host>("Flower.Services.Host.exe.config", host => Assert.Equal("hello", host.HostServiceFromItsContainer()));
        }
    }
}
