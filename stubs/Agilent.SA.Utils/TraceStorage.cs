// Stand-in for the platform's trace storage: the trace history (spectrogram slots) of the engine's traces, one
// RingArrayStorage per storage index (0 spectrogram, 1 powergram, ... as StoredGramType numbers them). Each stored
// array keeps its start and stop time; slot 1 is the newest, slot 0 the trace being acquired. The history lives
// only in the local rings, so the "local" and overall views, and the access and actual slot indexes, are the same.
// With remote access on, a request for a block of arrays goes to the RemoteStorage, which asks the data source
// (the RTSA provider's playback) to store that block again.
using System;
using Keysight.NativeMemory.Arrays;

namespace Agilent.SA.Utils
{
    public class TraceStorage
    {
        private readonly object _syncRoot;
        private readonly RingArrayStorage[] _local;
        private readonly RemoteStorage _remote;
        private readonly int[] _dataToRead;
        private readonly EventHandler[] _cleared;
        private bool _remoteAccess;

        public TraceStorage(object syncRoot, RingArrayStorage[] localStorage, RemoteStorage remoteStorage)
        {
            _syncRoot = syncRoot;
            _local = localStorage;
            _remote = remoteStorage;
            _dataToRead = new int[localStorage.Length];
            _cleared = new EventHandler[localStorage.Length];
        }

        /// <summary>Absolute UTC time (ticks) of time 0 of the stored start and stop times.</summary>
        public long UTCAbsoluteStartTime { get; set; }

        /// <summary>Most stored arrays handed to readers per update (0: no limit).</summary>
        public int LimitTraceStorage { get; set; }

        #region Allocation

        public bool StorageInitialized(int index)
        {
            return _local[index].Allocated;
        }

        /// <summary>Sets up numSlots slots of maxWidth points; a changed shape drops the history.</summary>
        public void InitializeStorage(int index, int numSlots, int maxWidth)
        {
            if (_local[index].Allocate(numSlots, maxWidth))
            {
                RaiseCleared(index);
            }
        }

        /// <summary>Allocates the memory again (same slots) after DeallocateStorage, with the given width.</summary>
        public void ReallocateStorage(int index, int maxWidth)
        {
            if (_local[index].Allocate(_local[index].Capacity, maxWidth))
            {
                RaiseCleared(index);
            }
        }

        public void DeallocateStorage(int index)
        {
            _local[index].Release();
            lock (_syncRoot)
            {
                _dataToRead[index] = 0;
            }
        }

        /// <summary>Number of slots of the history.</summary>
        public int Size(int index)
        {
            return _local[index].Capacity;
        }

        /// <summary>Forgets the history: the first size points of every slot become value, every time becomes timeValue.</summary>
        public void ClearAndDefault(int index, int size, double value, double timeValue)
        {
            _local[index].Clear(size, value, timeValue);
            lock (_syncRoot)
            {
                _dataToRead[index] = 0;
            }
            RaiseCleared(index);
        }

        #endregion

        #region Storing and reading arrays

        /// <summary>
        /// Stores sizeOfData points of array from indexOffset on, with start time slotValue: as the newest array, or
        /// in place into slot slotIndex. publishUpdate gives readers one more array to read.
        /// </summary>
        public void StoreNextArray(int index, int indexOffset, double[] array, int sizeOfData, double slotValue,
            int slotIndex, bool publishUpdate, bool inPlace, bool overWrite)
        {
            _local[index].Store(array, indexOffset, sizeOfData, slotValue, slotIndex, inPlace, overWrite);
            if (publishUpdate)
            {
                AddDataToRead(index, 1);
            }
        }

        public void GetArrayFromIndex(int index, int slot, out DoubleArray array)
        {
            array = _local[index].ArrayAt(slot);
        }

        /// <summary>Makes slots startIndex..stopIndex available; with remote access on the data source stores them again.</summary>
        public void GetBlockOfArrays(int index, long startIndex, long stopIndex)
        {
            bool remote;
            lock (_syncRoot)
            {
                remote = _remoteAccess;
            }
            if (remote && _remote != null)
            {
                _remote.RequestBlock(index, startIndex, stopIndex);
            }
        }

        public int NumOfItemsStored(int index)
        {
            return _local[index].Count;
        }

        public int LocalItemsStored(int index)
        {
            return _local[index].Count;
        }

        public int GetStoredArrayAccessIndex(int index, int actualIndex)
        {
            return actualIndex;
        }

        public int GetStoredArrayActualIndex(int index, int accessIndex)
        {
            return accessIndex;
        }

        /// <summary>Lets block requests go to the remote storage (when paused on live hardware data).</summary>
        public void SetRemoteStorageAccess(bool accessOn)
        {
            lock (_syncRoot)
            {
                _remoteAccess = accessOn;
            }
        }

        #endregion

        #region Slot times

        /// <summary>The start times by slot, [0] being the trace in acquisition.</summary>
        public double[] GetStartArray(int index)
        {
            return _local[index].StartTimes();
        }

        public double GetStartArrayValueAtIndex(int index, int slot)
        {
            return _local[index].GetStart(slot);
        }

        public double GetStopArrayValueAtIndex(int index, int slot)
        {
            return _local[index].GetStop(slot);
        }

        public double GetLocalStartArrayValueAtIndex(int index, int slot)
        {
            return _local[index].GetStart(slot);
        }

        public double GetLocalStopArrayValueAtIndex(int index, int slot)
        {
            return _local[index].GetStop(slot);
        }

        public void SetStartArrayValueAtIndex(int index, int slot, double value)
        {
            _local[index].SetStart(slot, value);
        }

        public void SetStopArrayValueAtIndex(int index, int slot, double value)
        {
            _local[index].SetStop(slot, value);
        }

        #endregion

        #region Readers' bookkeeping

        /// <summary>How many of the newest arrays readers have still to read (at most what is stored and the limit).</summary>
        public int DataToRead(int index)
        {
            int count = _local[index].Count;
            lock (_syncRoot)
            {
                int toRead = Math.Min(_dataToRead[index], count);
                if (LimitTraceStorage > 0)
                {
                    toRead = Math.Min(toRead, LimitTraceStorage);
                }
                return toRead;
            }
        }

        public void AddDataToRead(int index, int amountOfData)
        {
            lock (_syncRoot)
            {
                _dataToRead[index] += amountOfData;
            }
        }

        /// <summary>A reader has read one array.</summary>
        public void DecrementDataToRead(int index)
        {
            lock (_syncRoot)
            {
                if (_dataToRead[index] > 0)
                {
                    _dataToRead[index]--;
                }
            }
        }

        /// <summary>Back to reading only the newest array.</summary>
        public void ResetDataToRead(int index)
        {
            lock (_syncRoot)
            {
                _dataToRead[index] = 1;
            }
        }

        #endregion

        #region Cleared-history notification

        public void ConnectClearedTraceHistoryEvent(int index, EventHandler handler)
        {
            lock (_syncRoot)
            {
                _cleared[index] += handler;
            }
        }

        public void DisconnectClearedTraceHistoryEvent(int index)
        {
            lock (_syncRoot)
            {
                _cleared[index] = null;
            }
        }

        private void RaiseCleared(int index)
        {
            EventHandler handler;
            lock (_syncRoot)
            {
                handler = _cleared[index];
            }
            if (handler != null)
            {
                handler(this, EventArgs.Empty);
            }
        }

        #endregion
    }
}
