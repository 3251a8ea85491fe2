// Stand-in for the platform memory manager's array segment: a window (offset, length, capacity) on a managed
// array that an ArrayManager hands out. It copies, resizes and indexes for real; growing past its capacity
// moves it to a larger array of its own.
using System;

namespace Agilent.Common.MemoryManager
{
    public interface IArraySegmentEx<T>
    {
        int InnerLowerBound { get; }
        int Length { get; }
        T[] InnerArray();
    }

    public class ArraySegmentEx<T> : IArraySegmentEx<T>
    {
        private T[] _array;
        private int _offset;
        private int _maxLength;
        private int _length;

        public ArraySegmentEx()
        {
        }

        /// <summary>The manager the segment was carved from (null when it owns its array).</summary>
        public ArrayManager<T> Parent { get; private set; }

        /// <summary>Keep the memory when the owner clears its segments.</summary>
        public bool KeepAlive { get; set; }

        public int Length { get { return _length; } }

        public int Count { get { return _length; } }

        public int MaxLength { get { return _maxLength; } }

        public int InnerLowerBound { get { return _offset; } }

        public T[] InnerArray()
        {
            return _array;
        }

        /// <summary>The valid part as a standard array of its own.</summary>
        public T[] StdArray { get { return ToArray(); } }

        public T this[int index]
        {
            get { return _array[_offset + index]; }
            set { _array[_offset + index] = value; }
        }

        internal void Attach(ArrayManager<T> parent, T[] array, int offset, int maxLength)
        {
            Parent = parent;
            _array = array;
            _offset = offset;
            _maxLength = maxLength;
            _length = maxLength;
        }

        internal void Detach()
        {
            Attach(null, null, 0, 0);
        }

        /// <summary>Sets the valid length; past the capacity the segment moves to a larger array.</summary>
        public void Resize(int length)
        {
            if (length > _maxLength)
            {
                T[] larger = new T[length];
                if (_array != null)
                {
                    Array.Copy(_array, _offset, larger, 0, _length);
                }
                Attach(null, larger, 0, length);
            }
            _length = length;
        }

        /// <summary>Copies length items of source into the segment at destIndex, growing the valid length to cover them.</summary>
        public void CopyFrom(T[] source, int sourceIndex, int destIndex, int length, bool allowGrow = true)
        {
            int end = destIndex + length;
            if (end > _maxLength && !allowGrow)
            {
                throw new ArgumentOutOfRangeException("length", "the copy does not fit in the segment");
            }
            if (end > _length)
            {
                Resize(end);
            }
            Array.Copy(source, sourceIndex, _array, _offset + destIndex, length);
        }

        public void CopyFrom(T[] source)
        {
            CopyFrom(source, 0, 0, source.Length);
        }

        public void CopyFrom(ArraySegmentEx<T> source, int sourceIndex, int destIndex, int length)
        {
            CopyFrom(source._array, source._offset + sourceIndex, destIndex, length);
        }

        /// <summary>Takes over the valid part of source.</summary>
        public void CopyFrom(ArraySegmentEx<T> source)
        {
            Resize(source._length);
            CopyFrom(source, 0, 0, source._length);
        }

        public void CopyTo(T[] dest, int sourceIndex, int destIndex, int length)
        {
            Array.Copy(_array, _offset + sourceIndex, dest, destIndex, length);
        }

        public void CopyTo(T[] dest, int destIndex)
        {
            CopyTo(dest, 0, destIndex, _length);
        }

        /// <summary>Copies into an array of another element type (e.g. float samples into a double trace).</summary>
        public void CopyTo<TDest>(TDest[] dest, int sourceIndex, int destIndex, int length)
        {
            for (int i = 0; i < length; i++)
            {
                dest[destIndex + i] = (TDest)Convert.ChangeType(_array[_offset + sourceIndex + i], typeof(TDest));
            }
        }

        public void CopyTo<TDest>(TDest[] dest, int destIndex)
        {
            CopyTo(dest, 0, destIndex, _length);
        }

        public T[] ToArray()
        {
            T[] copy = new T[_length];
            if (_length > 0)
            {
                CopyTo(copy, 0);
            }
            return copy;
        }
    }
}
