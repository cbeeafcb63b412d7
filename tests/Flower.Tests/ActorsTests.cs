/*
 * Tests the actor library by what it does from outside: a heap's pop order and Steal, an actor
 * that takes from a priority queue lowest first, a bounded actor's capacity and Stop, and an
 * object pool's reuse. The actor tests hold the actor on a gated message and poll the queue's
 * Count until it has been taken, so later messages pile up behind it. Results go into a shared
 * list under lock because Process may run on a thread other than the test's.
 */
namespace Flower.Tests
{
    using System;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading;
    using Flower.Actors;
    using Xunit;

    public class ActorsTests
    {
        [Fact]
        public void ArrayHeapPopsInComparerOrderAndStealKeepsTheRoot()
        {
            // A fixed seed keeps the 200 values, and so any failure, repeatable.
            var rnd = new Random(7);
            var items = Enumerable.Range(0, 200).Select(_ => rnd.Next(1000)).ToList();
            var heap = new ArrayHeap<int>(1, Comparer<int>.Default);
            foreach (var i in items) heap.Add(i);

            // Steal(50) takes 50 items out but must leave the smallest, the root, in place; 150
            // then remain and still pop in ascending order.
            heap.Steal(50);
            Assert.Equal(items.Min(), heap.Peek());

            var popped = new List<int>();
            while (heap.Count > 0) popped.Add(heap.Pop());
            Assert.Equal(150, popped.Count);
            Assert.Equal(popped.OrderBy(i => i), popped);
            Assert.Throws<InvalidOperationException>(() => heap.Pop());
        }

        private class Msg : IMessage<List<int>>
        {
            public int Priority;
            public ManualResetEventSlim Gate;
            /// <summary>
            /// Blocks on Gate when one is set, so a test can hold the actor on this message while
            /// others are queued.
            /// </summary>
            public void Process(List<int> done)
            {
                if (Gate != null) Gate.Wait();
                lock (done) done.Add(Priority);
            }
        }

        [Fact]
        public void ActorOverPriorityQueueTakesTheLowestMessageFirst()
        {
            var done = new List<int>();
            var gate = new ManualResetEventSlim(false);
            var queue = new PriorityQueue<Msg>(Comparer<Msg>.Create((a, b) => a.Priority.CompareTo(b.Priority)));
            using (var actor = new Actor<List<int>, Msg>(done, queue))
            {
                // Priority -1 sorts before every later message, so this gated one is taken first.
                // The loop waits until it is taken, so the five next messages queue behind the
                // blocked actor and are ordered by the comparer.
                actor.Send(new Msg { Priority = -1, Gate = gate });
                while (queue.Count > 0) Thread.Sleep(5);
                foreach (var p in new[] { 5, 3, 9, 1, 7 })
                    actor.Send(new Msg { Priority = p });
                gate.Set();
                Assert.True(actor.WaitAllMessages(TimeSpan.FromSeconds(10)));
            }
            lock (done) Assert.Equal(new[] { -1, 1, 3, 5, 7, 9 }, done);
        }

        /// <summary>
        /// Two senders that pass the open gate of a bounded actor together both add; the gate
        /// still closes at the capacity later on, and Stop releases a sender waiting on it.
        /// </summary>
        [Fact]
        public void BoundedActorKeepsItsCapacityAndStopReleasesAWaitingSender()
        {
            var done = new List<int>();
            var gate0 = new ManualResetEventSlim(false);
            var gate1 = new ManualResetEventSlim(false);
            var queue = new ConcurrentQueue<Msg>();
            var actor = new Actor<List<int>, Msg>(done, queue, 1);
            actor.Send(new Msg { Gate = gate0 });
            while (queue.Count > 0) Thread.Sleep(5);

            Thread[] senders;
            // The test holds the queue's monitor while both senders start, and waits until each
            // thread is waiting, so they are let go together. Both must then add, leaving two
            // messages against a capacity of 1.
            lock (queue)
            {
                senders = new[] { new Thread(() => actor.Send(new Msg { Gate = gate1 })), new Thread(() => actor.Send(new Msg { Gate = gate1 })) };
                foreach (var t in senders) t.Start();
                while (senders.Any(t => (t.ThreadState & ThreadState.WaitSleepJoin) == 0)) Thread.Sleep(5);
            }
            foreach (var t in senders) Assert.True(t.Join(5000));
            // The actor finishes the first message and blocks on one of the gate1 messages; the
            // other stays queued and fills the capacity.
            gate0.Set();
            while (queue.Count > 1) Thread.Sleep(5);

            // The first Send here must wait at the full queue, so the thread is still running
            // after 500 ms; background threads keep a thread left blocked from holding the process
            // open.
            var late = new Thread(() => { actor.Send(new Msg()); actor.Send(new Msg()); }) { IsBackground = true };
            late.Start();
            Assert.False(late.Join(500));

            // Stop is started while the actor is still blocked and must reach a wait; once gate1
            // is released, Stop must return and free the waiting late sender.
            var stopper = new Thread(actor.Stop) { IsBackground = true };
            stopper.Start();
            while ((stopper.ThreadState & ThreadState.WaitSleepJoin) == 0) Thread.Sleep(5);
            gate1.Set();
            Assert.True(stopper.Join(5000));
            Assert.True(late.Join(5000));
            actor.Dispose();
        }

        private class Pooled { public int Inits, Cleanups; }

        [Fact]
        public void ObjectPoolReusesReturnedObjectsAfterCleanup()
        {
            // The first action runs on every Get and the second on every Return: a is got twice
            // and returned once, giving 2 and 1.
            var pool = new ObjectPool<Pooled>(1, o => o.Inits++, o => o.Cleanups++);
            var a = pool.Get();
            var b = pool.Get();
            pool.Return(a);
            pool.Return(b);   // grows past the capacity of 1

            // Objects come back last in, first out, and the second Return kept b even though it
            // went past the capacity of 1.
            Assert.Same(b, pool.Get());
            Assert.Same(a, pool.Get());
            Assert.Equal(2, a.Inits);
            Assert.Equal(1, a.Cleanups);
            Assert.NotSame(a, pool.Get());
        }
    }
}
