// Stand-in for the platform's array-manager observer chain (Agilent.SA.MAC): each engine object that owns
// buffers has an observer; observers are chained to a parent, the allocation event reaches the children, and
// segments are allocated from managed .NET memory (an unlimited ArrayManager). As that memory is always there, an
// observer that joins a parent is asked at once to allocate its segments (and so are the children it brings).
using System;
using System.Collections.Generic;
using Agilent.Common.MemoryManager;

namespace Agilent.SA.MAC
{
    /// <summary>An engine object that allocates its buffers through an observer chain.</summary>
    public interface IArrayManager
    {
        void AddParentArrayManagerObserver(IArrayManagerObserver parentArrManObserver);
    }

    /// <summary>A link of the observer chain, as handed to AddParentArrayManagerObserver.</summary>
    public interface IArrayManagerObserver
    {
    }

    /// <summary>The allocation side of an observer.</summary>
    public interface IArrayManagerObserverImpl : IArrayManagerObserver, IDisposable
    {
        event EventHandler AllocateArraySegments;
        void AddParentArrayManagerObserver(IArrayManagerObserver parentArrManObserver);
        void RemoveParentArrayManagerObserver(IArrayManagerObserver parentArrManObserver);
        ArraySegmentEx<T> AllocSegment<T>(ArraySegmentEx<T> segmentToAllocate, int maxLength);
    }

    public class ArrayManagerObserver : IArrayManagerObserverImpl, IArrayManagerObserver
    {
        private readonly List<ArrayManagerObserver> _parents = new List<ArrayManagerObserver>();
        private readonly List<ArrayManagerObserver> _children = new List<ArrayManagerObserver>();

        public event EventHandler AllocateArraySegments;

        public void AddParentArrayManagerObserver(IArrayManagerObserver parentArrManObserver)
        {
            ArrayManagerObserver parent = parentArrManObserver as ArrayManagerObserver;
            if (parent != null && !_parents.Contains(parent))
            {
                _parents.Add(parent);
                lock (parent._children)
                {
                    parent._children.Add(this);
                }
                RaiseAllocateArraySegmentsEvent();
            }
        }

        public void RemoveParentArrayManagerObserver(IArrayManagerObserver parentArrManObserver)
        {
            ArrayManagerObserver parent = parentArrManObserver as ArrayManagerObserver;
            if (parent != null && _parents.Remove(parent))
            {
                lock (parent._children)
                {
                    parent._children.Remove(this);
                }
            }
        }

        /// <summary>The memory the segments come from: managed memory, without limit.</summary>
        public ArrayManager<T> GetArrayManager<T>()
        {
            return new ArrayManager<T>();
        }

        public ArraySegmentEx<T> AllocSegment<T>(ArraySegmentEx<T> segmentToAllocate, int maxLength)
        {
            return GetArrayManager<T>().Allocate(segmentToAllocate, maxLength);
        }

        /// <summary>Asks this observer's owner, then every child down the chain, to allocate its segments.</summary>
        public void RaiseAllocateArraySegmentsEvent()
        {
            AllocateArraySegments?.Invoke(this, EventArgs.Empty);
            ArrayManagerObserver[] children;
            lock (_children)
            {
                children = _children.ToArray();
            }
            foreach (ArrayManagerObserver child in children)
            {
                child.RaiseAllocateArraySegmentsEvent();
            }
        }

        public void Dispose()
        {
            foreach (ArrayManagerObserver parent in _parents.ToArray())
            {
                RemoveParentArrayManagerObserver(parent);
            }
            AllocateArraySegments = null;
        }
    }
}
