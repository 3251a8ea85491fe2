// Stand-in for the platform memory manager: hands out segments of one managed array (or, unlimited, of fresh
// .NET arrays) and takes them back.
using System;
using System.Collections.Generic;

namespace Agilent.Common.MemoryManager
{
    public class ArrayManager<T>
    {
        private readonly T[] _array;
        private int _used;

        /// <summary>Manages the given array: segments are carved from it one after the other.</summary>
        public ArrayManager(T[] array)
        {
            _array = array;
        }

        /// <summary>An unlimited manager: each segment gets a .NET array of its own.</summary>
        internal ArrayManager()
        {
        }

        /// <summary>Who uses the memory (diagnostics).</summary>
        public string User { get; set; }

        public int TotalLength { get { return _array == null ? Int32.MaxValue : _array.Length; } }

        public int RemainingLength { get { return _array == null ? Int32.MaxValue : _array.Length - _used; } }

        public ArraySegmentEx<T> GetSegment(int length)
        {
            return Allocate(new ArraySegmentEx<T>(), length);
        }

        internal ArraySegmentEx<T> Allocate(ArraySegmentEx<T> segment, int length)
        {
            if (_array == null)
            {
                segment.Attach(this, new T[length], 0, length);
                return segment;
            }
            if (length > RemainingLength)
            {
                throw new OutOfMemoryException(string.Format("{0}: {1} items asked, {2} left", User, length, RemainingLength));
            }
            segment.Attach(this, _array, _used, length);
            _used += length;
            return segment;
        }

        /// <summary>Gives the first count segments back (all when count is negative); kept-alive ones keep their memory.</summary>
        public void ClearSegments(IList<ArraySegmentEx<T>> segments, int count = -1)
        {
            int n = count < 0 ? segments.Count : Math.Min(count, segments.Count);
            for (int i = 0; i < n; i++)
            {
                if (segments[i] != null && segments[i].Parent == this && !segments[i].KeepAlive)
                {
                    segments[i].Detach();
                }
            }
        }
    }
}
