// Stand-in for the platform's local trace history: a ring of a fixed number of arrays (slots) of a fixed width,
// in managed memory, each stored array with its start and stop time. Slot 1 is the newest stored array, higher
// slots are older; slot 0 is the array being acquired, of which only the start and stop times are kept here.
// A new array overwrites the oldest when the ring is full. TraceStorage drives it; all access locks the
// engine's sync root.
using System;
using Keysight.NativeMemory.Arrays;

namespace Agilent.SA.Utils
{
    public class RingArrayStorage
    {
        private readonly object _syncRoot;
        private DoubleArray[] _arrays;      // by ring position; null while not allocated
        private double[] _start = new double[0];
        private double[] _stop = new double[0];
        private double _pendingStart = double.NaN;
        private double _pendingStop = double.NaN;
        private int _capacity;
        private int _width;
        private int _newest;                // ring position of slot 1
        private int _count;
        private double _fillValue;

        public RingArrayStorage(object syncRoot)
        {
            _syncRoot = syncRoot;
        }

        internal bool Allocated
        {
            get { lock (_syncRoot) { return _arrays != null; } }
        }

        /// <summary>Number of slots (stored arrays the ring can hold).</summary>
        internal int Capacity
        {
            get { lock (_syncRoot) { return _capacity; } }
        }

        internal int Count
        {
            get { lock (_syncRoot) { return _count; } }
        }

        /// <summary>Allocates slots arrays of width points; returns true when stored arrays were dropped.</summary>
        internal bool Allocate(int slots, int width)
        {
            lock (_syncRoot)
            {
                if (_arrays != null && slots == _capacity && width == _width)
                {
                    return false;
                }
                bool dropped = _count > 0;
                _capacity = slots;
                _width = width;
                _arrays = new DoubleArray[_capacity];
                for (int i = 0; i < _capacity; i++)
                {
                    _arrays[i] = new DoubleArray(_width);
                }
                _start = new double[_capacity];
                _stop = new double[_capacity];
                ResetTimes(double.NaN);
                _newest = 0;
                _count = 0;
                return dropped;
            }
        }

        /// <summary>Gives the memory back; the slot count and width are kept for a later Allocate.</summary>
        internal void Release()
        {
            lock (_syncRoot)
            {
                _arrays = null;
                _start = new double[0];
                _stop = new double[0];
                _count = 0;
            }
        }

        /// <summary>Forgets the stored arrays: the first size points of every array become value, all times time.</summary>
        internal bool Clear(int size, double value, double time)
        {
            lock (_syncRoot)
            {
                bool dropped = _count > 0;
                _fillValue = value;
                if (_arrays != null)
                {
                    int n = Math.Min(size, _width);
                    foreach (DoubleArray array in _arrays)
                    {
                        for (int i = 0; i < n; i++)
                        {
                            array[i] = value;
                        }
                    }
                }
                ResetTimes(time);
                _newest = 0;
                _count = 0;
                return dropped;
            }
        }

        /// <summary>
        /// Stores length points of source from offset on. In place (slot >= 1) writes that slot; otherwise the array
        /// becomes the newest (slot 1), or replaces the newest when overWrite. A new newest array gets the start
        /// given and the stop time of slot 0.
        /// </summary>
        internal void Store(double[] source, int offset, int length, double start, int slot, bool inPlace, bool overWrite)
        {
            lock (_syncRoot)
            {
                if (_arrays == null || _capacity == 0)
                {
                    return;
                }
                int position;
                if (inPlace && slot >= 1)
                {
                    if (slot > _capacity)
                    {
                        return;
                    }
                    position = Position(slot);
                    _count = Math.Max(_count, slot);
                }
                else
                {
                    if (!overWrite || _count == 0)
                    {
                        _newest = (_newest + 1) % _capacity;
                        _count = Math.Min(_count + 1, _capacity);
                    }
                    position = _newest;
                    _stop[position] = _pendingStop;
                }
                _start[position] = start;

                DoubleArray target = _arrays[position];
                int n = Math.Min(length, _width);
                target.CopyFrom(source, offset, 0, n);
                for (int i = n; i < _width; i++)
                {
                    target[i] = _fillValue;
                }
            }
        }

        /// <summary>The array stored in slot (1 = newest); null while not allocated.</summary>
        internal DoubleArray ArrayAt(int slot)
        {
            lock (_syncRoot)
            {
                if (_arrays == null || _capacity == 0)
                {
                    return null;
                }
                return _arrays[Position(Math.Min(Math.Max(slot, 1), _capacity))];
            }
        }

        internal double GetStart(int slot)
        {
            lock (_syncRoot)
            {
                if (slot == 0)
                {
                    return _pendingStart;
                }
                return InRange(slot) ? _start[Position(slot)] : double.NaN;
            }
        }

        internal double GetStop(int slot)
        {
            lock (_syncRoot)
            {
                if (slot == 0)
                {
                    return _pendingStop;
                }
                return InRange(slot) ? _stop[Position(slot)] : double.NaN;
            }
        }

        internal void SetStart(int slot, double value)
        {
            lock (_syncRoot)
            {
                if (slot == 0)
                {
                    _pendingStart = value;
                }
                else if (InRange(slot))
                {
                    _start[Position(slot)] = value;
                }
            }
        }

        internal void SetStop(int slot, double value)
        {
            lock (_syncRoot)
            {
                if (slot == 0)
                {
                    _pendingStop = value;
                }
                else if (InRange(slot))
                {
                    _stop[Position(slot)] = value;
                }
            }
        }

        /// <summary>The start times by slot: [0] the array being acquired, [1..] the stored ones, newest first.</summary>
        internal double[] StartTimes()
        {
            lock (_syncRoot)
            {
                double[] times = new double[_start.Length + 1];
                times[0] = _pendingStart;
                for (int slot = 1; slot <= _start.Length; slot++)
                {
                    times[slot] = _start[Position(slot)];
                }
                return times;
            }
        }

        private bool InRange(int slot)
        {
            return _arrays != null && slot >= 1 && slot <= _capacity;
        }

        private int Position(int slot)
        {
            return ((_newest - (slot - 1)) % _capacity + _capacity) % _capacity;
        }

        private void ResetTimes(double time)
        {
            for (int i = 0; i < _start.Length; i++)
            {
                _start[i] = time;
                _stop[i] = time;
            }
            _pendingStart = time;
            _pendingStop = time;
        }
    }
}
