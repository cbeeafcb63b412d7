/*
 * Spreads messages over a fixed set of child actors made by a factory, choosing the next one in
 * turn and forwarding their Error events. When at least two children use a PriorityQueue, a timer
 * fires every second and moves part of the longest such queue to the other priority-queue
 * children, repeating while the imbalance lasts. Stop, Resume, Dispose, WaitAllMessages and
 * Broadcast fan out to every child.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Flower.Actors
{
    public sealed class MultiActor<TProcessor, TMessage> : IActor<TMessage>, IDisposable
        where TMessage: IMessage<TProcessor>
    {
        private const int RebalancingIntervalSec = 1;
        private const int RebalancingMaxDepth = 3;
        private const int RebalancingThreshold = 2;

        private readonly IActor<TMessage>[] _actors;
        private readonly PriorityQueue<TMessage>[] _queueCollections;
        private readonly Timer _rebalancer;

        /// <summary>
        /// Incremented before use, so with 3 actors sends go to 1, 2, 0, 1 and so on.
        /// </summary>
        private long _index;

        public event EventHandler<ActorExceptionEventArgs<TMessage>> Error;

        public IProducerConsumerCollection<TMessage> Queue
        {
            get
            {
                // There is no single queue; messages live in the children's queues.
                return null;
            }
        }

        public MultiActor(int size, Func<int, IActor<TMessage>> actorsFactory)
        {
            _actors = new IActor<TMessage>[size];
            _queueCollections = new PriorityQueue<TMessage>[size];
            var pqCount = 0;
            for (var i = 0; i < size; i++)
            {
                _actors[i] = actorsFactory(i);
                _actors[i].Error += OnError;
                // Children with other queue types get null entries, which rebalancing skips.
                _queueCollections[i] = _actors[i].Queue as PriorityQueue<TMessage>;
                if (_queueCollections[i] != null)
                    pqCount++;
            }
            // The state 0 is the starting recursion depth.
            _rebalancer = pqCount > 1 ? new Timer(Rebalance, 0, TimeSpan.FromSeconds(RebalancingIntervalSec), TimeSpan.FromSeconds(RebalancingIntervalSec)) : null;
        }

        private void Rebalance(object arg)
        {
            var depth = (int)arg;
            var max = 0;
            var maxidx = -1;
            var minLength = Int32.MaxValue;
            for (var i = 0; i < _queueCollections.Length; i++)
            {
                var pqc = _queueCollections[i];
                if (pqc != null)
                {
                    var length = pqc.Count;
                    if (length > max)
                    {
                        max = length;
                        maxidx = i;
                    }
                    if (length < minLength)
                        minLength = length;
                }
            }
            // Moves work only if the longest queue holds more than 2 and the gap exceeds half of
            // it. Lengths 10 and 3 give 0.7, so floor(10 * 0.5) = 5 messages move.
            if (max > RebalancingThreshold && (double)(max - minLength) / max > 0.5)
            {
                TMessage[] stolen;
                lock (_queueCollections[maxidx])
                    stolen = _queueCollections[maxidx].Steal(0.5);
                var idx = 0;
                foreach (var m in stolen)
                {
                    // Skips the source and null entries. A target always exists because the timer
                    // is created only with at least two priority queues.
                    do
                        idx = (idx + 1) % _queueCollections.Length;
                    while (idx == maxidx || _queueCollections[idx] == null);
                    // Send may block if that child's queue is bounded and full.
                    _actors[idx].Send(m);
                }
                if (depth < RebalancingMaxDepth)
                    Rebalance(depth + 1);
            }
        }

        private void OnError(object sender, ActorExceptionEventArgs<TMessage> e)
        {
            if (Error != null)
                Error(sender, e);
        }

        private IActor<TMessage> GetAny()
        {
            var index = Interlocked.Increment(ref _index);
            return _actors[index % _actors.Length];
        }

        public void Send(TMessage message)
        {
            GetAny().Send(message);
        }

        public void Broadcast(TMessage message)
        {
            foreach (var a in _actors)
                a.Send(message);
        }

        public void Broadcast(Func<TMessage> message)
        {
            // The factory is called once per actor, so each gets its own message.
            foreach (var a in _actors)
                a.Send(message());
        }

        public void Dispose()
        {
            if (_rebalancer != null)
                _rebalancer.Dispose();
            foreach (var a in _actors)
                a.Dispose();
        }

        public void Stop()
        {
            // Children stop in parallel so their thread joins overlap.
            Parallel.ForEach(_actors, a => a.Stop());
        }

        public void Resume()
        {
            foreach (var a in _actors)
                a.Resume();
        }

        public bool WaitAllMessages(TimeSpan? timeout)
        {
            var results = new BlockingCollection<bool>();
            // Each child adds exactly one result, and ForEach returns only after all have run, so
            // the Takes below never block.
            Parallel.ForEach(_actors, a =>
            {
                try
                {
                    results.Add(a.WaitAllMessages(timeout));
                }
                catch (Exception)
                {
                    results.Add(false);
                }
            });
            var r = true;
            for (var i = 0; i < _actors.Length; i++)
                r &= results.Take();
            return r;
        }

        public bool IsSuspended
        {
            get
            {
                // True only when every child is suspended.
                return _actors.All(a => a.IsSuspended);
            }
        }
    }
}
