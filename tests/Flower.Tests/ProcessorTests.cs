/*
 * Tests the processing side against the in-memory directory of the test configuration. A class
 * fixture starts one ProcessorHost for all ProcessorTests, and the host reports process status to
 * a RecordingManager whose events the tests read back in order. NewProcess puts a process and its
 * first state in the directory; tests then either step a Processor by hand or let the host load
 * the process. Small workflows exercise nested ForEach loops and ExecAsync in a loop.
 * AuthorizationProviderTests drive an AuthorizationProvider over RolesDirectory, which can be
 * switched to fail reads.
 */
namespace Flower.Tests
{
    using System;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.Linq;
    using System.Reflection;
    using System.Runtime.Serialization;
    using System.Security.Principal;
    using System.ServiceModel;
    using System.Threading;
    using System.Threading.Tasks;
    using Flower.Client;
    using Flower.Directory.Util;
    using Flower.Processing;
    using Flower.Processing.Interruptions;
    using Flower.Processor;
    using Flower.Security;
    using Flower.Services;
    using Flower.Services.Clients;
    using Flower.Services.Data;
    using Flower.Workflow;
    using Sample.DataContracts;
    using Sample.Workflows;
    using Xunit;
    using ProcessEntry = Flower.Services.Data.Process;
    using WorkflowProcess = Flower.Workflow.Process;
    using Processor = Flower.Processing.Processor;
    using SortOrder = Flower.Services.Data.SortOrder;

    /// <summary>The Broken sample, but only administrators may run it, which the processor's roles leave out.</summary>
    [DataContract]
    [AllowExecuteTo("Administrator")]
    public class AdminOnlyWorkflow : Broken
    {
    }

    /// <summary>Records the messages of a ForEach over Outer with a ForEach over Inner nested in it, then one more pass over Inner left by Break.</summary>
    [DataContract]
    public class NestedForEachWorkflow : WorkflowProcess, IWorkflow<object, object>
    {
        /// <summary>
        /// Outer and Inner are the directory paths of the message sets the loops go through;
        /// Visited collects message names in visiting order.
        /// </summary>
        [DataMember] public string Outer, Inner;
        [DataMember] public List<string> Visited = new List<string>();

        public object Initialize(IInitializationContext context, object arg) { return null; }
        public void DefineLocalSets(ISetsBuilder bld) { }
        public void DefineProcess(IProcessBuilder bld)
        {
            // Each ForEach reads its set by MessageProperty.Default in ascending order and adds
            // each message's name to Visited; End closes the inner loop, then the outer one, and
            // Break leaves the While after its one pass.
            bld.ForEach<int>(_ => Outer, _ => MessageProperty.Default, _ => Flower.Workflow.SortOrder.Asc, _ => 10, _ => false, (name, v) => Visited.Add(name))
                    .ForEach<int>(_ => Inner, _ => MessageProperty.Default, _ => Flower.Workflow.SortOrder.Asc, _ => 10, _ => false, (name, v) => Visited.Add(name))
                    .End()
                .End()
                .While(_ => true)
                    .ForEach<int>(_ => Inner, _ => MessageProperty.Default, _ => Flower.Workflow.SortOrder.Asc, _ => 10, _ => false, (name, v) => Visited.Add(name))
                    .End()
                    .Break()
                .End();
        }
    }

    /// <summary>Runs an ExecAsync step in each of two passes of a loop and counts the actions started.</summary>
    [DataContract]
    public class LoopedExecAsyncWorkflow : WorkflowProcess, IWorkflow<object, object>
    {
        /// <summary>
        /// Passes ends the loop at 2; Started counts the actions started by ExecAsync.
        /// </summary>
        [DataMember] public int Passes, Started;

        public object Initialize(IInitializationContext context, object arg) { return null; }
        public void DefineLocalSets(ISetsBuilder bld) { }
        public void DefineProcess(IProcessBuilder bld)
        {
            // Started is raised inside Task.Run, so its count depends on each task finishing
            // before the state is read; RunToEnd waits on each Async task for that.
            bld.While(_ => Passes < 2)
                    .ExecAsync(_ => Task.Run(() => Started++))
                    .Exec(_ => Passes++)
                .End();
        }
    }

    /// <summary>Stands for the processor service: records what the host reports.</summary>
    internal class RecordingManager : IProcessingManager
    {
        /// <summary>
        /// A BlockingCollection lets the host's threads add events while the test thread takes them
        /// in arrival order.
        /// </summary>
        private readonly BlockingCollection<string> _events = new BlockingCollection<string>();

