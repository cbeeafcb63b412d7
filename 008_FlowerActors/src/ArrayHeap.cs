/*
 * Binary heap stored in level order in an array, ordered so that Peek and Pop return the item the
 * comparer ranks lowest. Add places the item last and sifts it up; Pop moves the last item to the
 * root and sifts it down. Parent and child indices are computed from the level of a slot. Steal
 * removes items from the array tail. No locking is done here; PriorityQueue wraps every call in
 * its lock.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace Flower.Actors
{
    public class ArrayHeap<T> : ICollection, IEnumerable<T>
    {
        private const int DEFAULT_CAPACITY = 10;

        private readonly IComparer<T> _comparer;
        private T[] _data;
        private int _count;

        /// <summary>
        /// Reads slots in array order, not priority order; PriorityQueue uses this for copies.
        /// </summary>
        internal T this[int i]
        {
            get
            {
                if (i >= _count)
                    throw new IndexOutOfRangeException();
                return _data[i];
            }
        }

        public ArrayHeap(IComparer<T> comparer)
            : this(DEFAULT_CAPACITY, comparer)
        {
        }

        /// <summary>
        /// Initial array size; Add doubles it whenever full.
        /// </summary>
        public ArrayHeap(int capacity, IComparer<T> comparer)
        {
            _comparer = comparer;
            _data = new T[capacity];
            _count = 0;
        }

        public int Count
        {
            get
            {
                return _count;
            }
        }

        /// <summary>
        /// Index of the first slot on a level: level 2 gives (1 &lt;&lt; 2) - 1 = 3.
        /// </summary>
        public static int LevelBase(int level)
        {
            return (1 << level) - 1;
        }

        /// <summary>
        /// Counts the powers of two not above idx + 1. For idx 4, i = 5, and j = 1, 2, 4 gives 3
        /// steps, so level 2.
        /// </summary>
        public static int LevelOf(int idx)
        {
            int level = 0;
            for (int j = 1, i = idx + 1; j <= i; j <<= 1)
                ++level;
            return level - 1;
        }

        /// <summary>
        /// idx 4 is on level 2 at offset 4 - 3 = 1; the parent is LevelBase(1) + (1 &gt;&gt; 1) =
        /// 1, the same as (4 - 1) / 2.
        /// </summary>
        public static int ParentIndex(int idx)
        {
            if (idx == 0)
                throw new ArgumentException("idx");

            var level = LevelOf(idx);
            return LevelBase(level - 1) + ((idx - LevelBase(level)) >> 1);
        }

        /// <summary>
        /// idx 2 is on level 1 at offset 1; the left child is LevelBase(2) + (1 &lt;&lt; 1) = 5.
        /// The root is returned directly.
        /// </summary>
        public static int LeftChildIndex(int idx)
        {
            if (idx == 0)
                return 1;

            var level = LevelOf(idx);
            return LevelBase(level + 1) + ((idx - LevelBase(level)) << 1);
        }

        public void Swap(int i1, int i2)
        {
            var tmp = _data[i1];
            _data[i1] = _data[i2];
            _data[i2] = tmp;
        }

        public T Peek()
        {
            if (_count == 0)
                throw new InvalidOperationException("The heap is empty.");
            return _data[0];
        }

        public void Add(T item)
        {
            // Doubles when full, so 10 slots become 20.
            if (_data.Length == _count)
            {
                var t = new T[_count * 2];
                Array.Copy(_data, t, _count);
                _data = t;
            }

            var i = _count++;
            _data[i] = item;

            if (i > 0)
            {
                int p;
                T v;
                // Sift up: swap with the parent while the parent compares greater, stopping at the
                // root.
                do
                {
                    p = ParentIndex(i);
                    v = _data[p];
                    if (_comparer.Compare(v, item) > 0)
                    {
                        Swap(i, p);
                        i = p;
                    }
                    else
                        break;
                }
                while (i != 0);
            }
        }

        public T Pop()
        {
            if (_count == 0)
                throw new InvalidOperationException("The heap is empty.");

            var result = _data[0];
            // The last item moves to the root and its old slot is cleared so the array drops the
            // reference.
            _data[0] = _data[--_count];
            _data[_count] = default(T);

            if (_count > 1)
            {
                int p = 0, li, ri;
                // pv is the moving item; it follows p down through the swaps.
                var pv = _data[0];
                for (; ; )
                {
                    li = LeftChildIndex(p);
                    if (li >= _count)
                        break;

                    ri = li + 1;
                    // Only a left child exists, so it alone is compared.
                    if (ri >= _count)
                    {
                        if (_comparer.Compare(pv, _data[li]) > 0)
                        {
                            Swap(p, li);
                            p = li;
                        }
                        else
                            break;
                    }
                    else
                    {
                        var lv = _data[li];
                        var rv = _data[ri];
                        // The smaller child is chosen and ties go left. With pv 9, left 4 and
                        // right 3, the item swaps with the right child.
                        if (_comparer.Compare(lv, rv) > 0)
                        {
                            if (_comparer.Compare(pv, rv) > 0)
                            {
                                Swap(p, ri);
                                p = ri;
                            }
                            else
                                break;
                        }
                        else if (_comparer.Compare(pv, lv) > 0)
                        {
                            Swap(p, li);
                            p = li;
                        }
                        else
                            break;
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Removes the last count slots in array order; count 0 returns an empty array. Cutting a
        /// tail off a level-order heap leaves every remaining parent in place, so the heap stays
        /// ordered.
        /// </summary>
        public T[] Steal(int count)
        {
            if (count > _count)
                throw new InvalidOperationException("Too many items to steal.");
            var result = new T[count];
            var start = _count - count;
            for (int resi = 0, i = start; i < _count; i++, resi++)
            {
                result[resi] = _data[i];
                _data[i] = default(T);
            }
            _count = start;
            return result;
        }

        /// <summary>
        /// Copies in raw array order.
        /// </summary>
        public void CopyTo(Array array, int index)
        {
            for (int i = 0, j = index; i < _count; i++, j++)
                array.SetValue(_data[i], j);
        }

        public bool IsSynchronized
        {
            get { return false; }
        }

        public object SyncRoot
        {
            get { return this; }
        }

        private IEnumerable<T> Enumerate()
        {
            // Throws if the count changes between yields; a swap that keeps the count is not
            // detected.
            var s = _count;
            for (int i = 0; i < s; i++)
            {
                yield return _data[i];
                if (_count != s)
                    throw new InvalidOperationException("Collection was modified; enumeration operation may not execute.");
            }
        }

        public IEnumerator GetEnumerator()
        {
            return Enumerate().GetEnumerator();
        }

        IEnumerator<T> IEnumerable<T>.GetEnumerator()
        {
            return Enumerate().GetEnumerator();
        }
    }
}
