// Stand-in for the platform's native-memory arrays: fixed-length lists over a managed array. DoubleArray is the
// double flavour the trace storage hands out; NativeArray copies managed data into them.
using System;
using System.Collections;
using System.Collections.Generic;

namespace Keysight.NativeMemory.Arrays
{
    /// <summary>A fixed-length array; Dispose gives its memory back (it is then empty).</summary>
    public class SpannedArray<T> : IList<T>, IDisposable
    {
        private T[] _items;

        public SpannedArray(int length)
        {
            _items = new T[length];
        }

        public int Length
        {
            get { return _items.Length; }
        }

        public int Count
        {
            get { return _items.Length; }
        }

        public bool IsReadOnly
        {
            get { return false; }
        }

        public T this[int index]
        {
            get { return _items[index]; }
            set { _items[index] = value; }
        }

        /// <summary>Copies all of source to the start of this array.</summary>
        public void CopyFrom(T[] source)
        {
            Array.Copy(source, _items, source.Length);
        }

        internal void CopyFrom(T[] source, int sourceIndex, int destIndex, int count)
        {
            Array.Copy(source, sourceIndex, _items, destIndex, count);
        }

        internal T[] Items
        {
            get { return _items; }
        }

        public void Dispose()
        {
            _items = new T[0];
        }

        public int IndexOf(T item)
        {
            return Array.IndexOf(_items, item);
        }

        public bool Contains(T item)
        {
            return IndexOf(item) >= 0;
        }

        public void CopyTo(T[] array, int arrayIndex)
        {
            _items.CopyTo(array, arrayIndex);
        }

        public IEnumerator<T> GetEnumerator()
        {
            return ((IEnumerable<T>)_items).GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return _items.GetEnumerator();
        }

        // The length is fixed, as for an array.
        public void Add(T item)
        {
            throw new NotSupportedException("fixed-length array");
        }

        public void Insert(int index, T item)
        {
            throw new NotSupportedException("fixed-length array");
        }

        public bool Remove(T item)
        {
            throw new NotSupportedException("fixed-length array");
        }

        public void RemoveAt(int index)
        {
            throw new NotSupportedException("fixed-length array");
        }

        public void Clear()
        {
            Array.Clear(_items, 0, _items.Length);
        }
    }

    public class DoubleArray : SpannedArray<double>
    {
        public DoubleArray(int length)
            : base(length)
        {
        }
    }

    public static class NativeArray
    {
        /// <summary>Copies all of source to the start of destination.</summary>
        public static void CopyFrom<T>(SpannedArray<T> destination, T[] source)
        {
            destination.CopyFrom(source);
        }

        /// <summary>Copies count items of source, from sourceIndex on, into destination from destIndex on.</summary>
        public static void CopyFrom<T>(SpannedArray<T> destination, SpannedArray<T> source, int sourceIndex, int destIndex, int count)
        {
            destination.CopyFrom(source.Items, sourceIndex, destIndex, count);
        }
    }
}
