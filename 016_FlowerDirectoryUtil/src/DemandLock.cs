/*
 * Makes transactions that demand the same named resource run one at a time, in the order they
 * first demand it, and holds each one until its transaction completes. Acquire puts one barrier
 * per transaction and resource into a per-resource queue kept in Locks, then blocks until every
 * barrier ahead of it is set. A TransactionCompleted handler clears the front of the queue, drops
 * the queue once it is empty, and sets the barrier to wake the next waiter. Work on both maps and
 * the draining runs under lock (Locks).
 */
using Flower.Logging;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using System.Transactions;

namespace Flower.Directory.Util
{
    public static class DemandLock
    {
        private static readonly Log Log = LogManager.CreateLog(typeof(DemandLock).Name);
        /// <summary>
        /// The timeout applies to each barrier ahead separately, so a transaction behind two others
        /// can wait up to about 60 seconds in total.
        /// </summary>
        private static readonly TimeSpan LockWaitingTimeout = TimeSpan.FromSeconds(30);

        /// <summary>
        /// This is a plain Dictionary, so every read and write of it goes through lock (Locks); an
        /// entry is removed once its queue is drained empty.
        /// </summary>
        private static readonly Dictionary<string, ConcurrentQueue<AutodisposableEvent>> Locks
            = new Dictionary<string, ConcurrentQueue<AutodisposableEvent>>();
        /// <summary>
        /// The key is the transaction's local identifier, then "_", then the resource, so a
        /// transaction that demands the same resource twice gets its existing barrier back.
        /// </summary>
        private static readonly ConcurrentDictionary<string, AutodisposableEvent> TransactionLocks
            = new ConcurrentDictionary<string, AutodisposableEvent>();

        /// <summary>
        /// A one-shot event whose reference count starts at 1 for the pending Set and grows by one
        /// for each thread inside Wait; whichever of these brings the count to zero disposes the
        /// ManualResetEventSlim.
        /// </summary>
        private class AutodisposableEvent
        {
            private readonly ManualResetEventSlim _ev;
            private long _refCount;
            private bool _isSet;

            public AutodisposableEvent()
            {
                _ev = new ManualResetEventSlim();
                _refCount = 1;
            }

            public bool IsSet
            {
                get { return _isSet; }
            }

            public void Set()
            {
                lock (this)
                {
                    _isSet = true;
                    _ev.Set();
                    --_refCount;

                    if (_refCount == 0)
                        _ev.Dispose();
                }
            }

            public bool Wait(TimeSpan timeout)
            {
                lock (this)
                {
                    // Once the event is set it may already be disposed, so the answer comes from
                    // the flag without touching the event.
                    if (_isSet)
                        return true;

                    ++_refCount;
                }

                // The wait happens outside the lock so that Set can take the lock and signal.
                bool res = _ev.Wait(timeout);

                lock (this)
                {
                    --_refCount;

                    if (_refCount == 0)
                        _ev.Dispose();
                }

                return res;
            }
        }

