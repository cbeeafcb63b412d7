namespace Flower.Tests
{
    using System;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Reflection;
    using System.Security.Principal;
    using System.ServiceModel;
    using System.Threading;
    using Flower.Client;
    using Flower.Directory.Host.Default;
    using Flower.Directory.Management;
    using Flower.Directory.Util;
    using Flower.Logging;
    using Flower.Processor;
    using Flower.Services;
    using Flower.Services.Data;
    using Sample.DataContracts;
    using Sample.Workflows;
    using Xunit;
    using ProcessEntry = Flower.Services.Data.Process;
    using Processor = Flower.Processing.Processor;

    /// <summary>
    /// The samples run by the processor service, in an app domain of the processor's own (its objects
    /// from the tests' Flower.Processor.config: the in-memory directory, processor "Test"), with the
    /// sample assemblies imported and the service containers of SamplesSetup saved, as the README does.
    /// </summary>
    public class SampleWorkflowsTests
    {
        private static readonly string SetupDir = Path.Combine(ProgramDomain.BinDir, "SamplesSetup");

        public class Runner : MarshalByRefObject
        {
            private static readonly Log Log = LogManager.CreateLog("SampleWorkflowsTests");
            private readonly IFlowerClient _client = ApplicationContext.GetDirectoryClient();
            private readonly ProcessorService _service = new ProcessorService();

            private IDirectory Dir { get { return _client.Directory; } }

            public Runner()
            {
                var processorId = Dir.Save("/Processors", new Flower.Services.Data.Processor { Name = "Test" });
                foreach (var status in new[] { "Pending", "Running", "Waiting", "Finished", "Broken", "Suspended" })
                    Dir.Save("/Processors/Test", new Folder { Name = status });
                Dir.Save("/Processors", new Folder { Name = "Active" });
                // Through the directory's advices (as its scripts save), so the processes dispatcher learns of the processor.
                new DirectoryProxyProvider().MakeProxy(Dir).Save("/Processors/Active", new Link { Name = "Test", Target = processorId });
                Dir.ImportAssemblies(new[] { typeof(ForkBombRequest).Assembly.Location, typeof(ForkBomb).Assembly.Location });
                SaveContainer("/Services/Samples", "Clients", "Samples.Clients.xml");
                SaveContainer("/Services/Tests", "Callback", "Tests.Callback.xml");
                _service.DoStart(ProcessorService.Options.DoNotStartServiceHost | ProcessorService.Options.DoNotCastAppDomains);
            }

            private void SaveContainer(string parent, string name, string file)
            {
                Dir.Save("/Services", new Folder { Name = parent.Substring("/Services/".Length) });
                Dir.Save(parent, new ServiceContainer
                {
                    Name = name,
                    Configuration = new Blob { Format = BlobFormat.TextXml, Data = File.ReadAllBytes(Path.Combine(SetupDir, file)) }
                });
            }

            private string Folder(string pid)
            {
                return DirectoryUtil.LastPathSegment(DirectoryUtil.AncestorPath(Dir.GetPathById(pid), 1));
            }

            private int Count(string status)
            {
                return (int)Dir.CountChildren("/Processors/Test/" + status, DirectoryEntryTypes.Process);
            }

            /// <summary>
            /// Starts the workflow through the client as the example does and, standing for the directory's
            /// notifier, has the processor check its pending processes until this one and all it started end.
            /// Returns the folder the process ends in.
            /// </summary>
            private string Run<TIn>(IFlowerClient client, string workflow, TIn request, out string pid)
            {
                pid = client.StartProcess<TIn, object>(workflow, request, Log).Pid;
                for (var i = 0; i < 600; i++)
                {
                    var folder = Folder(pid);
                    if ((folder == "Finished" || folder == "Broken") && Count("Pending") + Count("Running") + Count("Waiting") == 0)
                        return folder;
                    _service.CheckPendingProcesses();
                    Thread.Sleep(100);
                }
                return Folder(pid);
            }

            private IList<ProcessEntry> Finished()
            {
                return Dir.GetChildren("/Processors/Test/Finished", DirectoryEntryTypes.Process, SortProperty.Default, SortOrder.Asc, 0, long.MaxValue).Cast<ProcessEntry>().ToList();
            }

            private IList<Message> Messages(string set)
            {
                return Dir.GetChildren(set, DirectoryEntryTypes.Message, SortProperty.Default, SortOrder.Asc, 0, long.MaxValue).Cast<Message>().ToList();
            }

            private T Field<T>(string pid, string field)
            {
                var processor = new Processor("Test", _client);
                processor.LoadProcess(pid);
                return (T)processor.State.GetType().GetField(field, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).GetValue(processor.State);
            }

            public string Broken()
            {
                string pid;
                return Run<object>(_client, "Tests/Broken", null, out pid);
            }

            /// <summary>The folder MessageChain ends in, and the number of messages left in each process's Retval, the root's first.</summary>
            public string[] MessageChain()
            {
                string pid;
                var result = new List<string> { Run(_client, "Tests/MessageChain", new MessageChainRequest { Factor = 2, Depth = 2 }, out pid) };
                result.AddRange(new[] { pid }.Concat(Finished().Select(p => p.Id).Where(id => id != pid))
                    .Select(id => Messages("/Sets/Local/" + id + "/Retval").Count.ToString()));
                return result.ToArray();
            }

            /// <summary>The folder Competition ends in and the value of its Counter.</summary>
            public string[] Competition()
            {
                string pid;
                var folder = Run(_client, "Tests/Competition", new CompetitionRequest { CompetitorsCount = 3, IterationsCount = 5 }, out pid);
                return new[] { folder }.Concat(Messages("/Sets/Local/" + pid + "/Counter").Select(m => BlobUtil.To<int>(m.Data).ToString())).ToArray();
            }

            /// <summary>The folder ForkBomb ends in, and the echo results of its leaves, with the Echo service hosted here.</summary>
            public string[] ForkBomb(PayloadAction action)
            {
                using (var host = new ServiceHost(typeof(Sample.Services.EchoService)))
                {
                    host.AddServiceEndpoint(typeof(Sample.ServiceContracts.IEchoAsync), new NetTcpBinding(SecurityMode.None), "net.tcp://127.0.0.1:8095/Samples/Echo");
                    host.Open();
                    string pid;
                    var folder = Run(_client, "Tests/ForkBomb", new ForkBombRequest { Factor = 2, Depth = 1, Action = action }, out pid);
                    return new[] { folder }.Concat(Finished().Where(p => p.Id != pid).Select(p => Field<string>(p.Id, "_echoResult"))).ToArray();
                }
            }

            /// <summary>The value the Callback sample sends to the handler of a client that has callbacks enabled.</summary>
            public int Callback()
            {
                var received = new BlockingCollection<int>();
                using (var client = new FlowerClient(Dir, new FlowerClientSettings { EnableCallbacks = true, CallbackEndpointAddress = "net.tcp://127.0.0.1:8096/Callback" }))
                {
                    client.AddRecipient<int>("SampleWorkflowsTests", received.Add);
                    string pid;
                    Run(client, "Tests/Callback", new CallbackRequest { Recipient = "SampleWorkflowsTests" }, out pid);
                    int value;
                    return received.TryTake(out value, TimeSpan.FromSeconds(30)) ? value : -1;
                }
            }

            /// <summary>
            /// The folder of a process suspended for 3 s, just after its suspension is over, the processor
            /// having been stopped and started twice meanwhile (as processor(name).stop() and .start() do).
            /// </summary>
            public string SuspendedAfterStopsAndStarts()
            {
                ApplicationContext.GetProcessorSettings().AllowStartStopToUsers = WindowsIdentity.GetAnonymous().Name;
                var pid = Dir.Save("/Processors/Test/Running", new ProcessEntry { Workflow = typeof(Sample.Workflows.Broken).AssemblyQualifiedName });
                _client.CreateScript().SetText("@Suspend")
                    .AddParameter("pid", pid)
                    .AddParameter("until", ScriptHelper.GetJsDate(DateTime.Now.AddSeconds(3)))
                    .Execute();
                for (var i = 0; i < 2; i++)
                {
                    _service.IsRunning(false);
                    _service.IsRunning(true);
                }
                for (var i = 0; i < 100 && Dir.CountChildren("/Processors/Test/Suspended", DirectoryEntryTypes.Link) > 0; i++)
                    Thread.Sleep(100);
                Thread.Sleep(1000);
                return Folder(pid);
            }

            public void Stop()
            {
                _service.DoStop();
            }
        }

        /// <summary>
        /// The domain is left loaded: under Mono 6.8, once a domain that opened a WCF service host is
        /// unloaded, the next service host opened in the process crashes the runtime.
        /// </summary>
        private static void Run(Action<Runner> test)
        {
            var domain = AppDomain.CreateDomain("SampleWorkflowsTests", null, new AppDomainSetup
            {
                ApplicationBase = ProgramDomain.BinDir,
                ConfigurationFile = Path.Combine(ProgramDomain.BinDir, "Flower.Processor.exe.config")
            });
            var runner = (Runner)domain.CreateInstanceAndUnwrap(typeof(Runner).Assembly.FullName, typeof(Runner).FullName);
            try { test(runner); }
            finally { runner.Stop(); }
        }

        [Fact]
        public void MessageChainParentGetsAMessageFromEachChild()
        {
            // 1 + 2 + 4 processes; each child's Retval is emptied by its parent, the root's keeps its own 0.
            Run(r => Assert.Equal(new[] { "Finished", "1", "0", "0", "0", "0", "0", "0" }, r.MessageChain()));
        }

        [Fact]
        public void CompetitionCounterIsChildrenTimesIterations()
        {
            Run(r => Assert.Equal(new[] { "Finished", "15" }, r.Competition()));
        }

        [Theory]
        [InlineData(PayloadAction.Invoke)]
        [InlineData(PayloadAction.ExecAsync)]
        public void ForkBombLeavesGetEchoesBack(PayloadAction action)
        {
            Run(r => Assert.Equal(new[] { "Finished", "Echo", "Echo" }, r.ForkBomb(action)));
        }

        [Fact]
        public void CallbackHandlerReceivesTheValue()
        {
            Run(r => Assert.Equal(1, r.Callback()));
        }

        [Fact]
        public void BrokenEndsBroken()
        {
            Run(r => Assert.Equal("Broken", r.Broken()));
        }

        [Fact]
        public void SuspendedProcessIsResumedOnceAfterTheProcessorIsStoppedAndStarted()
        {
            Run(r => Assert.Equal("Pending", r.SuspendedAfterStopsAndStarts()));
        }
    }
}
