// Stand-in for the C5 collections library, written from the callers in this project (only the
// members they use); not the maker's code.
using System;
using System.Collections;
using System.Collections.Generic;

namespace C5
{
	/// <summary>Names one item in a priority queue so that it can be deleted later.</summary>
	public interface IPriorityQueueHandle<T>
	{
	}

	/// <summary>
	/// Priority queue (a binary min-heap here) with handles for deleting any item. Enumeration
	/// goes through the heap's internal array (not sorted).
	/// </summary>
	public class IntervalHeap<T> : IEnumerable<T>
	{
		private sealed class Handle : IPriorityQueueHandle<T>
		{
			public int Index = -1;
		}

		private readonly IComparer<T> _comparer;
		private readonly List<T> _items = new List<T>();
		private readonly List<Handle> _handles = new List<Handle>();

		public IntervalHeap()
			: this(Comparer<T>.Default)
		{
		}

		public IntervalHeap(IComparer<T> comparer)
		{
			_comparer = comparer;
		}

		public int Count { get { return _items.Count; } }

		public bool IsEmpty { get { return _items.Count == 0; } }

		public bool Add(T item)
		{
			Insert(item, null);
			return true;
		}

		/// <summary>Adds the item; a null handle gets a new one, a handle may be reused after its item was deleted.</summary>
		public bool Add(ref IPriorityQueueHandle<T> handle, T item)
		{
			var h = handle as Handle;
			if (h == null)
			{
				h = new Handle();
				handle = h;
			}

			Insert(item, h);
			return true;
		}

		public T Delete(IPriorityQueueHandle<T> handle)
		{
			return RemoveAt(((Handle)handle).Index);
		}

		public T FindMin()
		{
			return _items[0];
		}

		public T DeleteMin()
		{
			return RemoveAt(0);
		}

		public T[] ToArray()
		{
			return _items.ToArray();
		}

		public IEnumerator<T> GetEnumerator()
		{
			return _items.GetEnumerator();
		}

		IEnumerator IEnumerable.GetEnumerator()
		{
			return GetEnumerator();
		}

		private void Insert(T item, Handle handle)
		{
			_items.Add(item);
			_handles.Add(handle);
			if (handle != null) handle.Index = _items.Count - 1;
			SiftUp(_items.Count - 1);
		}

		private T RemoveAt(int index)
		{
			var item = _items[index];
			if (_handles[index] != null) _handles[index].Index = -1;

			var last = _items.Count - 1;
			if (index != last)
			{
				Move(last, index);
				_items.RemoveAt(last);
				_handles.RemoveAt(last);
				SiftDown(index);
				SiftUp(index);
			}
			else
			{
				_items.RemoveAt(last);
				_handles.RemoveAt(last);
			}

			return item;
		}

		private void SiftUp(int i)
		{
			while (i > 0)
			{
				var parent = (i - 1) / 2;
				if (_comparer.Compare(_items[i], _items[parent]) >= 0) break;
				Swap(i, parent);
				i = parent;
			}
		}

		private void SiftDown(int i)
		{
			while (true)
			{
				int left = 2 * i + 1, right = left + 1, min = i;
				if (left < _items.Count && _comparer.Compare(_items[left], _items[min]) < 0) min = left;
				if (right < _items.Count && _comparer.Compare(_items[right], _items[min]) < 0) min = right;
				if (min == i) break;
				Swap(i, min);
				i = min;
			}
		}

		private void Move(int from, int to)
		{
			_items[to] = _items[from];
			_handles[to] = _handles[from];
			if (_handles[to] != null) _handles[to].Index = to;
		}

		private void Swap(int a, int b)
		{
			T item = _items[a];
			Handle handle = _handles[a];
			Move(b, a);
			_items[b] = item;
			_handles[b] = handle;
			if (handle != null) handle.Index = b;
		}
	}

	/// <summary>Hash set with the C5 member names the callers use.</summary>
	public class HashSet<T>
	{
		private readonly System.Collections.Generic.HashSet<T> _set = new System.Collections.Generic.HashSet<T>();

		public void AddAll(IEnumerable<T> items)
		{
			_set.UnionWith(items);
		}

		public bool Contains(T item)
		{
			return _set.Contains(item);
		}
	}
}
