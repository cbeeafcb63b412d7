/*
 * Tests the in-memory directory set up as a host sets it up: the directory and its script engines,
 * processes dispatcher and proxy advices. Most tests call the bundled scripts, named with '@',
 * through Run, and read each process's status from the folder that holds it. Together they cover
 * storing and listing entries, queues, locks, joins, suspension, choosing a processor and
 * resolving service containers.
 */
namespace Flower.Tests
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.ServiceModel;
    using System.Text;
    using System.Threading;
    using AopAlliance.Intercept;
    using Flower.Directory.Host.Default;
    using Flower.Directory.Scripting;
    using Flower.Directory.Util;
    using Flower.Services;
    using Flower.Services.Data;
    using Spring.Aop.Support;
    using Xunit;

    /// <summary>
    /// The in-memory directory (017) as a host joins it: with 010's proxy provider, script engine
    /// pool and processes dispatcher; calls go through a proxy like the host's.
    /// </summary>
    public class DirectoryTests
    {
        /// <summary>
        /// xUnit makes a new instance per test, so each test gets its own directory; the pool holds
        /// one engine, which serves every script of a test.
        /// </summary>
        private readonly IDirectory _dir =
            new DirectoryProxyProvider().MakeProxy(
                new Flower.MemoryDirectory.Directory(new ScriptEnginePool(1), new DirectoryProxyProvider(), new ProcessesDispatcher()));

        /// <summary>
        /// Takes name, value pairs, so an odd count throws at nameValues[i + 1]. Each output's
        /// Value is read by reflection from its runtime type, and an output name that comes twice
        /// keeps the last value.
        /// </summary>
        private Dictionary<string, object> Run(string script, params object[] nameValues)
        {
            var args = new List<ScriptParameter>();
            for (int i = 0; i < nameValues.Length; i += 2)
                args.Add(JsConvert.MakeScriptParameter((string)nameValues[i], nameValues[i + 1]));
            var result = new Dictionary<string, object>();
            foreach (var p in _dir.ExecuteScript(script, args))
                result[p.Name] = p.GetType().GetProperty("Value").GetValue(p);
            return result;
        }

        private string NewProcess(string processor)
        {
            // New processes start under the processor's Running folder; the scripts under test
            // move them to Waiting or Pending.
            return _dir.Save("/Processors/" + processor + "/Running", new Process { Workflow = "/Workflows/W" });
        }

        private string StatusOf(string pid)
        {
            // Gives the name of the folder that holds the process, so a process under
            // /Processors/P/Waiting reads as Waiting.
            return DirectoryUtil.LastPathSegment(DirectoryUtil.AncestorPath(_dir.GetPathById(pid), 1));
        }

        [Fact]
        public void SavesReadsAndListsWithSortAndPaging()
        {
            var id = _dir.Save("/A", new Folder { Name = "b" });
            _dir.Save("/A", new Folder { Name = "c" });
            _dir.Save("/A", new Folder { Name = "a" });
            _dir.Save("/A", new Set { Name = "s", MessageType = "T" });

            Assert.Equal("/A/b", _dir.GetPathById(id));
            Assert.Equal("b", _dir.Get(id).Name);
            Assert.Equal(DirectoryEntryTypes.Set, _dir.GetInfo("/A/s").Type);
            Assert.Equal(3, _dir.CountChildren("/A", DirectoryEntryTypes.Folder));
            Func<SortProperty, SortOrder, long, long, string> names = (p, o, offset, limit) =>
                string.Join(",", _dir.GetChildren("/A", DirectoryEntryTypes.Folder, p, o, offset, limit).Select(e => e.Name));
            // The default order is the order of saving, and the Folder filter leaves the Set out.
            Assert.Equal("b,c,a", names(SortProperty.Default, SortOrder.Asc, 0, long.MaxValue));
            Assert.Equal("a,b,c", names(SortProperty.Name, SortOrder.Asc, 0, long.MaxValue));
            // Descending by name with offset 0 and limit 2 gives the first two, c and b.
            Assert.Equal("c,b", names(SortProperty.Name, SortOrder.Desc, 0, 2));
            // The limit is the end position, as the callers page with offset and offset + batch.
            Assert.Equal("b", names(SortProperty.Name, SortOrder.Asc, 1, 2));
            // A second child with a name already taken is refused with a DirectoryFault.
            Assert.Throws<FaultException<DirectoryFault>>(() => _dir.Save("/A", new Folder { Name = "a" }));
        }

        [Fact]
        public void IdsStillResolveAfterMoveRenameAndRemove()
        {
            var a = _dir.Save("/X", new Folder { Name = "A" });
            var b = _dir.Save("/X/A", new Folder { Name = "B" });

            // The moved folder takes its subtree along, and the child's id resolves at the new
            // place.
            _dir.Move("/X/A", "/Y");
            Assert.Equal("/Y/A/B", _dir.GetPathById(b));
            Assert.Equal("B", _dir.Get(b).Name);

            // A null parent with an existing Id saves over that entry, renaming A to A2 here, and
            // the descendant's path follows.
            _dir.Save(null, new Folder { Id = a, Name = "A2" });
            Assert.Equal("/Y/A2/B", _dir.GetPathById(b));

            _dir.Remove("/Y/A2");
            // Removing a folder removes its descendants too, so their ids no longer resolve.
            Assert.Throws<FaultException<DirectoryFault>>(() => _dir.GetPathById(b));
        }

        [Fact]
        public void MovesAndARootSaveKeepEntriesInTheTree()
        {
            var a = _dir.Save("/M", new Folder { Name = "A" });
            _dir.Save("/M/A", new Folder { Name = "B" });
            // Moving a folder into its own descendant is refused, and the folder stays where it
            // was.
            Assert.Throws<FaultException<DirectoryFault>>(() => _dir.Move("/M/A", "/M/A/B"));
            Assert.Equal("/M/A", _dir.GetPathById(a));

            // Moved up inside a Set: the emptied subset folder goes, the destination stays.
            _dir.Save("/Sets/Shared", new Set { Name = "S", MessageType = "T" });
            // Saving the message below the Set creates the subset folders a and b on the way.
            var m = _dir.Save("/Sets/Shared/S/a/b", new Message { Name = "m" });
            _dir.Move(m, "/Sets/Shared/S/a");
            Assert.Equal("m", _dir.Get("/Sets/Shared/S/a/m").Name);
            Assert.Null(_dir.Get("/Sets/Shared/S/a/b"));

            // This directory has only a script engine pool; saving its root back with a null
            // parent must leave it at /.
            var dir = new Flower.MemoryDirectory.Directory(new ScriptEnginePool(1));
            var root = dir.Get("/");
            dir.Save(null, root);
            Assert.Equal("/", dir.GetPathById(root.Id));
        }

        [Fact]
        public void JsScriptUsesDirInAndOut()
        {
            _dir.Save("/Z", new Folder { Name = "F" });
            // The script reads its inputs from $in, sets outputs on $out and calls the directory
            // through $dir, using the DET_, SORT_BY_ and order constants.
            var result = Run(
                "var f = new Folder(); f.name = $in.name + '2';" +
                "$out.id = $dir.save($in.parent, f);" +
                "$out.count = $dir.countChildren($in.parent, DET_FOLDER);" +
                "$out.first = $dir.getChildren($in.parent, DET_ALL, SORT_BY_NAME, DESC, 0, 1)[0].name;" +
                "$out.label = $in.name + '!'; $out.n = [1, 2, 3].length;",
                "parent", "/Z", "name", "F");

            Assert.Equal("/Z/F2", _dir.GetPathById((string)result["id"]));
            // F and F2 make the count 2, and F2 sorts after F, so the descending page of one
            // returns it; script numbers come back as ints.
            Assert.Equal(2, result["count"]);
            Assert.Equal("F2", result["first"]);
            Assert.Equal("F!", result["label"]);
            Assert.Equal(3, result["n"]);
        }

        [Fact]
        public void JsScriptMapsComputedValuesAndGivesOnlyItsOwnOutputs()
        {
            // Capacity comes from the script number 10 / 2 and preferredProcessors from a script
            // array holding a concatenated string; both must map to the entries' .NET types.
            Run("var s = new Set(); s.name = 'S'; s.messageType = 'T'; s.capacity = 10 / 2; $dir.save('/Sets/Shared', s);" +
                "var w = new Workflow(); w.name = 'W'; w.definitionType = 'T'; w.preferredProcessors = ['P' + $in.n]; $dir.save('/Workflows', w);",
                "n", "1");
            Assert.Equal(5, ((Set)_dir.Get("/Sets/Shared/S")).Capacity);
            Assert.Equal(new[] { "P1" }, ((Workflow)_dir.Get("/Workflows/W")).PreferredProcessors);

            // The same pooled engine runs both scripts.
            Assert.ThrowsAny<Exception>(() => Run("$out.a = 1; $out.b = 2; throw new Error('x');"));
            // Only a comes back: the outputs the failed script set on the shared engine do not
            // carry over.
            Assert.Equal(new[] { "a" }, Run("$out.a = 3;").Keys);
        }

        [Fact]
        public void EnqueueAndDequeueWakeEachOthersWaiters()
        {
            // Capacity 1 makes the second enqueue find the set full; the ACL is there for the
            // message to take over.
            _dir.Save("/Sets/Shared", new Set
            {
                Name = "Q", MessageType = "T", Capacity = 1,
                AccessControlList = new List<AccessControlEntry> { new AccessControlEntry { Role = "R", Permission = Permission.Read | Permission.Write | Permission.CreateChildren } }
            });
            string consumer = NewProcess("P"), producer = NewProcess("P");

            // Dequeueing from the empty set gives no outputs, parks the consumer and files it
            // under GetWaiters by its pid.
            Assert.Empty(Run("@DequeueMessage", "subset", "/Sets/Shared/Q", "pid", consumer));
            Assert.Equal("Waiting", StatusOf(consumer));
            Assert.NotNull(_dir.Get("/Sets/Shared/Q/GetWaiters/" + consumer));

            var message = new Message { Name = "m1", Data = 5.ToBlob(BlobFormat.TextXml) };
            // The enqueue succeeds and wakes the consumer: it goes back to Pending and its waiter
            // entry goes away.
            Assert.Equal(true, Run("@EnqueueMessage", "subset", "/Sets/Shared/Q", "message", message, "pid", producer)["result"]);
            Assert.Equal("Pending", StatusOf(consumer));
            Assert.Null(_dir.Get("/Sets/Shared/Q/GetWaiters/" + consumer));

            // The set is full: the producer is parked until a message is taken.
            Assert.Equal(false, Run("@EnqueueMessage", "subset", "/Sets/Shared/Q", "message", new Message { Name = "m2" }, "pid", producer)["result"]);
            Assert.Equal("Waiting", StatusOf(producer));

            // Taking m1 frees room in the set, so the waiting producer is moved back to Pending.
            var taken = (Message)Run("@DequeueMessage", "subset", "/Sets/Shared/Q", "pid", consumer)["message"];
            Assert.Equal(5, BlobUtil.To<int>(taken.Data));
            Assert.Equal("Pending", StatusOf(producer));
            // The message took the set's rights, less CreateChildren.
            var acl = taken.AccessControlList.Single();
            Assert.Equal("R", acl.Role);
            Assert.Equal(Permission.Read | Permission.Write, acl.Permission);
        }

        [Fact]
        public void LockIsCountedPerOwnerAndUnlockWakesTheWaiter()
        {
            _dir.Save("/Sets/Shared", new Set { Name = "Locks", MessageType = "T" });
            string p1 = NewProcess("P"), p2 = NewProcess("P");
            var r = new List<string> { "/Sets/Shared/Locks/r" };
            Func<string, string, Dictionary<string, object>> lockAs = (owner, pid) =>
                Run("@Lock", "resources", r, "owner", owner, "pid", pid);

            // An empty resources list means nothing was refused. Owner A takes the same lock
            // twice, and the unlocks below depend on that count of two.
            Assert.Empty((IList<string>)lockAs("A", p1)["resources"]);
            Assert.Empty((IList<string>)lockAs("A", p1)["resources"]);
            // A refused lock returns the resources it could not get, with their owners, and parks
            // the process.
            var refused = lockAs("B", p2);
            Assert.Equal(r, (IList<string>)refused["resources"]);
            Assert.Equal(new[] { "A" }, (IList<string>)refused["owners"]);
            Assert.Equal("Waiting", StatusOf(p2));

            Run("@Unlock", "resources", r, "owner", "A");
            // One Unlock by A still leaves one hold, so B is refused again.
            Assert.Equal(r, (IList<string>)lockAs("B", p2)["resources"]);

            Run("@Unlock", "resources", r, "owner", "A");
            // The second Unlock frees the lock and wakes p2, and B then gets it.
            Assert.Equal("Pending", StatusOf(p2));
            Assert.Empty((IList<string>)lockAs("B", p2)["resources"]);
        }

        [Fact]
        public void StartProcessPicksTheLeastLoadedOrPreferredProcessor()
        {
            // Each processor gets Pending and Running folders, and the Active links below make
            // both of them choosable.
            foreach (var p in new[] { "P1", "P2" })
            {
                _dir.Save("/Processors", new Processor { Name = p });
                _dir.Save("/Processors/" + p, new Folder { Name = "Pending" });
                _dir.Save("/Processors/" + p, new Folder { Name = "Running" });
            }
            // P1 starts with one running process, so the first start of W, which has no
            // preference, goes to P2.
            var busy = NewProcess("P1");
            _dir.Save("/Processors/Active", new Link { Name = "P1", Target = "/Processors/P1" });
            _dir.Save("/Processors/Active", new Link { Name = "P2", Target = "/Processors/P2" });
            _dir.Save("/Workflows", new Workflow { Name = "W", DefinitionType = "T" });
            _dir.Save("/Workflows", new Workflow { Name = "V", DefinitionType = "T", PreferredProcessors = new List<string> { "P2" } });
            Func<string, Dictionary<string, object>> start = wf => Run("@StartProcess",
                "workflow", wf,
                "newProcess", new Process { Workflow = wf },
                "initialState", new State { Data = 1.ToBlob(BlobFormat.TextXml) },
                "localSets", new List<DirectoryEntry> { new Set { Name = "S", MessageType = "T" } });

            var first = start("/Workflows/W");
            var pid = (string)first["pid"];
            Assert.Equal("P2", first["processorName"]);
            Assert.Equal("/Processors/P2/Pending/" + pid, _dir.GetPathById(pid));
            // The new process gets one State child from initialState, a link under /Processes by
            // workflow name, and its local sets under /Sets/Local by pid.
            Assert.Single(_dir.GetChildren(pid, DirectoryEntryTypes.State, SortProperty.Default, SortOrder.Asc, 0, 0));
            Assert.NotNull(_dir.Get("/Processes/W/" + pid));
            Assert.NotNull(_dir.Get("/Sets/Local/" + pid + "/S"));

            // P2 now has one pending process; once P1's process breaks, P1 is the less loaded.
            Run("@ChangeProcessStatus", "pid", busy, "status", "Broken");
            Assert.Equal("P1", start("/Workflows/W")["processorName"]);
            // V prefers P2, so it goes there even though P2 is now the more loaded.
            Assert.Equal("P2", start("/Workflows/V")["processorName"]);

            // Saving the workflow again drops the dispatcher's cached preference.
            var v = (Workflow)_dir.Get("/Workflows/V");
            v.PreferredProcessors = new List<string> { "P1" };
            _dir.Save("/Workflows", v);
            Assert.Equal("P1", start("/Workflows/V")["processorName"]);
        }

        [Fact]
        public void DispatcherPicksTheLeastLoadedOfSeveralPreferredProcessors()
        {
            var dir = new Flower.MemoryDirectory.Directory(null);
            // Pending counts are 0, 2 and 1. P1 is the least loaded of all but not preferred, so
            // among P2 and P3 the choice is P3 with one.
            foreach (var p in new[] { Tuple.Create("P1", 0), Tuple.Create("P2", 2), Tuple.Create("P3", 1) })
            {
                dir.Save("/Processors", new Processor { Name = p.Item1 });
                dir.Save("/Processors/" + p.Item1, new Folder { Name = "Pending" });
                dir.Save("/Processors/" + p.Item1, new Folder { Name = "Running" });
                for (int i = 0; i < p.Item2; i++)
                    dir.Save("/Processors/" + p.Item1 + "/Pending", new Process { Workflow = "/Workflows/V" });
                dir.Save("/Processors/Active", new Link { Name = p.Item1, Target = "/Processors/" + p.Item1 });
            }
            dir.Save("/Workflows", new Workflow { Name = "V", DefinitionType = "T", PreferredProcessors = new List<string> { "P2", "P3" } });

            Assert.Equal("P3", new ProcessesDispatcher { Directory = dir }.SelectProcessor("/Workflows/V"));
        }

        /// <summary>Notified by the processor notifier through the processor's configuration.</summary>
        public class NotifiedProcessor : IProcessor
        {
            /// <summary>
            /// Static because Spring builds the processor from its type name, and the test never
            /// holds that instance.
            /// </summary>
            public static readonly ManualResetEventSlim Notified = new ManualResetEventSlim();
            public void CheckPendingProcesses() { Notified.Set(); }
            public void IsRunning(bool state) { }
        }

        private class FailingFirstGetChildren : IMethodInterceptor
        {
            private int _calls;

            public object Invoke(IMethodInvocation invocation)
            {
                // Interlocked.Increment lets only the very first GetChildren call fail, even when
                // calls come from several threads; every other call goes through.
                if (invocation.Method.Name == "GetChildren" && Interlocked.Increment(ref _calls) == 1)
                    throw new InvalidOperationException("The directory is not reachable.");
                return invocation.Proceed();
            }
        }

        [Fact]
        public void ProcessorIsNotifiedAfterTheFirstLoadOfProcessorsFailed()
        {
            var memory = new Flower.MemoryDirectory.Directory(null);
            // The configuration names the nested type with '+', so Spring creates a
            // NotifiedProcessor, and its notification sets the static event.
            memory.Save("/Processors", new Processor { Name = "N", Configuration = new Blob { Format = BlobFormat.TextXml, Data = Encoding.UTF8.GetBytes(
                "<objects xmlns='http://www.springframework.net'>" +
                " <object id='processor' type='Flower.Tests.DirectoryTests+NotifiedProcessor, Flower.Tests' />" +
                "</objects>") } });
            memory.Save("/Processors/N", new Folder { Name = "Pending" });
            // The failing interceptor wraps the memory directory with no other advices, and the
            // notification advice sits above it, so its own reads go through the failing layer.
            var flaky = new DirectoryProxyProvider(new[] { new DefaultPointcutAdvisor(new FailingFirstGetChildren()) }).MakeProxy(memory, 0);
            var dir = new DirectoryProxyProvider().MakeProxy(flaky, DirectoryProxyProvider.Advices.ProcessorNotification);

            // The first save's notification finds the directory failing; the second one's must get through.
            dir.Save("/Processors/N/Pending", new Process { Workflow = "/Workflows/W" });
            dir.Save("/Processors/N/Pending", new Process { Workflow = "/Workflows/W" });

            // The ten second wait ends the test with a failure, not a hang, if no notification
            // arrives.
            Assert.True(NotifiedProcessor.Notified.Wait(TimeSpan.FromSeconds(10)));
        }

        [Fact]
        public void JoiningProcessIsWokenWhenTheProcessFinishes()
        {
            string target = NewProcess("P"), joiner = NewProcess("P");

            // Waiting on an unfinished process returns true and the wait link's id, and parks the
            // joiner.
            var join = Run("@WaitProcess", "pid", target, "waiterPid", joiner);
            Assert.Equal(true, join["wait"]);
            Assert.Equal("Waiting", StatusOf(joiner));

            Run("@ChangeProcessStatus", "pid", target, "status", "Finished");
            Assert.Equal("Pending", StatusOf(joiner));
            // The released link is already gone; erasing the process's wait links still succeeds.
            Run("@RemoveAll", "items", new List<string> { (string)join["waitLinkId"] });
            // Waiting on a process that has finished returns false, so the joiner is not parked.
            Assert.Equal(false, Run("@WaitProcess", "pid", target, "waiterPid", joiner)["wait"]);
        }

        [Fact]
        public void SuspendedProcessIsListedForItsProcessorUntilResumed()
        {
            var pid = NewProcess("P");
            // The fractional timeout checks that it comes back as the same double, not rounded.
            var linkId = (string)Run("@Suspend", "pid", pid, "until", 1500000000000.25)["linkId"];
            Assert.Equal("Waiting", StatusOf(pid));

            // The page returns pids, timeouts and link ids as lists in matching order.
            var page = Run("@GetSuspended", "processorName", "P", "offset", 0, "limit", 100);
            Assert.Equal(new[] { pid }, (IList<string>)page["pids"]);
            Assert.Equal(new[] { 1500000000000.25 }, (IList<double>)page["timeouts"]);
            Assert.Equal(new[] { linkId }, (IList<string>)page["linkIds"]);

            // Resuming as the processor does: back to Pending, and the link removed.
            Run("@ChangeProcessStatus", "pid", pid, "status", "Pending");
            _dir.Remove(linkId);
            Assert.Empty((IList<string>)Run("@GetSuspended", "processorName", "P", "offset", 0, "limit", 100)["pids"]);
        }

        [Fact]
        public void ServiceContainersAndAssembliesAreResolvedForTheClient()
        {
            // Every container gets the same small configuration blob; G sits under
            // /Services/Flower and comes back as a global container.
            Func<string, ServiceContainer> container = name => new ServiceContainer { Name = name, Configuration = 0.ToBlob(BlobFormat.TextXml) };
            _dir.Save("/Services/Flower", container("G"));
            var mailId = _dir.Save("/Services", container("Mail"));

            var first = Run("@GetServiceContainer", "serviceContainerPath", "/Services/Mail", "globalServiceContainers", new List<DirectoryEntry>());
            var globals = (IList<DirectoryEntry>)first["globalServiceContainers"];
            Assert.Equal("G", globals.Single().Name);
            // The first call, given no known globals, returns the global G as well as Mail itself.
            Assert.Equal(mailId, ((DirectoryEntry)first["serviceContainer"]).Id);
            // A client holding the current global containers gets none back.
            Assert.False(Run("@GetServiceContainer", "serviceContainerPath", "/Services/Mail", "globalServiceContainers", globals).ContainsKey("globalServiceContainers"));

            var known = new List<DirectoryEntry> { _dir.Get(mailId) };
            Func<IList<string>> expired = () => (IList<string>)Run("@GetExpiredServiceContainersIds", "serviceContainers", known)["expiredServiceContainersIds"];
            Assert.Empty(expired());
            // Mail counts as expired only once it is saved again after the copy held in known was
            // read; the sleep puts time between the two.
            System.Threading.Thread.Sleep(20);
            _dir.Save(null, _dir.Get(mailId));
            Assert.Equal(new[] { mailId }, expired());

            _dir.Save("/Assemblies/A", new Assembly { Name = "1.0.0.0", Image = new byte[] { 42 } });
            _dir.Save("/Assemblies/A", new Link { Name = "Latest", Target = "/Assemblies/A/1.0.0.0" });
            // GetResolveLinks follows the Latest link and returns the Assembly entry it targets,
            // with its image.
            Assert.Equal(new byte[] { 42 }, ((Assembly)Run("@GetResolveLinks", "path", "/Assemblies/A/Latest")["result"]).Image);
        }
    }
}
