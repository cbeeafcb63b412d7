/*
 * Wraps a C5 IntervalHeap in a ReaderWriterLockSlim so it can serve as a thread-shared
 * IProducerConsumerCollection. TryAdd and TryTake hold the write lock, while Count, both CopyTo
 * overloads and ToArray hold the read lock, and enumeration goes through ToArray. TryTake removes
 * the smallest item under the heap's comparer, so items come out in priority order rather than
 * insertion order.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using C5;
using System.Threading;

namespace Flower.Processor
{
    public class PriorityQueue<T> : IProducerConsumerCollection<T>
    {
        private readonly IntervalHeap<T> _heap;
        /// <summary>
        /// Recursion is allowed, so a thread already holding this lock may enter it again.
        /// </summary>
        private readonly ReaderWriterLockSlim _lock = new ReaderWriterLockSlim(LockRecursionPolicy.SupportsRecursion);

        public PriorityQueue()
        {
            _heap = new IntervalHeap<T>();
        }

        /// <summary>
        /// The comparer decides which item counts as the minimum and is therefore taken first.
        /// </summary>
        public PriorityQueue(IComparer<T> comparer)
        {
            _heap = new IntervalHeap<T>(comparer);
        }

        public void CopyTo(T[] array, int index)
        {
            _lock.EnterReadLock();
            try
            {
                var i = index;
                foreach (T item in _heap)
                {
                    // Items are copied in the heap's internal layout, not in priority order, and
                    // an array too short from index throws partway through.
                    array[i++] = item;
                }
            }
            finally
            {
                _lock.ExitReadLock();
            }
        }

        public T[] ToArray()
        {
            _lock.EnterReadLock();
            try
            {
                return _heap.ToArray();
            }
            finally
            {
                _lock.ExitReadLock();
            }
        }

        public bool TryAdd(T item)
        {
            _lock.EnterWriteLock();
            try
            {
                // The heap's Add result is passed through as the success flag.
                return _heap.Add(item);
            }
            finally
            {
                _lock.ExitWriteLock();
            }
        }

        public bool TryTake(out T item)
        {
            _lock.EnterWriteLock();
            try
            {
                if (_heap.IsEmpty)
                {
                    item = default(T);
                    return false;
                }

                // FindMin and DeleteMin share one write lock, so two takers can never both receive
                // the same minimum.
                item = _heap.FindMin();
                _heap.DeleteMin();
                return true;
            }
            finally
            {
                _lock.ExitWriteLock();
            }
        }

        /// <summary>
        /// Enumerates a snapshot taken under the lock, so writers cannot change it mid-enumeration.
        /// </summary>
        public IEnumerator<T> GetEnumerator()
        {
            // Later adds or takes are not seen by an enumeration already started.
            return ((IEnumerable<T>)ToArray()).GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        public void CopyTo(Array array, int index)
        {
            _lock.EnterReadLock();
            try
            {
                var i = index;
                foreach (T item in _heap)
                {
                    array.SetValue(item, i++);
                }
            }
            finally
            {
                _lock.ExitReadLock();
            }
        }

        public int Count
        {
            get
            {
                _lock.EnterReadLock();
                try
                {
                    return _heap.Count;
                }
                finally
                {
                    _lock.ExitReadLock();
                }
            }
        }

        public bool IsSynchronized
        {
            // Reports true because every member takes _lock itself.
            get { return true; }
        }

        public object SyncRoot
        {
            get { return this; }
        }
    }
}
