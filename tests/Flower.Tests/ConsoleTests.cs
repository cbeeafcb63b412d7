/*
 * Drives the management console's script functions through a Jurassic engine built the way the
 * console builds it, with $dir bound to a fresh in-memory directory. The tests cover importing
 * assemblies, finding entries by wildcard, export and import, printing, transactions, processor
 * control and the interactive prompt. xUnit makes a new instance per test, so engine and directory
 * never carry state between tests. Processor control makes real net.tcp WCF calls to a
 * RecordingProcessor hosted on a free port.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.ServiceModel;
using System.Text;
using System.Text.RegularExpressions;
using System.Transactions;
using Flower.Directory.Management.Scripting;
using Flower.Directory.Scripting;
using Flower.Services;
using Flower.Services.Data;
using Jurassic;
using Xunit;
using InMemoryDirectory = Flower.MemoryDirectory.Directory;

namespace Flower.Tests
{
    /// <summary>
    /// ServiceHost needs a single-instance behavior when it is given an existing object; States
    /// records each IsRunning call in order, false for stop and true for start.
    /// </summary>
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single)]
    public class RecordingProcessor : IProcessor
    {
        public readonly List<bool> States = new List<bool>();
        public void CheckPendingProcesses() { }
        public void IsRunning(bool state) { States.Add(state); }
    }

    /// <summary>
    /// The management console's jobs: 013's Setup on a 014 engine, $dir over the in-memory directory.
    /// </summary>
    public class ConsoleTests
    {
        private readonly IDirectory _dir = new InMemoryDirectory(null);
        private readonly ScriptEngine _engine;

        public ConsoleTests()
        {
            // The management setup is added onto the engine from the directory scripting setup,
            // and $dir wraps the same directory the asserts read directly.
            _engine = Flower.Directory.Management.Scripting.Setup.InitEngine(Flower.Directory.Scripting.Setup.CreateEngine());
            _engine.SetGlobalValue("$dir", new DirectoryObject(_engine, _dir));
        }

        [Fact]
        public void ImportAssembliesRegistersSampleWorkflowsWithTheirAcl()
        {
            _engine.SetGlobalValue("path", typeof(Sample.Workflows.BubbleSort).Assembly.Location);
            // Imports the sample workflows assembly by its file path. Each workflow entry must
            // carry its type's assembly-qualified name and ACL entries for Application and
            // Processor, the Broken workflow must be imported too, and a Latest link must point at
            // an Assembly entry.
            _engine.Execute("importAssemblies([path])");

            var bubbleSort = (Flower.Services.Data.Workflow)_dir.Get("/Workflows/FlowerSamples/BubbleSort");
            Assert.Equal(typeof(Sample.Workflows.BubbleSort).AssemblyQualifiedName, bubbleSort.DefinitionType);
            Assert.Equal(new[] { "Application", "Processor" }, bubbleSort.AccessControlList.Select(ace => ace.Role).OrderBy(r => r));
            Assert.IsType<Flower.Services.Data.Workflow>(_dir.Get("/Workflows/Tests/Broken"));
            var latest = (Link)_dir.Get("/Assemblies/Sample.Workflows/Latest");
            Assert.IsType<Flower.Services.Data.Assembly>(_dir.Get(latest.Target));
        }

        [Fact]
        public void FindMatchesWildcardsAndEntryTypes()
        {
            // The first find counts both Bx and xB as folders, so saving to these paths creates
            // them.
            _dir.Save("/A/Bx", new Message { Name = "m1" });
            _dir.Save("/A/xB", new Message { Name = "m2" });

            Assert.Equal(2, _engine.Evaluate<int>("find('/A/*', DET_FOLDER).length"));
            Assert.Equal("Bx", _engine.Evaluate<string>("find('/A/B*', DET_ALL)[0].name"));
            // '*B' matches xB but not Bx, so only m2 is found.
            Assert.Equal("m2", _engine.Evaluate<string>("find('/**/*B/m*', DET_MESSAGE)[0].name"));
            Assert.Equal(3, _engine.Evaluate<int>("find('/**', DET_ROLE | DET_SET).length"));
            // The tail after "**" is matched at entries with children too, and in full.
            Assert.Equal("xB", _engine.Evaluate<string>("find('/**/A/*B', DET_FOLDER)[0].name"));
            // The tail must match the whole remaining path below /A/Bx, and nothing there ends in
            // /A/m1.
            Assert.Equal(0, _engine.Evaluate<int>("find('/A/Bx/**/A/m1', DET_MESSAGE).length"));
            // Calling find without the entry type flags is an error in the script.
            Assert.Throws<JavaScriptException>(() => _engine.Evaluate("find('/A/*')"));
        }

        [Theory]
        [InlineData("exportToFileSystem", "importFromFileSystem", "")]
        [InlineData("exportToArchive", "importFromArchive", ".zip")]
        public void ExportThenImportRestoresEntries(string export, string import, string suffix)
        {
            var data = new byte[] { 1, 2, 3 };
            // The link targets the message's id, so the last assert checks that the imported link
            // still resolves to the restored message.
            var messageId = _dir.Save("/Backup", new Message { Name = "m", Data = new Blob { Format = BlobFormat.TextXml, Data = data } });
            _dir.Save("/Backup", new Link { Name = "l", Target = messageId });
            // The same unique temporary path is a folder for the file system export and a zip file
            // for the archive export, and each is deleted its own way at the end.
            var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + suffix);
            _engine.SetGlobalValue("path", path);

            // Only messages and links are exported; /Backup is removed before import, so the
            // import must create the folder again.
            _engine.Execute(export + "(path, DET_MESSAGE | DET_LINK)");
            _dir.Remove("/Backup");
            _engine.Execute(import + "(path)");

            Assert.IsType<Folder>(_dir.Get("/Backup"));
            Assert.Equal(data, ((Message)_dir.Get("/Backup/m")).Data.Data);
            Assert.Equal("/Backup/m", _dir.GetPathById(((Link)_dir.Get("/Backup/l")).Target));
            if (suffix == "") System.IO.Directory.Delete(path, true); else File.Delete(path);
        }

        [Fact]
        public void PrintShowsEntryWithItsAcl()
        {
            _dir.Save("/", new Folder
            {
                Name = "P",
                AccessControlList = { new AccessControlEntry { Role = "Ops", Permission = Permission.Read | Permission.CreateChildren } }
            });
            var writer = new StringWriter();

            Printer.Print(writer, _engine.Evaluate("$dir.get('/P')"), true);

            // The expected text is a header with the id and name, a creation and update line, then
            // readers, writers (none here) and roles with CreateChildren, which follow from giving
            // Ops Read | CreateChildren.
            Assert.Matches(new Regex(@"^FD\[#\d+\]: P\r?\nC: .+ U: .+\r?\nR: Ops W:  CC: Ops\r?\n"), writer.ToString());
        }

        /// <summary>
        /// Votes prepared and records which outcome the ambient transaction later delivers.
        /// </summary>
        private class Enlistment : IEnlistmentNotification
        {
            public string Outcome;
            public void Prepare(PreparingEnlistment e) { e.Prepared(); }
            public void Commit(System.Transactions.Enlistment e) { Outcome = "commit"; e.Done(); }
            public void Rollback(System.Transactions.Enlistment e) { Outcome = "rollback"; e.Done(); }
            public void InDoubt(System.Transactions.Enlistment e) { e.Done(); }
        }

        [Fact]
        public void TransactionRollsBackOnThrow()
        {
            var enlistment = new Enlistment();
            // enlist joins whatever Transaction.Current is when the script calls it, so the
            // outcome shows what transaction() did with the ambient transaction it opened.
            _engine.SetGlobalFunction("enlist", new Action(() => Transaction.Current.EnlistVolatile(enlistment, EnlistmentOptions.None)));

            // A throw inside the function rolls the transaction back and reaches the caller as a
            // JavaScriptException that keeps the message; a normal return commits it.
            var ex = Assert.Throws<JavaScriptException>(() => _engine.Execute("transaction(function() { enlist(); throw new Error('boom'); })"));
            Assert.Contains("boom", ex.Message);
            Assert.Equal("rollback", enlistment.Outcome);

            _engine.Execute("transaction(function() { enlist(); })");
            Assert.Equal("commit", enlistment.Outcome);
        }

        [Fact]
        public void PromptShowsTheWorkingPathFromTheBundledScripts()
        {
            // As Program.RunInteractively writes the prompt; $wd is defined by 013's bundled Globals.js.
            Assert.Equal("/", _engine.Evaluate<string>("$wd"));
        }

        [Fact]
        public void PromptEndsWhenTheInputEndsWithoutExit()
        {
            // RunInteractively is private and static, so it is found and called by reflection.
            var run = typeof(Flower.Directory.Management.Cmd.Program).GetMethod("RunInteractively", BindingFlags.NonPublic | BindingFlags.Static);
            TextReader stdin = Console.In;
            TextWriter stdout = Console.Out, stderr = Console.Error;
            var output = new StringWriter();
            // The console's input and output are process-wide; they are swapped for in-memory ones
            // and restored in finally so no other test sees them.
            Console.SetIn(new StringReader("1+1\n"));
            Console.SetOut(output);
            Console.SetError(TextWriter.Null);
            try
            {
                // The 30 second wait fails the test, instead of hanging it, if the prompt loop
                // doesn't stop at the end of input.
                Assert.True(System.Threading.Tasks.Task.Run(() => run.Invoke(null, new object[] { _engine })).Wait(TimeSpan.FromSeconds(30)));
            }
            finally
            {
                Console.SetIn(stdin);
                Console.SetOut(stdout);
                Console.SetError(stderr);
            }
            // Expected output: the prompt '/>', the value 2 of 1+1, then a prompt once more before
            // the input runs out.
            Assert.Matches(new Regex(@"^/>2\r?\n/>$"), output.ToString());
        }

        [Fact]
        public void ProcessorStopAndStartReachTheProcessorThroughItsEntry()
        {
            var processor = new RecordingProcessor();
            // A free port is taken when the test runs, so the host does not clash with another
            // listener.
            var address = "net.tcp://127.0.0.1:" + ServicesClientsTests.FreePort() + "/Processor";
            // The configuration register-processor.js gives the processor's entry.
            _dir.Save("/Processors", new Flower.Services.Data.Processor { Name = "P", Configuration = new Blob { Format = BlobFormat.TextXml, Data = Encoding.UTF8.GetBytes(
                "<objects xmlns='http://www.springframework.net'>" +
                " <object id='processor' type='Flower.Directory.Host.Default.ProcessorClient, Flower.Directory.Host.Default'>" +
                "  <constructor-arg name='binding'><object type='System.ServiceModel.NetTcpBinding, System.ServiceModel'><constructor-arg name='securityMode' value='None' /></object></constructor-arg>" +
                "  <constructor-arg name='remoteAddress'><object type='System.ServiceModel.EndpointAddress, System.ServiceModel'><constructor-arg name='uri' value='" + address + "' /></object></constructor-arg>" +
                " </object>" +
                "</objects>") } });

            ServicesClientsTests.OnOwnThread(() =>
            {
                // The host is opened before the script runs and closed in finally, so the port is
                // freed even when the script fails.
                var host = new ServiceHost(processor);
                host.AddServiceEndpoint(typeof(IProcessor), new NetTcpBinding(SecurityMode.None), address);
                host.Open();
                try { _engine.Execute("processor('P').stop(); processor('P').start();"); }
                finally { host.Close(); }
            });

            Assert.Equal(new[] { false, true }, processor.States);
            // An unknown processor name fails inside the script with this message.
            Assert.Contains("The processor not found", Assert.Throws<JavaScriptException>(() => _engine.Execute("processor('Nope').start()")).Message);
        }

        [Fact]
        public void DecommissionProcessorRemovesItsActiveLink()
        {
            var id = _dir.Save("/Processors", new Flower.Services.Data.Processor { Name = "P" });
            _dir.Save("/Processors/Active", new Link { Name = "P", Target = id });

            // Decommissioning removes only the Active link; the processor entry itself stays.
            _engine.Execute("decommissionProcessor('P')");

            Assert.False(_dir.Exists("/Processors/Active/P", DateTime.MinValue));
            Assert.True(_dir.Exists("/Processors/P", DateTime.MinValue));
        }

        [Fact]
        public void ArgumentsSplitAtSlashIntoArgs()
        {
            // Reflection writes by-reference parameters back into this array, so args[1] and
            // args[2] get the results: names before the lone '/' are scripts, and the rest are
            // their arguments.
            var args = new object[] { new[] { "a.js", "b.js", "/", "x", "y" }, null, null };

            typeof(Flower.Directory.Management.Cmd.Program)
                .GetMethod("ParseArgs", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, args);

            Assert.Equal(new[] { "a.js", "b.js" }, args[1]);
            Assert.Equal(new[] { "x", "y" }, args[2]);
        }
    }
}