        public void MarkFinished(string pid) { _events.Add("Finished " + pid); }
        public void MarkBroken(string pid) { _events.Add("Broken " + pid); }
        public void MarkWaiting(string pid) { _events.Add("Waiting " + pid); }
        public void MarkRunning(string pid) { _events.Add("Running " + pid); }
        public void MarkSuspended(string pid, DateTime until, string linkId) { _events.Add("Suspended " + pid); }

        /// <summary>
        /// Blocks up to 30 seconds for the next event and fails the test with a message if none
        /// comes.
        /// </summary>
        public string Next()
        {
            string e;
            Assert.True(_events.TryTake(out e, TimeSpan.FromSeconds(30)), "The host reported nothing.");
            return e;
        }
    }

    /// <summary>
    /// The processor's host in this app domain, made from the tests' Flower.Processor.config (the in-memory
    /// directory, processor "Test", 2 retries).
    /// </summary>
    public sealed class ProcessorHostFixture : IDisposable
    {
        internal readonly IFlowerClient Client = ApplicationContext.GetDirectoryClient();
        internal readonly RecordingManager Manager = new RecordingManager();
        internal readonly ProcessorHost Host;

        /// <summary>
        /// The host is started with the recording manager, so every status it reports lands in
        /// Manager's queue; xUnit shares this one fixture across all ProcessorTests and disposes it
        /// after them.
        /// </summary>
        public ProcessorHostFixture()
        {
            Host = new ProcessorHost();
            Host.Start(Manager);
        }

        public void Dispose()
        {
            Host.Stop();
        }
    }

    public class ProcessorTests : IClassFixture<ProcessorHostFixture>
    {
        private readonly ProcessorHostFixture _f;

        public ProcessorTests(ProcessorHostFixture fixture)
        {
            _f = fixture;
        }

        /// <summary>A process of the workflow in /Processors/Test/Running with its first state, as @StartProcess leaves it.</summary>
        private string NewProcess(WorkflowProcess workflow)
        {
            // Save returns the new entry's id, used as the pid; Workflow holds the
            // assembly-qualified type name of the workflow.
            var pid = _f.Client.Directory.Save("/Processors/Test/Running", new ProcessEntry { Workflow = workflow.GetType().AssemblyQualifiedName });
            // The state gets a fresh Guid name and the workflow serialized as BinXml, and the
            // @SaveState script saves it for the process.
            _f.Client.CreateScript().SetText("@SaveState")
                .AddParameter("pid", pid)
                .AddParameter("state", (DirectoryEntry)new State { Name = Guid.NewGuid().ToString(), Data = workflow.ToBlob(BlobFormat.BinXml, true) })
                .Execute();
            return pid;
        }

