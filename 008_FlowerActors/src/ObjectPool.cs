/*
 * Reuses instances of T kept on an array stack. Get pops one or creates a new one and runs init on
 * either; Return runs cleanup and pushes, doubling the array when full. A lock guards the stack.
 */
using System;

namespace Flower.Actors
{
    public class ObjectPool<T>
        where T : class, new()
    {
        private const int DEFAULT_POOL_CAPACITY = 10;

        private readonly Action<T> _cleanup;
        private readonly Action<T> _init;
        private T[] _data;
        private int _top;
        private readonly object _syncRoot = new object();

        public ObjectPool()
            : this(DEFAULT_POOL_CAPACITY, null, null)
        {
        }

        public ObjectPool(Action<T> init, Action<T> cleanup)
            : this(DEFAULT_POOL_CAPACITY, init, cleanup)
        {
        }

        public ObjectPool(int capacity, Action<T> init, Action<T> cleanup)
        {
            _cleanup = cleanup;
            _init = init;
            _data = new T[capacity];
            _top = 0;
        }

        private T Init(T obj)
        {
            if (_init != null)
                _init(obj);
            return obj;
        }

        private T Cleanup(T obj)
        {
            if (_cleanup != null)
                _cleanup(obj);
            return obj;
        }

        public T Get()
        {
            // The check outside the lock skips locking for an empty pool; it is repeated inside
            // because another thread may empty the pool in between.
            if (_top > 0)
            {
                lock (_syncRoot)
                {
                    if (_top > 0)
                        return Init(_data[--_top]);
                    else
                        return Init(new T());
                }
            }
            else
                return Init(new T());
        }

        public void Return(T obj)
        {
            lock (_syncRoot)
            {
                // Grows so Return never drops an object: 10 slots become 20.
                if (_top == _data.Length)
                {
                    var t = new T[_data.Length * 2];
                    Array.Copy(_data, t, _data.Length);
                    _data = t;
                }

                _data[_top++] = Cleanup(obj);
            }
        }
    }
}
