// Stand-in for the platform's remote trace storage: the channel through which the trace storage asks the data
// source (the RTSA provider, which plays stored scans back from the acquisition history into the trace
// storage) for a block of arrays. Requests wait in a buffer and are served one at a time on a worker thread that
// runs between StartDataAccess and StopDataAccess: the worker calls the load delegate the provider set, then
// waits for the provider's ReadComplete (or RequestAbort) before the next one. The arrays themselves go to
// the local rings, so this object holds none.
using System;
using System.Collections.Generic;
using System.Threading;
using Agilent.SA.Types;

namespace Agilent.SA.Utils
{
    public class RemoteStorageEventArgs : EventArgs
    {
        public bool Successful { get; set; }

        /// <summary>A single stored array was played back (at SinglePlaybackIndex), not a block.</summary>
        public bool SingleUpdate { get; set; }

        public long StartIndex { get; set; }

        public long StopIndex { get; set; }

        public long SinglePlaybackIndex { get; set; }

        public StoredGramType StorageType { get; set; }
    }

    public class RemoteStorage : IDisposable
    {
        private struct Request
        {
            public int Index;
            public long Start;
            public long Stop;
        }

        private readonly object _lock = new object();
        private readonly bool[] _served;
        private readonly int _maxItems;
        private readonly TimeSpan _pollInterval;
        private readonly Queue<Request> _requests = new Queue<Request>();
        private readonly AutoResetEvent _requestDone = new AutoResetEvent(false);
        private readonly ManualResetEvent _idle = new ManualResetEvent(true);
        private Func<long, long, StoredGramType, long> _loadData;
        private Func<long, StoredGramType, long> _loadSingleData;
        private Func<int, int> _numberOfItemsStored;
        private Thread _worker;
        private bool _inFlight;

        /// <summary>Raised when the data source has stored the arrays it was asked for.</summary>
        public event EventHandler DataResultsAvailable;

        /// <param name="storageServed">per storage index, whether its requests go to the data source</param>
        /// <param name="numStorages">number of storage indexes</param>
        /// <param name="maxItems">most arrays one request may ask for</param>
        /// <param name="maxWidth">points per array (the arrays are kept by the local rings)</param>
        /// <param name="pollInterval">seconds between the worker's checks for a stop while a request is served</param>
        public RemoteStorage(bool[] storageServed, int numStorages, int maxItems, int maxWidth, double pollInterval)
        {
            _served = new bool[numStorages];
            Array.Copy(storageServed, _served, numStorages);
            _maxItems = maxItems;
            _pollInterval = TimeSpan.FromSeconds(pollInterval);
        }

        #region Data source

        /// <summary>loadData(start, stop, storage) has the source store arrays start..stop; it returns how many it will send (negative: none).</summary>
        public void SetLoadDataDelegate(Func<long, long, StoredGramType, long> loadData)
        {
            lock (_lock)
            {
                _loadData = loadData;
            }
        }

        public void RemoveLoadDataDelegate()
        {
            lock (_lock)
            {
                _loadData = null;
            }
        }

        /// <summary>loadSingleData(slot, storage) has the source store one array.</summary>
        public void SetLoadSingleDataDelegate(Func<long, StoredGramType, long> loadSingleData)
        {
            lock (_lock)
            {
                _loadSingleData = loadSingleData;
            }
        }

        public void RemoveLoadSingleDataDelegate()
        {
            lock (_lock)
            {
                _loadSingleData = null;
            }
        }

        /// <summary>numberOfItemsStored(storage) tells how many arrays the source holds (negative: unknown).</summary>
        public void SetNumberOfItemsStoredDelegate(Func<int, int> numberOfItemsStored)
        {
            lock (_lock)
            {
                _numberOfItemsStored = numberOfItemsStored;
            }
        }

        public void RemoveNumberOfItemsStoredDelegate()
        {
            lock (_lock)
            {
                _numberOfItemsStored = null;
            }
        }

        /// <summary>The data source has finished storing what it was asked for.</summary>
        public void ReadComplete(object sender, EventArgs e)
        {
            _requestDone.Set();
            EventHandler handler = DataResultsAvailable;
            if (handler != null)
            {
                handler(sender, e);
            }
        }

        #endregion

        #region Requests

        /// <summary>Buffers a request for arrays startIndex..stopIndex of a storage index that the source serves.</summary>
        internal void RequestBlock(int index, long startIndex, long stopIndex)
        {
            lock (_lock)
            {
                if (!_served[index] || _loadData == null)
                {
                    return;
                }
                _requests.Enqueue(new Request { Index = index, Start = startIndex, Stop = stopIndex });
                _idle.Reset();
                Monitor.PulseAll(_lock);
            }
        }

        /// <summary>Starts serving buffered requests.</summary>
        public void StartDataAccess()
        {
            lock (_lock)
            {
                if (_worker == null)
                {
                    _worker = new Thread(Serve) { IsBackground = true, Name = "RemoteStorage" };
                    _worker.Start();
                }
            }
        }

        /// <summary>Stops serving requests; the buffered ones are dropped and the one being served is given up.</summary>
        public void StopDataAccess()
        {
            lock (_lock)
            {
                _worker = null;
                _requests.Clear();
                _inFlight = false;
                _idle.Set();
                Monitor.PulseAll(_lock);
            }
        }

        public void ClearStorageRequestBuffer()
        {
            lock (_lock)
            {
                _requests.Clear();
                if (!_inFlight)
                {
                    _idle.Set();
                }
            }
        }

        /// <summary>Blocks until no request is buffered or being served.</summary>
        public void WaitForStorageRequestBufferToClear()
        {
            _idle.WaitOne();
        }

        /// <summary>Gives up the request being served.</summary>
        public void RequestAbort()
        {
            _requestDone.Set();
        }

        // The worker: serves requests while it is the current worker of this storage.
        private void Serve()
        {
            Thread self = Thread.CurrentThread;
            while (true)
            {
                Request request;
                Func<long, long, StoredGramType, long> loadData;
                Func<long, StoredGramType, long> loadSingleData;
                Func<int, int> numberOfItemsStored;
                lock (_lock)
                {
                    while (_worker == self && _requests.Count == 0)
                    {
                        _inFlight = false;
                        _idle.Set();
                        Monitor.Wait(_lock);
                    }
                    if (_worker != self)
                    {
                        return;
                    }
                    request = _requests.Dequeue();
                    _inFlight = true;
                    _requestDone.Reset();
                    loadData = _loadData;
                    loadSingleData = _loadSingleData;
                    numberOfItemsStored = _numberOfItemsStored;
                }
                if (loadData == null)
                {
                    continue;
                }

                // Ask only for what the source holds, and for at most _maxItems arrays.
                long stop = Math.Min(request.Stop, request.Start + _maxItems - 1);
                int held = numberOfItemsStored == null ? -1 : numberOfItemsStored(request.Index);
                if (held >= 0)
                {
                    stop = Math.Min(stop, held - 1);
                }
                if (stop < request.Start)
                {
                    continue;
                }

                StoredGramType storage = (StoredGramType)request.Index;
                long sent = (stop == request.Start && loadSingleData != null)
                    ? loadSingleData(request.Start, storage)
                    : loadData(request.Start, stop, storage);
                if (sent < 0)
                {
                    continue;
                }
                while (!_requestDone.WaitOne(_pollInterval))
                {
                    lock (_lock)
                    {
                        if (_worker != self)
                        {
                            return;
                        }
                    }
                }
            }
        }

        #endregion

        public void Dispose()
        {
            StopDataAccess();
        }
    }
}
