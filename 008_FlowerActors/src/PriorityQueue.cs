/*
 * Wraps ArrayHeap as a producer-consumer collection so an Actor takes messages in comparer order.
 * Every access holds a reader-writer lock: reads share it, while TryAdd, TryTake and Steal hold it
 * exclusively. Enumeration is not supported; ToArray and CopyTo return raw heap order, not sorted
 * order. Steal lets MultiActor move part of the items to other queues.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;

namespace Flower.Actors
{
    public class PriorityQueue<T> : IProducerConsumerCollection<T>
    {
        private readonly ArrayHeap<T> _heap;
        /// <summary>
        /// The recursion policy lets a thread that holds the lock enter it again.
        /// </summary>
        private readonly ReaderWriterLockSlim _lock = new ReaderWriterLockSlim(LockRecursionPolicy.SupportsRecursion);

        public PriorityQueue(IComparer<T> comparer)
        {
            _heap = new ArrayHeap<T>(comparer);
        }

        public void CopyTo(T[] array, int index)
        {
            _lock.EnterReadLock();
            try
            {
                for (int i = 0, j = index; i < _heap.Count; i++, j++)
                    array[j] = _heap[i];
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
                var result = new T[_heap.Count];
                for (var i = 0; i < result.Length; i++)
                    result[i] = _heap[i];
                return result;
            }
            finally
            {
                _lock.ExitReadLock();
            }
        }

        /// <summary>
        /// Always returns true, since the heap grows without limit.
        /// </summary>
        public bool TryAdd(T item)
        {
            _lock.EnterWriteLock();
            try
            {
                _heap.Add(item);
                return true;
            }
            finally
            {
                _lock.ExitWriteLock();
            }
        }

        /// <summary>
        /// Returns false on an empty heap, otherwise pops the highest-priority item.
        /// </summary>
        public bool TryTake(out T item)
        {
            _lock.EnterWriteLock();
            try
            {
                if (_heap.Count == 0)
                {
                    item = default(T);
                    return false;
                }
                item = _heap.Pop();
                return true;
            }
            finally
            {
                _lock.ExitWriteLock();
            }
        }

        public IEnumerator<T> GetEnumerator()
        {
            // Callers must use ToArray or CopyTo instead.
            throw new NotSupportedException();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            throw new NotSupportedException();
        }

        public void CopyTo(Array array, int index)
        {
            _lock.EnterReadLock();
            try
            {
                _heap.CopyTo(array, index);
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
            // Reports true because every member takes the internal lock.
            get { return true; }
        }

        public object SyncRoot
        {
            // MultiActor also locks on this object around Steal.
            get { return this; }
        }

        /// <summary>
        /// Takes floor(Count * amount) items from the heap tail, not the front: 5 items at 0.5 give
        /// 2, and 1 item gives an empty array.
        /// </summary>
        internal T[] Steal(double amount)
        {
            if (amount < 0 || amount > 1)
                throw new ArgumentException("Amount must be between 0 and 1.", "amount");

            _lock.EnterWriteLock();
            try
            {
                var c = (int)Math.Floor(_heap.Count * amount);
                if (c > 0)
                    return _heap.Steal(c);
                else
                    return new T[0];
            }
            finally
            {
                _lock.ExitWriteLock();
            }
        }
    }
}
