/*
 * Tests StateService against an in-memory directory reached through a proxy, with a fake storage
 * the test can inspect and make misbehave. Each test builds a new service inside using blocks and
 * saves states for processes it creates under /Processors/P/Running. It then polls with
 * Eventually, because pushing states to the directory and removing them from storage happen in the
 * background. The storage's Deleting hook and FailRestore flag let a test hold a push partway
 * through or make the storage throw while the service reads its states at construction.
 */
namespace Flower.Tests
{
    using System;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading;
    using Flower.Client;
    using Flower.Directory.Host.Default;
    using Flower.Services;
    using Flower.Services.Data;
    using Flower.StateService;
    using Xunit;

    /// <summary>
    /// The state service (029) over a storage the test supplies, pushing states through 009's
    /// FlowerClient into the in-memory directory joined as in DirectoryTests.
    /// </summary>
    public class StateServiceTests
    {
        /// <summary>
        /// GetLatestState is unsupported here, so every GetLatestState answer the tests check comes
        /// from the service itself rather than from this storage.
        /// </summary>
        private class Storage : IStateStorage
        {
            public readonly ConcurrentDictionary<Guid, StateInfo> States = new ConcurrentDictionary<Guid, StateInfo>();
            public Action<Guid> Deleting = id => { };
            public bool FailRestore;

            public void Save(StateInfo state) { States[state.Id] = state; }
            /// <summary>
            /// Deleting runs before the state is removed, so a test can block a push at that point
            /// while the state is still stored.
            /// </summary>
            public void Delete(Guid stateId) { Deleting(stateId); StateInfo state; States.TryRemove(stateId, out state); }
            public StateInfo GetLatestState(string pid) { throw new NotSupportedException(); }
            /// <summary>
            /// Yields a snapshot of the stored states first and only then throws when FailRestore
            /// is set, so the caller fails after it has already received the states.
            /// </summary>
            public IEnumerable<StateInfo> GetAllStates()
            {
                foreach (var state in States.Values.ToList()) yield return state;
                if (FailRestore) throw new InvalidOperationException("Storage failed.");
            }
            /// <summary>
            /// The indexer throws KeyNotFoundException when the state is no longer stored.
            /// </summary>
            public void UpdateFlags(Guid stateId, StateFlags flags) { States[stateId].Flags = flags; }
        }

        /// <summary>
        /// xUnit creates a new instance for each test, so every test gets its own empty directory
        /// and storage.
        /// </summary>
        private readonly IDirectory _dir =
            new DirectoryProxyProvider().MakeProxy(
                new Flower.MemoryDirectory.Directory(new ScriptEnginePool(1), new DirectoryProxyProvider(), new ProcessesDispatcher()));

        private readonly Storage _storage = new Storage();

        private static Blob Blob(byte b)
        {
            return new Blob { Data = new[] { b }, Format = BlobFormat.BinXml };
        }

        /// <summary>
        /// Checks up to 100 times, 100 ms apart (about 10 s), then checks once more and returns
        /// that final result.
        /// </summary>
        private static bool Eventually(Func<bool> condition)
        {
            for (int i = 0; i < 100 && !condition(); i++) Thread.Sleep(100);
            return condition();
        }

        private bool InDirectory(string pid, Guid stateId)
        {
            // Lists the process's State children, which are named by the state id's string form.
            return _dir.GetChildren(pid, DirectoryEntryTypes.State, SortProperty.Default, SortOrder.Asc, 0, long.MaxValue)
                .Any(s => s.Name == stateId.ToString());
        }

        private string NewProcess()
        {
            return _dir.Save("/Processors/P/Running", new Process { Workflow = "/Workflows/W" });
        }