        /// <summary>
        /// Returns once the caller's transaction is first in line for the resource. With no ambient
        /// transaction it returns at once without locking. It throws TimeoutException if a barrier
        /// ahead stays unset too long. Because the completion handler is registered before the
        /// wait, a timed-out transaction still gives up its place when it completes.
        /// </summary>
        public static void Acquire(string resource, Action<Transaction> beforeRelease = null,
            Action<Transaction> afterRelease = null, Action<Exception> onError = null)
        {
            // Get ambient transaction.
            Transaction ambientTransaction = Transaction.Current;
            if (ambientTransaction == null)
            {
                Log.Warning(string.Format("No ambient transaction. Resource {0} will not be locked.", resource));
                return;
            }

            // Create a barrier for this transaction.
            ConcurrentQueue<AutodisposableEvent> barriersQueue;
            AutodisposableEvent thisBarrier;
            lock (Locks)
            {
                if (!Locks.TryGetValue(resource, out barriersQueue))
                {
                    barriersQueue = new ConcurrentQueue<AutodisposableEvent>();
                    Locks.Add(resource, barriersQueue);
                }

                // GetOrAdd runs under lock (Locks), so isNew is true only for the call that
                // created the barrier; later calls neither enqueue it again nor add another
                // handler.
                bool isNew = false;
                thisBarrier = TransactionLocks.GetOrAdd(
                    ambientTransaction.TransactionInformation.LocalIdentifier + "_" + resource,
                    _ =>
                    {
                        isNew = true;
                        return new AutodisposableEvent();
                    });

                if (isNew)
                {
                    barriersQueue.Enqueue(thisBarrier);

                    ambientTransaction.TransactionCompleted += (sender, args) =>
                    {
                        try
                        {
                            Log.Trace(() => string.Format("Transaction {0} is completed.", args.Transaction.TransactionInformation.LocalIdentifier));

                            // A failing beforeRelease goes to onError and does not keep the
                            // barrier from being released.
                            try
                            {
                                if (beforeRelease != null)
                                    beforeRelease(args.Transaction);
                            }
                            catch (Exception e)
                            {
                                if (onError != null)
                                    onError(e);
                            }

                            // Remove barriers for this and all the completed transactions from the front of the queue.
                            AutodisposableEvent bar;
                            // The draining and the release are made under lock (Locks), so of two
                            // transactions completing at once the second sees the first's barrier
                            // set, and no set barrier is left at the front of the queue.
                            lock (Locks)
                            {
                                bool queueDrained = true;
                                // Dequeues this transaction's barrier and any set barriers at the
                                // front, and stops at the first unset barrier of another
                                // transaction. Example: queue [A, B] with B unset; when A
                                // completes, A is dequeued and B stops the loop, so the queue
                                // stays in Locks. Had B completed first, both would be dequeued
                                // and the queue removed.
                                while (barriersQueue.TryPeek(out bar))
                                {
                                    if (!ReferenceEquals(thisBarrier, bar) && !bar.IsSet)
                                    {
                                        queueDrained = false;
                                        break;
                                    }
                                    else
                                        barriersQueue.TryDequeue(out bar);
                                }

                                if (queueDrained)
                                {
                                    // Remove queue from locks.
                                    if (barriersQueue.Count == 0)
                                    {
                                        Log.Trace(() => string.Format("Lock {0} removed by the transaction {1}.", resource, args.Transaction.TransactionInformation.LocalIdentifier));

                                        Locks.Remove(resource);
                                    }
                                }

                                // Release the barrier.
                                thisBarrier.Set();
                            }

                            // Remove barrier from ConcurrentDictionary.
                            TransactionLocks.TryRemove(args.Transaction.TransactionInformation.LocalIdentifier + "_" + resource, out bar);

                            // This runs after the barrier is set, so the next transaction may
                            // already be running.
                            if (afterRelease != null)
                                afterRelease(args.Transaction);
                        }
                        catch (Exception e)
                        {
                            if (onError != null)
                                onError(e);
                        }
                    };
                }
            }

            Log.Trace(() => string.Format("Acquiring resource {0} by the transaction {1}.", resource, ambientTransaction.TransactionInformation.LocalIdentifier));

            // Await for any barriers before this one if any.
            AutodisposableEvent prevBarrier;
            // The front is read again after each wait, because a barrier at the front is dequeued
            // by its own transaction before it is set.
            while (barriersQueue.TryPeek(out prevBarrier) && !ReferenceEquals(thisBarrier, prevBarrier))
            {
                Log.Trace(() => string.Format("Transaction {0} is waiting on a barrier.", ambientTransaction.TransactionInformation.LocalIdentifier));

                if (!prevBarrier.Wait(LockWaitingTimeout))
                    throw new TimeoutException("Demanded lock waiting timeout.");

                Log.Trace(() => string.Format("Transaction {0} resumed after waiting.", ambientTransaction.TransactionInformation.LocalIdentifier));
            }
        }
    }
}
