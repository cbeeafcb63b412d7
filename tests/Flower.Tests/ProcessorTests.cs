namespace Flower.Tests
{
    using System;
    using System.Collections.Concurrent;
    using System.Linq;
    using System.Reflection;
    using System.Runtime.Serialization;
    using Flower.Client;
    using Flower.Directory.Util;
    using Flower.Processing;
    using Flower.Processing.Interruptions;
    using Flower.Processor;
    using Flower.Services.Data;
    using Flower.Workflow;
    using Sample.DataContracts;
    using Sample.Workflows;
    using Xunit;
    using ProcessEntry = Flower.Services.Data.Process;
    using WorkflowProcess = Flower.Workflow.Process;
    using Processor = Flower.Processing.Processor;

    /// <summary>The Broken sample, but only administrators may run it, which the processor's roles leave out.</summary>
    [DataContract]
    [AllowExecuteTo("Administrator")]
    public class AdminOnlyWorkflow : Broken
    {
    }

    /// <summary>Stands for the processor service: records what the host reports.</summary>
    internal class RecordingManager : IProcessingManager
    {
        private readonly BlockingCollection<string> _events = new BlockingCollection<string>();

        public void MarkFinished(string pid) { _events.Add("Finished " + pid); }
        public void MarkBroken(string pid) { _events.Add("Broken " + pid); }
        public void MarkWaiting(string pid) { _events.Add("Waiting " + pid); }
        public void MarkRunning(string pid) { _events.Add("Running " + pid); }
        public void MarkSuspended(string pid, DateTime until, string linkId) { _events.Add("Suspended " + pid); }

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
            var pid = _f.Client.Directory.Save("/Processors/Test/Running", new ProcessEntry { Workflow = workflow.GetType().AssemblyQualifiedName });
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
            for (var steps = 0; interruption == null && steps < 100000; steps++)
                interruption = processor.ExecuteActivity();
            Assert.Same(Finish.Instance, interruption);

            // A processor loading the process again gets the last state, through the pass-through state service.
            var reloaded = new Processor("Test", _f.Client, null, settings);
            reloaded.LoadProcess(pid);
            var array = (int[])typeof(BubbleSort).GetField("array", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(reloaded.State);
            Assert.True(reloaded.IsFinished);
            Assert.Equal(20, array.Length);
            Assert.Equal(array.OrderBy(x => x), array);
        }

        [Fact]
        public void ThrowingStepIsSuspendedForEachRetryThenEndsBroken()
        {
            var pid = NewProcess(new Broken());

            for (var retry = 0; retry < 2; retry++)
            {
                // As the processor service does when the suspension is over.
                _f.Host.LoadAndExecuteProcess(pid);
                Assert.Equal("Running " + pid, _f.Manager.Next());
                Assert.Equal("Suspended " + pid, _f.Manager.Next());
            }

            _f.Host.LoadAndExecuteProcess(pid);
            Assert.Equal("Running " + pid, _f.Manager.Next());
            Assert.Equal("Broken " + pid, _f.Manager.Next());
        }

        [Fact]
        public void WorkflowNotAllowedToTheProcessorsRolesEndsBroken()
        {
            var pid = NewProcess(new AdminOnlyWorkflow());

            _f.Host.LoadAndExecuteProcess(pid);

            Assert.Equal("Running " + pid, _f.Manager.Next());
            Assert.Equal("Broken " + pid, _f.Manager.Next());
        }
    }
}