        [Fact]
        public void KeepsTheLatestStatePerProcessAndPushesKeyAndFinalStates()
        {
            // Seeded before the service is built, so the first assertion shows that the service
            // took it from GetAllStates.
            var restored = new StateInfo { Id = Guid.NewGuid(), Pid = "#restored", Data = Blob(0), ArrivedOn = DateTime.Now };
            _storage.Save(restored);

            using (var client = new FlowerClient(_dir))
            using (var service = new StateService(client, _storage, new StateServiceSettings(), true))
            {
                Assert.Equal(restored.Id, service.GetLatestState("#restored").Id);

                var pid = NewProcess();
                var first = service.Save(pid, Blob(1), false);
                var second = service.Save(pid, Blob(2), false);
                Assert.Equal(second, service.GetLatestState(pid).Id);
                // A second non-key save replaces the first, and the first is removed from storage
                // without being pushed.
                Assert.True(Eventually(() => !_storage.States.ContainsKey(first)));

                // A key state is pushed to the directory and also stays in storage, while the
                // non-key state before it is never pushed.
                var key = service.Save(pid, Blob(3), true);
                Assert.True(Eventually(() => InDirectory(pid, key)));
                Assert.False(InDirectory(pid, second));
                Assert.True(_storage.States.ContainsKey(key));

                var other = NewProcess();
                var last = service.Save(other, Blob(4), false);
                // Marking the latest state as final pushes it, clears the latest state and removes
                // it from storage.
                service.MarkLatestStateAsFinalState(other);
                Assert.True(Eventually(() => service.GetLatestState(other) == null));
                Assert.True(InDirectory(other, last));
                Assert.False(_storage.States.ContainsKey(last));
            }
        }

        [Fact]
        public void PushesANonKeyStateAsFinalWhenItTimesOut()
        {
            using (var client = new FlowerClient(_dir))
            using (var service = new StateService(client, _storage, new StateServiceSettings { StateTimeout = TimeSpan.FromSeconds(1) }, true))
            {
                var pid = NewProcess();
                var id = service.Save(pid, Blob(1), false);
                Assert.Equal(id, service.GetLatestState(pid).Id);

                Assert.True(Eventually(() => service.GetLatestState(pid) == null));
                Assert.True(InDirectory(pid, id));
                Assert.False(_storage.States.ContainsKey(id));
            }
        }

        [Fact]
        public void KeepsANewerStateSavedWhileATimedOutOneIsPushed()
        {
            var pid = NewProcess();
            // The state arrived an hour ago and the timeout is one minute, so it has already timed
            // out when the service starts.
            var old = new StateInfo { Id = Guid.NewGuid(), Pid = pid, Data = Blob(0), ArrivedOn = DateTime.Now.AddHours(-1) };
            _storage.Save(old);
            var pushing = new ManualResetEventSlim();
            var saved = new ManualResetEventSlim();
            // Holds the push of the timed-out state before it commits, until the newer one is saved.
            _storage.Deleting = id => { if (id == old.Id && !pushing.IsSet) { pushing.Set(); saved.Wait(); } };

            using (var client = new FlowerClient(_dir))
            using (var service = new StateService(client, _storage, new StateServiceSettings { StateTimeout = TimeSpan.FromMinutes(1) }, true))
            {
                // Waits until the push of the old state reaches Delete, then saves a newer state
                // while that push is held.
                Assert.True(pushing.Wait(TimeSpan.FromSeconds(10)));
                var newer = service.Save(pid, Blob(1), false);
                saved.Set();

                // Gives the released push time to finish before the check.
                Thread.Sleep(500);
                Assert.Equal(newer, service.GetLatestState(pid).Id);
            }
        }

        [Fact]
        public void StopsItsTimersWhenRestoringFails()
        {
            var pid = NewProcess();
            var restored = new StateInfo { Id = Guid.NewGuid(), Pid = pid, Data = Blob(0), ArrivedOn = DateTime.Now.AddHours(-1) };
            _storage.Save(restored);
            _storage.FailRestore = true;

            using (var client = new FlowerClient(_dir))
            {
                // Construction fails because GetAllStates throws after it has already handed over
                // the restored state.
                Assert.Throws<InvalidOperationException>(() => new StateService(client, _storage, new StateServiceSettings { StateTimeout = TimeSpan.FromSeconds(1) }, true));

                // A running timeout timer would push the restored state within about a second.
                Thread.Sleep(3000);
                // After three seconds with a one-second timeout, the state is still stored and was
                // never pushed.
                Assert.True(_storage.States.ContainsKey(restored.Id));
                Assert.False(InDirectory(pid, restored.Id));
            }
        }
    }
}