        [Fact]
        public void BubbleSortRunsStepByStepToFinishAndItsLastStateHoldsTheSortedArray()
        {
            var workflow = new BubbleSort();
            workflow.Initialize(null, new BubbleSortRequest { ArraySize = 20 });
            var pid = NewProcess(workflow);
            var settings = new Processor.Settings { ProcessorTransactionTimeout = TimeSpan.FromMinutes(1), MinWaitOnErrorSeconds = 1, MaxRetries = 1 };

            var processor = new Processor("Test", _f.Client, null, settings);
            processor.LoadProcess(pid);
            Interruption interruption = null;
            // A null interruption means the processor can keep stepping; the 100000 cap stops a
            // run that never finishes.
            for (var steps = 0; interruption == null && steps < 100000; steps++)
                interruption = processor.ExecuteActivity();
            Assert.Same(Finish.Instance, interruption);

            // A processor loading the process again gets the last state, through the pass-through state service.
            var reloaded = new Processor("Test", _f.Client, null, settings);
            reloaded.LoadProcess(pid);
            // The sorted array is read from BubbleSort's private field array, in the state loaded
            // by the second processor.
            var array = (int[])typeof(BubbleSort).GetField("array", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(reloaded.State);
            Assert.True(reloaded.IsFinished);
            Assert.Equal(20, array.Length);
            // An array equal to its own ascending ordering is sorted.
            Assert.Equal(array.OrderBy(x => x), array);
        }

        /// <summary>Runs the process's steps in this thread, waiting for each ExecAsync task, up to its end.</summary>
        private Processor RunToEnd(WorkflowProcess workflow)
        {
            var settings = new Processor.Settings { ProcessorTransactionTimeout = TimeSpan.FromMinutes(1), MinWaitOnErrorSeconds = 1, MaxRetries = 1 };
            var processor = new Processor("Test", _f.Client, null, settings);
            processor.LoadProcess(NewProcess(workflow));
            Interruption interruption = null;
            // Stepping goes on until Finish, capped at 1000 steps; an Async interruption's task is
            // waited on so its effect is in place before the next step.
            for (var steps = 0; interruption != Finish.Instance && steps < 1000; steps++)
            {
                interruption = processor.ExecuteActivity();
                if (interruption is Async)
                    ((Async)interruption).Task.Wait();
            }
            Assert.Same(Finish.Instance, interruption);
            return processor;
        }

        [Fact]
        public void NestedForEachLoopsEachGoThroughTheirOwnMessagesOnce()
        {
            // A fresh folder name keeps these message sets apart from other tests in the shared
            // directory.
            var root = "/Sets/Shared/ForEach" + Guid.NewGuid().ToString("N");
            foreach (var name in new[] { "a1", "a2" })
                _f.Client.Directory.Save(root + "/Outer", new Message { Name = name, Data = 1.ToBlob(BlobFormat.BinXml) });
            _f.Client.Directory.Save(root + "/Inner", new Message { Name = "b1", Data = 2.ToBlob(BlobFormat.BinXml) });

            var processor = RunToEnd(new NestedForEachWorkflow { Outer = root + "/Outer", Inner = root + "/Inner" });

            // The trace runs as follows: the outer loop gives a1, and the inner loop over Inner
            // gives b1; then come a2 and b1 again; the While's single pass runs the inner loop
            // once more for the last b1 before Break.
            Assert.Equal(new[] { "a1", "b1", "a2", "b1", "b1" }, ((NestedForEachWorkflow)processor.State).Visited);
        }

        [Fact]
        public void ExecAsyncInALoopStartsItsActionOnEachPass()
        {
            var processor = RunToEnd(new LoopedExecAsyncWorkflow());

            // Two passes of the While, each starting one action, give Started 2.
            Assert.Equal(2, ((LoopedExecAsyncWorkflow)processor.State).Started);
        }

        [Fact]
        public void ThrowingStepIsSuspendedForEachRetryThenEndsBroken()
        {
            var pid = NewProcess(new Broken());

            // With the fixture's 2 retries, each of the first two loads reports Running and then
            // Suspended for the throwing step.
            for (var retry = 0; retry < 2; retry++)
            {
                // As the processor service does when the suspension is over.
                _f.Host.LoadAndExecuteProcess(pid);
                Assert.Equal("Running " + pid, _f.Manager.Next());
                Assert.Equal("Suspended " + pid, _f.Manager.Next());
            }

            // The third load has no retry left, so the process is reported Broken instead of
            // Suspended.
            _f.Host.LoadAndExecuteProcess(pid);
            Assert.Equal("Running " + pid, _f.Manager.Next());
            Assert.Equal("Broken " + pid, _f.Manager.Next());
        }

        [Fact]
        public void WorkflowNotAllowedToTheProcessorsRolesEndsBroken()
        {
            var pid = NewProcess(new AdminOnlyWorkflow());

            _f.Host.LoadAndExecuteProcess(pid);

            // The processor's roles do not include Administrator, so Broken follows Running with
            // no Suspended report between.
            Assert.Equal("Running " + pid, _f.Manager.Next());
            Assert.Equal("Broken " + pid, _f.Manager.Next());
        }

        [Fact]
        public void PriorityQueueEnumerationGoesOnOverAnAdd()
        {
            var queue = new Flower.Processor.PriorityQueue<int>();
            queue.TryAdd(2);
            queue.TryAdd(1);

            var items = new List<int>();
            // Adding inside the foreach does not throw, and the enumeration yields only the two
            // items added before it; their order is not checked.
            foreach (var item in queue)
            {
                items.Add(item);
                queue.TryAdd(3);
            }

            Assert.Equal(new[] { 1, 2 }, items.OrderBy(i => i));
            // There are four items: the two added first plus one 3 added on each of the two
            // passes.
            Assert.Equal(4, queue.Count);
        }
    }

    /// <summary>Roles /Roles/A/B, B holding "user"; Down fails every read and NestedDown the read of B's children, as an unreachable directory does.</summary>
    internal class RolesDirectory : IDirectory
    {
        /// <summary>
        /// These fields are volatile because the test thread switches them while the provider reads
        /// the directory on its own thread.
        /// </summary>
        public volatile bool Down, NestedDown;
        /// <summary>
        /// Counts failed reads of /Roles/A/B's children; it is incremented with Interlocked and
        /// polled by the test.
        /// </summary>
        public int NestedFailures;

        public IList<DirectoryEntry> GetChildren(string parent, DirectoryEntryTypes entryTypes, SortProperty property, SortOrder order, long offset, long limit)
        {
            if (Down || (NestedDown && parent == "/Roles/A/B"))
            {
                if (parent == "/Roles/A/B") Interlocked.Increment(ref NestedFailures);
                // The failure is a WcfClientException wrapping a CommunicationException, the form
                // of an unreachable directory.
                throw new WcfClientException(new CommunicationException("The directory is unreachable."));
            }
            // /Roles holds A, and A holds B with user "user"; every other parent, B included, is
            // empty.
            if (parent == "/Roles") return new List<DirectoryEntry> { new Role { Name = "A" } };
            if (parent == "/Roles/A") return new List<DirectoryEntry> { new Role { Name = "B", Users = { "user" } } };
            return new List<DirectoryEntry>();
        }

        public string GetPathById(string id) { throw new NotSupportedException(); }
        public DirectoryEntry Get(string what) { throw new NotSupportedException(); }
        public DirectoryEntryInfo GetInfo(string what) { throw new NotSupportedException(); }
        public IList<DirectoryEntryInfo> GetChildrenInfo(string parent, DirectoryEntryTypes entryTypes, SortProperty property, SortOrder order, long offset, long limit) { throw new NotSupportedException(); }
        public long CountChildren(string parent, DirectoryEntryTypes entryTypes) { throw new NotSupportedException(); }
        public DirectoryEntry GetAncestor(string child, int n, DirectoryEntryTypes ancestorEntryTypes) { throw new NotSupportedException(); }
        public DirectoryEntryInfo GetAncestorInfo(string child, int n, DirectoryEntryTypes ancestorEntryTypes) { throw new NotSupportedException(); }
        public string Save(string parent, DirectoryEntry entry) { throw new NotSupportedException(); }
        public void Move(string what, string where) { throw new NotSupportedException(); }
        public void Remove(string what) { throw new NotSupportedException(); }
        public bool Exists(string what, DateTime timestamp) { throw new NotSupportedException(); }
        public ICollection<ScriptParameter> ExecuteScript(string script, ICollection<ScriptParameter> args) { throw new NotSupportedException(); }
    }

    public class AuthorizationProviderTests
    {
        [Fact]
        public void RolesAreRefusedUntilFirstLoadedAndKeptOverACommunicationError()
        {
            var user = new GenericIdentity("user", "test");
            var directory = new RolesDirectory { Down = true };
            // The provider is built with 100 ms, and the test relies on it reading the roles again
            // by itself; it is disposed at the end of the block.
            using (var provider = new AuthorizationProvider(TimeSpan.FromMilliseconds(100)) { Directory = directory })
            {
                // Unreachable at the first load: no roles to look in yet.
                Assert.Throws<FaultException<DirectoryFault>>(() => provider.GetUserRoles(user));

                directory.Down = false;
                string[] roles = null;
                // Polls up to 100 times, 100 ms apart, until a load after the directory came back
                // succeeds; until then GetUserRoles keeps throwing the fault.
                for (var i = 0; i < 100 && roles == null; i++)
                {
                    try { roles = provider.GetUserRoles(user); }
                    catch (FaultException<DirectoryFault>) { Thread.Sleep(100); }
                }
                // The role is named by its path below /Roles, so B under A gives A/B.
                Assert.Equal(new[] { "A/B" }, roles);

                // A communication error two levels down keeps the roles loaded before.
                directory.NestedDown = true;
                // Waits for at least two failed reads of B's children, so the roles have been
                // reloaded under the error more than once.
                for (var i = 0; i < 100 && directory.NestedFailures < 2; i++)
                    Thread.Sleep(100);
                Assert.True(directory.NestedFailures >= 2);
                Assert.Equal(new[] { "A/B" }, provider.GetUserRoles(user));
            }
        }
    }
}
