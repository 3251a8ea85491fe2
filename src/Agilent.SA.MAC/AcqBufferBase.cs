using System;
using System.Collections.Generic;
using System.Collections;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using Agilent.SA.Utils;
using Agilent.SA.Types;
using Agilent.SA.GpsaTypes;
using Agilent.SA.Instrument.Shared;
using Agilent.SA.InstInterfaces;
using Agilent.Physics;
using Agilent.SAPhysics.IQPairs;

using System.Net;
using System.Net.Sockets;
using Agilent.Common.MemoryManager;

namespace Agilent.SA.MAC
{
    /// <summary>
    /// Base for acquisition buffers. A buffer moves from the free queue to the physics slot, then
    /// to the client slot, then back to the free queue. All of these moves and _acqState change
    /// under _acqStateLock.
    /// </summary>
    public abstract class AcqBufferBase : DisposableBase, INamedComponent, IArrayManager, IResourceLifeCycle
    {
        #region Fields/members
        /// <summary>
        /// Trace debug switch
        /// </summary>
        protected static TraceSwitch _debug = new DiagTraceSwitch("AcqBuffer", "Control debug output from AcqBuffer instances");

        protected ArrayManagerObserver _arrManObserver;

        /// <summary>
        /// Volatile so reads need no lock. Writes take _acqStateLock so they do not interleave with
        /// state transitions made under it.
        /// </summary>
        protected volatile bool _pipelinedAcqEnabled;
        public bool PipelinedAcqEnabled
        {
            get { return _pipelinedAcqEnabled; }
            set { lock (_acqStateLock) { _pipelinedAcqEnabled = value; } }
        }
        /// <summary>
        /// Defaults to Idle, value 0, so a new instance starts idle.
        /// </summary>
        protected volatile AcqStateType _acqState;

        /// <summary>
        /// Multiple AcqBufferEventArg objects are created and tracked/managed with this list.
        /// </summary>
        protected List<AcqBufferEventArgs> _buffers = new List<AcqBufferEventArgs>(2);
        /// <summary>
        /// _freeBuffers contains buffers that are not being acted upon by Physics or by the client code.
        /// </summary>
        protected Queue<AcqBufferEventArgs> _freeBuffers = new Queue<AcqBufferEventArgs>(2);
        protected readonly int _maxAcqPoints;

        protected PhysicsRequest _physicsRequest;
        protected object _bufferedAcqData;
        protected PhysicsResultEventArgs _lastPhysicsCompleteEventArgs;

        private IAcqStatusNotifier _acqStatusNotifier;
        /// <summary>
        /// Whether or not the AcqBuffer's SweepingState should be updated when acq complete
        /// and go idle.
        /// </summary>
        protected bool _updateSweepingState = true;
        /// <summary>
        /// When false, SetSweepingState and ResetSweepingState leave the notifier untouched.
        /// </summary>
        public bool UpdateSweepingState
        {
            get { return _updateSweepingState; }
            set { lock (_acqStateLock) { _updateSweepingState = value; } }
        }

        /// <summary>
        /// Changed only through Enabled, which acts on transitions alone.
        /// </summary>
        private bool _enabled;

        /// <summary>
        /// A way to request the player to begin playback.
        /// </summary>
        protected IInstrumentEventNotifier _instEventNotifier;
        protected volatile bool _isPlayback;
        protected Guid _playbackRequestId;
        protected EventHandler<PhysicsCompleteEventArgs> _instEventNotifierSendPhysicsCompleteDelegate;

        #region Buffer management
        // the following two objects can be null at any time.  When they are not null, they point
        // to a buffer which can either be filled or emptied.  To ensure correct behavior, the client
        // code should check these objects.

        protected AcqBufferEventArgs _physicsFillingBuffer;
        protected AcqBufferEventArgs _clientProcessingBuffer;

        #endregion Buffer management
        #region Threads
        /// <summary>
        /// Written by OnAcqComplete and compared by IsPhysicsThread from other threads, hence
        /// volatile.
        /// </summary>
        private volatile int _physicsThreadId;
        #endregion Threads
        #region Abort state
        /// <summary>
        /// A ManualResetEvent that represents whether an Abort is complete.
        /// Initially set to non-signaled.
        /// </summary>
        protected ManualResetEvent _abortCompleted = new ManualResetEvent(false);
        #endregion Abort state
        #region RequestID
        /// <summary>
        /// Multiple threads must coordinate to process a valid request, but discard processing of invalid requests.
        /// </summary>
        private Guid _validRequestId = Guid.Empty;

        #endregion RequestID
        #region AcqBufferCompleteEvent
        /// <summary>
        /// AcqBuffers should call this event as part of their internal state transitions.
        /// </summary>
        public event AcqBufferCompleteEventHandler Complete;
        #endregion AcqBufferCompleteEvent
        #region AcqBufferNewDataEvent
        /// <summary>
        /// AcqBuffers should call this event when Physics has new data, and the AcqBuffer state can accomodate
        /// returning new data.
        /// </summary>
        public event AcqBufferNewDataEventHandler NewData;
        #endregion AcqBufferNewDataEvent
        #region AcqAbortCompleteEvent
        /// <summary>
        /// AcqBuffers should call this event when Physics has aborted its acquisition.
        /// </summary>
        public event AbortCompleteEventHandler AbortComplete;
        #endregion AcqAbortCompleteEvent

        /// <summary>
        /// Names of Physics request parameters that are excluded when reading or writing parameter values.
        /// </summary>
        private string[] _independentPars = new string[0];

        /// <summary>
        /// Initial value comes from Diagnostics.NextID and can be overwritten through ID.
        /// </summary>
        private int _id = Diagnostics.NextID;
        private string _name;

        #endregion Fields
        #region Properties
        #region Client side buffering

        /// <summary>
        /// list of IP addresses of the slave analzyers belonging to this analyzer group.
        /// </summary>
        private static List<string> _groupSystemSlaveIPAddressList = new List<string>();

        /// <summary>
        /// When enabled, AcqBuffer will always maintain a buffer which Physics can write to.
        /// When acquisitions complete quickly, Physics can write consecutively to two buffers,
        /// allowing the client to consume data at a less critical rate. When disabled, at most
        /// only one buffer exists and each acquisition requires Physics wait for the client
        /// to read out data between each acquisition.
        /// </summary>
        public static bool EnableClientSideBuffering { get; set; }

        #endregion Client side buffering

        public int ID
        {
            get { return _id; }
            set { _id = value; }
        }

        public string Name
        {
            get
            {
                // Falls back to the runtime type name lazily, so setting null restores that
                // default on the next read.
                if (_name == null)
                    _name = GetType().Name;
                return _name;
            }
            set { _name = value; }
        }

        public string RemoteIPAddress
        {
            get { return _remoteIPAddress; }
            set { _remoteIPAddress = value; }
        }
        public string RemoteInstrumentPort
        {
            get { return _remoteInstrumentPort; }
            set { _remoteInstrumentPort = value; }
        }
        /// <summary>
        /// Always joins the two parts with ':'; with both empty the result is ':' alone.
        /// </summary>
        public string RemoteIpAndInstrumentPort
        {
            get { return _remoteIPAddress + ":" + _remoteInstrumentPort; }
        }
        public string RemoteIPAddressPort
        {
            get
            {
                // Empty unless both parts are non-blank. The format is "address  (port)" with two
                // spaces.
                if (!string.IsNullOrWhiteSpace(_remoteIPAddress) && !string.IsNullOrWhiteSpace(_remoteInstrumentPort))
                    return (_remoteIPAddress + "  (" + _remoteInstrumentPort + ")");
                else
                    return string.Empty;
            }
        }
        private string _remoteIPAddress = string.Empty;
        private string _remoteInstrumentPort = string.Empty;

        public List<string> RemoteIPAddressList
        {
            get { return _remoteIPAddressList; }
        }
        private List<string> _remoteIPAddressList = new List<string>(); //use for MSS

        /// <summary>
        /// Static, so the same list is shared by every instance.
        /// </summary>
        public static List<string> GroupSystemSlaveIPAddressList
        {
            get { return _groupSystemSlaveIPAddressList; }
        }


        /// <summary>
        /// 20000 ms. It is static and writable, so a change affects every instance.
        /// </summary>
        public static int SYNC_TIMEOUT = 5 * 4000;   //milliseconds

        /// <summary>
        /// the id of Remote Instrument's buffer index
        /// </summary>
        public int RemoteInstrumentBuffIdx
        {
            get { return _remoteInstrumentBuffIdx; }
            set { _remoteInstrumentBuffIdx = value; }
        }
        private int _remoteInstrumentBuffIdx = 0;

        /// <summary>
        /// Shortcut to change Remote time out
        /// </summary>
        public static bool RemoteInSync
        {
            get { return _remoteInSync; }
            // Setting true also resets RemoteTimeoutType to None, which does not change any
            // timeout counter. Setting false leaves the type as it is.
            set
            {
                _remoteInSync = value;
                if (_remoteInSync)
                    AcqBufferBase.AcqBufferEventArgs.AcqBufferDataReady.RemoteTimeoutType = AcqBufferEventArgs.AcqBufferDataReady.TimeoutType.None;
            }
        }
        private static bool _remoteInSync = false;

        #endregion Properties
        #region Construction

        /// <summary>
        /// Derived classes should override this constructor and perform
        /// any necessary setup. e.g. instantiate AcqBufferEventArgs instances
        /// like _persistentBuffer.
        /// </summary>
        /// <param name="physicsReq"></param>
        /// <param name="maxAcqPoints">Maximum number of data points expected
        /// in acquisitions done with this buffer.</param>
        public AcqBufferBase(PhysicsRequest physicsReq, int maxAcqPoints)
        {
            _physicsRequest = physicsReq;
            this._maxAcqPoints = maxAcqPoints;

            _arrManObserver = new ArrayManagerObserver();
            _arrManObserver.AllocateArraySegments += OnAllocateArraySegments;

            // CreateBuffer is a virtual call made from the base constructor, so the override runs
            // before the derived constructor body and must not rely on fields that body sets. This
            // first buffer starts free; a second is created only on demand in
            // GiveFreeBufferToPhysics.
            AcqBufferEventArgs persBuffer = CreateBuffer();
            _buffers.Add(persBuffer);
            _freeBuffers.Enqueue(persBuffer);

            // Either service may be absent; every use checks for null.
            this._acqStatusNotifier = InstrumentServiceProvider.GetService<IAcqStatusNotifier>();
            this._instEventNotifier = InstrumentServiceProvider.GetService<IInstrumentEventNotifier>();

            // Runs after the notifier is fetched so CreateEvents can see it, and like CreateBuffer
            // it runs before any derived constructor body.
            CreateEvents();
        }

        #endregion
        #region IDisposable
        protected override void Dispose(bool disposing)
        {
            // Disabling first disconnects the notifier handler, before the observer and the
            // buffers are disposed.
            if (disposing)
            {
                // be good citizens and make sure things are stopped and returned.
                Enabled = false;

                if (_arrManObserver != null)
                {
                    _arrManObserver.AllocateArraySegments -= OnAllocateArraySegments;
                    _arrManObserver.Dispose();
                }

                if (_abortCompleted != null)
                    _abortCompleted.Dispose();

                // A buffer can be in both lists, so it may be disposed twice. The base
                // AcqBufferEventArgs.Dispose allows that because it checks and clears its
                // observer.
                if (_buffers != null)
                {
                    foreach (AcqBufferEventArgs ea in _buffers)
                    {
                        if (ea != null)
                            ea.Dispose();
                    }

                    _buffers.Clear();
                }

                if (_freeBuffers != null)
                {
                    foreach (AcqBufferEventArgs ea in _freeBuffers)
                    {
                        if (ea != null)
                            ea.Dispose();
                    }

                    _freeBuffers.Clear();
                }
            }


            // Cleared on both paths, so later calls that reach these fields throw
            // NullReferenceException instead of using disposed objects.
            _arrManObserver = null;
            _abortCompleted = null;
            _buffers = null;
            _freeBuffers = null;

            base.Dispose(disposing);
        }
        #endregion // IDisposable

        #region events

        public virtual bool Enabled
        {
            get
            {
                return _enabled;
            }
            set
            {
                // Acts only on a change, so repeated sets cannot subscribe twice. Arrays are
                // allocated before handlers connect, and handlers disconnect before Release.
                if (_enabled != value)
                {
                    _enabled = value;

                    if (_enabled)
                    {
                        Prepare();
                        ConnectEvents();
                    }
                    else
                    {
                        DisconnectEvents();
                        Release();
                    }
                }
            }
        }

        /// <summary>
        /// Push the current state into physics
        /// Might also create or modify buffers depending on how
        /// much data we expect to receive.</summary>
        public virtual void Setup()
        {
            bool needAbort = false;

            lock (_acqStateLock)
            {
                // Any acquisition in progress has to be aborted before new settings apply. The
                // stale completion is dropped so it is not processed against the new settings.
                if (_acqState == AcqStateType.FirstAcqInProgress ||
                    _acqState == AcqStateType.SubsequentAcqInProgress ||
                    _acqState == AcqStateType.SubsequentAcqInProgressWithPendingRequest ||
                    _acqState == AcqStateType.SingleShotAcqInProgress ||
                    _acqState == AcqStateType.LastAcqInProgressWithPendingRequest)
                {
                    _lastPhysicsCompleteEventArgs = null;
                    needAbort = true;
                    // changing a setting when some other buffer requires aborting.
                }
                else if (_acqState == AcqStateType.SubsequentAcqCompleted)
                {
                    // Between acquisitions nothing needs aborting: both buffers go back to the
                    // free queue and the state returns to Idle. Physics goes first so that
                    // TakeBufferFromClient's checks catch a buffer both sides share.
                    _lastPhysicsCompleteEventArgs = null;
                    TakeBufferFromPhysics();
                    TakeBufferFromClient();
                    _acqState = AcqStateType.Idle;
                }
                else
                {
                    // other states: physics is cool with any settings changes.
                    // we are in AcqStateType.Idle, so proceed.
                }
            }
            // Called outside _acqStateLock. Abort waits in AbortPhysicsRequest for
            // OnAbortComplete, which must take that lock to finish.
            if (needAbort)
            {
                this.Abort();
            }
        }

        #region acq request starting/canceling

        protected virtual void StartPhysicsRequest()
        {
            // On the thread that last delivered a completion, Process is not called inline. It is
            // queued as a task with a copy of the valid request id. On any other thread it runs at
            // once with no id check.
            if (IsPhysicsThread())
            {
                TraceOutput(this, "StartPhysicsRequest: ID={0} Scheduling Task...", _physicsRequest.RequestID.ToString());
                Task.Factory.StartNew(StartPhysicsRequestAction, new Tuple<AcqBufferBase, Guid>(this, new Guid(_validRequestId.ToByteArray())));
            }
            else
            {
                TraceOutput(this, "StartPhysicsRequest: ID={0} Directly calling...", _physicsRequest.RequestID.ToString());
                _physicsRequest.Process();
            }
        }

        #endregion acq request starting/canceling

        #region acq completion

        /// <summary>Allows the buffer to be used to drive new acquisitions.</summary>
        public void Prepare()
        {
            // Runs each buffer's OnAllocateArraySegments so derived buffers can get their arrays.
            if (_buffers != null)
            {
                foreach (AcqBufferEventArgs bea in _buffers)
                {
                    bea.Allocate();
                }
            }
        }

        /// <summary>Release the buffer from being driven by Physics.</summary>
        public void Release()
        {
        }
        #endregion

        #region Virtual Events Mechanism

        /// <summary>
        /// If CreateEvents() is overridden, should come first.
        /// </summary>
        protected virtual void CreateEvents()
        {
            // The delegate is stored so the same instance is both added and removed.
            if (this._instEventNotifier != null)
            {
                this._instEventNotifierSendPhysicsCompleteDelegate = new EventHandler<PhysicsCompleteEventArgs>(InstEventNotifier_SendPhysicsComplete);
            }
        }

        /// <summary>
        /// If ConnectEvents() is overridden, overridden function
        /// should come first.
        /// </summary>
        protected virtual void ConnectEvents()
        {
            if (this._instEventNotifier != null)
            {
                this._instEventNotifier.SendPhysicsComplete += this._instEventNotifierSendPhysicsCompleteDelegate;
            }
        }

        /// <summary>
        /// If DisconnectEvents() is overridden, overridden function
        /// should come first.
        /// </summary>
        protected virtual void DisconnectEvents()
        {
            if (this._instEventNotifier != null)
            {
                this._instEventNotifier.SendPhysicsComplete -= this._instEventNotifierSendPhysicsCompleteDelegate;
            }
        }

        /// <summary>
        /// Do stuff which must be done in Physics thread after acquisition complete
        /// Applies to both playback and normal processing
        /// </summary>
        /// <param name="sender">origination of the event</param>
        /// <param name="args">args sent with the event</param>
        protected virtual void OnAcqComplete(object sender, object args)
        {
            // IsPhysicsThread compares against this value, so overrides need to call base to keep
            // StartPhysicsRequest's thread test working.
            this._physicsThreadId = Thread.CurrentThread.ManagedThreadId;
        }

        protected virtual void OnAbortComplete(object sender, object args)
        {
            // args must be a PhysicsResultEventArgs, or this cast throws.
            PhysicsResultEventArgs result = (PhysicsResultEventArgs)args;
            bool success = IsAbortSuccessful(result);

            lock (_acqStateLock)
            {
                // In Aborting, Abort is blocked in AbortPhysicsRequest; it is released whatever
                // the result.
                if (_acqState == AcqStateType.Aborting)
                {
                    // the main acquisition thread triggered the abort; it will be blocked on _abortCompleted.WaitOne and unblock shortly.
                    if (success)
                    {
                        this._abortCompleted.Set();
                    }
                    // inconsequential: else clause.
                    else
                    {
                        this._abortCompleted.Set();
                    }
                }
                else
                {
                    // Abort was NOT called by main acquisition thread.  Physics called the abort!  
                    // We don't have an acquisition to continue waiting on.
                    Diagnostics.ReportPhysicsErrors(((PhysicsResultEventArgs)args).ResultInformation, "AcqBufferBase.OnAbortComplete");
                    // Physics aborted without Abort being called: report its errors, go Idle and
                    // leave the event set.
                    _acqState = AcqStateType.Idle;
                    this._abortCompleted.Set();
                }
            }

            // Raised after _acqStateLock is released, so handlers do not run while holding it.
            if (AbortComplete != null)
                AbortComplete(sender, args);
        }

        protected virtual void OnAllocateArraySegments(object sender, EventArgs args)
        {
        }

        protected virtual void InstEventNotifier_SendPhysicsComplete(object sender, PhysicsCompleteEventArgs e)
        {
        }

        #endregion // Virtual Events Mechanism

        #region shared code for managing clientsidebuffering/buffer flow

        protected virtual void SetupClientSideBuffer(PhysicsRequest req)
        {
            GiveFreeBufferToPhysics();
        }

        /// <summary>
        /// Rules: physics holds at most one buffer at a time, and at most two buffers ever exist.
        /// The first call takes the buffer the constructor queued.
        /// </summary>
        protected void GiveFreeBufferToPhysics()
        {
            // for whoever it is who is entitled to give away our buffers, whether that's another type's Setup() or whatever other function, lock first
            lock (_acqStateLock)
            {
                if (_physicsFillingBuffer != null)
                {
                    AssertUtil.DebugAssert("AcqBufferBase.GiveFreeBufferToPhysics()",
                                                    false,
                                                    "_physicsFillingBuffer(" + _physicsFillingBuffer.GetType().ToString()
                                                    + ") is not null. In other words, Physics has already received a buffer to fill new data. Don't give Physics another one.");
                    return;
                }
                else if (_freeBuffers.Count > 0)
                {
                    _physicsFillingBuffer = _freeBuffers.Dequeue();
                    return;
                }
                else if (_freeBuffers.Count == 0)
                {
                    // The only buffer exists but is not free; with the physics slot empty, the
                    // client holds it. Create the second buffer and give that one to physics.
                    if (_buffers.Count == 1)
                    {
                        AcqBufferEventArgs newBuffer = CreateBuffer();
                        _buffers.Add(newBuffer);
                        _freeBuffers.Enqueue(newBuffer);
                        _physicsFillingBuffer = _freeBuffers.Dequeue();
                        return;
                    }
                    else
                    {
                        AssertUtil.DebugAssert("AcqBufferBase.GiveFreeBufferToPhysics()",
                                            false,
                                            "Unexpected _buffers.Count. If we already created two buffers, we cannot create any more. (_buffers.Count="
                                            + _buffers.Count
                                            + ", _freeBuffers.Count="
                                            + _freeBuffers.Count
                                            + ")");
                        return;
                    }
                }
                else
                {
                    AssertUtil.DebugAssert("AcqBufferBase.GiveFreeBufferToPhysics()",
                                            false,
                                            "Unexpected _freeBuffers.Count. Program error? (_buffers.Count=" + _buffers.Count
                                                + ", _freeBuffers.Count=" + _freeBuffers.Count + ")");
                }
            }
        }   // GiveFreeBufferToPhysics()

        protected void GiveFilledBufferToClient()
        {
            lock (_acqStateLock)
            {
                // Moves the buffer, leaving the physics slot empty so the next
                // GiveFreeBufferToPhysics can hand out the other one. The client slot must be
                // empty; otherwise only a debug assert results.
                if (_physicsFillingBuffer != null && _clientProcessingBuffer == null)
                {
                    _clientProcessingBuffer = _physicsFillingBuffer;
                    _physicsFillingBuffer = null;
                    return;
                }
                else
                {
                    AssertUtil.DebugAssert("AcqBufferBase.GiveBufferToClient()",
                                    false,
                                    "_physicsFillingBuffer("
                                        + ((_physicsFillingBuffer != null) ? _physicsFillingBuffer.GetType().ToString() : "null")
                                        + ") must be non-null, AND _clientProcessingBuffer("
                                        + ((_clientProcessingBuffer != null) ? _clientProcessingBuffer.GetType().ToString() : "null")
                                        + ") must be null.");
                }
            }
        }   // GiveFilledBufferToClient()

        protected void SetFilledBufferToClient()
        {
            lock (_acqStateLock)
            {
                // Unlike GiveFilledBufferToClient, physics keeps the buffer, so both slots refer
                // to one instance. The client slot is overwritten without being returned to the
                // free queue.
                if (_physicsFillingBuffer != null)
                {
                    _clientProcessingBuffer = _physicsFillingBuffer;
                    return;
                }
                else
                {
                    AssertUtil.DebugAssert("AcqBufferBase.GiveBufferToClient()",
                                    false,
                                    "_physicsFillingBuffer("
                                        + ((_physicsFillingBuffer != null) ? _physicsFillingBuffer.GetType().ToString() : "null")
                                        + ") must be non-null.");
                }
            }
        }   // SetFilledBufferToClient()

        protected void TakeBufferFromClient()
        {
            lock (_acqStateLock)
            {
                if (_clientProcessingBuffer != null)
                {
                    // The buffer is not queued while physics still holds it or when it is already
                    // queued, so the free queue never gets a duplicate from here.
                    if (_clientProcessingBuffer != _physicsFillingBuffer && !_freeBuffers.Contains(_clientProcessingBuffer))
                        _freeBuffers.Enqueue(_clientProcessingBuffer);
                    _clientProcessingBuffer = null;
                }
            }
        }   // TakeBufferFromClient()

        protected void TakeBufferFromPhysics()
        {
            lock (_acqStateLock)
            {
                // No duplicate check here. Setup and Abort therefore call this before
                // TakeBufferFromClient, whose Contains check then covers a shared buffer.
                if (_physicsFillingBuffer != null)
                {
                    _freeBuffers.Enqueue(_physicsFillingBuffer);
                    _physicsFillingBuffer = null;
                }
            }
        }   // TakeBufferFromPhysics()

        protected virtual void RaiseCompleteEvent(object sender, AcqBufferEventArgs args)
        {
            // Handlers run synchronously on the calling thread.
            if (this.Complete != null)
            {
                this.Complete(sender, args);
            }
        }

        protected void RaiseNewDataEvent(object sender, AcqBufferEventArgs args)
        {
            if (this.NewData != null)
            {
                this.NewData(sender, args);
            }
        }

        #endregion shared code for managing clientsidebuffering/buffer flow

        #region sweeping state handling

        protected void SetSweepingState()
        {
            // Does nothing without a notifier or when UpdateSweepingState is false.
            if (_acqStatusNotifier != null && _updateSweepingState)
            {
                _acqStatusNotifier.SweepingState = true;
            }
        }

        protected void ResetSweepingState()
        {
            if (_acqStatusNotifier != null && _updateSweepingState)
            {
                _acqStatusNotifier.SweepingState = false;
            }
        }

        #endregion sweeping state handling

        #region request ID handling

        protected void GenerateAndSetRequestId(PhysicsRequest req)
        {
            // Each request gets a fresh id. Completions carrying an older id then fail
            // IsRequestIdValid, and queued starts that carry one are skipped.
            _validRequestId = Guid.NewGuid();
            req.RequestID = _validRequestId;
        }

        private void InvalidateRequestId()
        {
            TraceOutput(this, "InvalidateRequestId: Invalidating ID {0}", _validRequestId);
            _validRequestId = Guid.Empty;
        }

        protected bool IsRequestIdValid(PhysicsResultEventArgs args)
        {
            // After Abort replaces the id, results from requests started earlier no longer match.
            var valid = args.RequestID == _validRequestId;
            TraceOutput(this, "IsRequestIdValid: valid={0}", valid);
            return valid;
        }

        #endregion request ID handling

        #region threading helpers

        private bool IsPhysicsThread()
        {
            // True only on the thread that last ran OnAcqComplete.
            return Thread.CurrentThread.ManagedThreadId == _physicsThreadId;
        }

        #endregion threading helpers

        protected static void TraceOutput(AcqBufferBase acqBuffer, string message)
        {
            // Passing the message as an argument keeps any braces in it from being read as format
            // items.
            TraceOutput(acqBuffer, "{0}", message);
        }

        protected static void TraceOutput(AcqBufferBase acqBuffer, string messageFormat, params object[] messageArgs)
        {
            // Type, hash code and current state are included to tell instances apart in the trace.
            Trace.WriteLineIf(_debug.TraceVerbose, acqBuffer.GetType().Name + "(" + acqBuffer.GetHashCode() + "), AcqState=" + acqBuffer._acqState + ": " + string.Format(messageFormat, messageArgs));
        }

        /// <summary>
        /// Shared with derived classes. It guards _acqState, both buffer slots, the free queue and
        /// the request id. Lock order is _abortLock first, then _acqStateLock.
        /// </summary>
        protected object _acqStateLock = new object();
        /// <summary>
        /// Serialises whole Abort calls, including the wait for the physics abort.
        /// </summary>
        private object _abortLock = new object();

        private bool IsAbortSuccessful(PhysicsResultEventArgs args)
        {
            // ResultInformation must not be null. The first entry numbered 100 decides: it must be
            // Informative. With no such entry the abort counts as failed.
            PhysicsInformation[] info = args.ResultInformation;
            bool success = false;

            foreach (PhysicsInformation i in info)
            {
                if (i.Number == 100)
                {
                    if (i.Severity != InformationType.Informative) break;
                    success = true;
                    break;
                }
            }
            return success;
        }

        /// <summary>
        /// Called from the constructor and from GiveFreeBufferToPhysics while _acqStateLock is
        /// held.
        /// </summary>
        protected abstract AcqBufferEventArgs CreateBuffer();
        protected abstract void CopyCompleteDataFromPhysics(PhysicsResultEventArgs physicsArgs);
        protected abstract bool IsAcqSuccessful(AcqBufferEventArgs buffer);

        /// <summary>
        /// To be implemented by all derived classes.
        /// Should run one pass at driving Physics, letting it fill up Physics's buffer.
        /// Should be implemented as a blocking call, should not return until buffers are filled and data is ready to use.
        /// </summary>
        public abstract void Process();
        #endregion

        // actions
        private static Action<object> StartPhysicsRequestAction = (object state) =>
        {
            // The id check and the Process call both run under _acqStateLock, so an Abort cannot
            // invalidate the id between them. A request aborted before the task runs is dropped.
            AcqBufferBase abb = ((Tuple<AcqBufferBase, Guid>)state).Item1;
            Guid g = ((Tuple<AcqBufferBase, Guid>)state).Item2;
            lock (abb._acqStateLock)
            {
                if (g == abb._validRequestId)
                {
                    abb._physicsRequest.Process();
                    TraceOutput(abb, "StartPhysicsRequest: Delegate: ID={0} Process called.", abb._physicsRequest.RequestID.ToString());
                }
                else
                {
                    TraceOutput(abb, "StartPhysicsRequest Delegate: ID={0} Process skipped due to invalid request ID.", abb._physicsRequest.RequestID.ToString());
                }
            }
        };

        /// <summary>
        /// Abort any acquisitions before make sure the instrument is in a known safe condition.
        /// </summary>
        public virtual void Abort()
        {
            AssertUtil.DebugAssert("AcqBufferBase.Abort()", this._physicsRequest != null, "_physicsRequest is null", "");

            ScpiDiagLogger.Mark((INamedComponent)this, "Process", "Aborting " + _acqState.ToString());

            bool enabled = true;

            lock (_abortLock)
            {

                lock (_acqStateLock)
                {
                    // Invalidate the id and mark Aborting under the lock, so completions handled
                    // concurrently see the abort.
                    enabled = _enabled;
                    TraceOutput(this, "Aborting...");
                    // change state under lock to Aborting so we can cancel any acquisitions.
                    InvalidateRequestId();
                    ResetSweepingState();
                    _acqState = AcqStateType.Aborting;
                }

                // The physics abort runs outside _acqStateLock because OnAbortComplete takes it.
                // When disabled, AbortComplete is raised directly with EventArgs.Empty, so
                // handlers must not assume a PhysicsResultEventArgs.
                if (enabled)
                {
                    AbortPhysicsRequest();
                }
                else
                {
                    // to respond to GetAbortStatus we have to call AbortComplete...
                    if (AbortComplete != null)
                        AbortComplete(this, EventArgs.Empty);
                }

                lock (_acqStateLock)
                {
                    // Physics buffer before client buffer, then Idle. This overrides whatever
                    // state OnAbortComplete set.
                    TakeBufferFromPhysics();
                    TakeBufferFromClient();
                    this._acqState = AcqStateType.Idle;
                    TraceOutput(this, "Aborted.");
                }
            }
        }

        protected virtual void AbortPhysicsRequest()
        {
            // Reset first so an earlier signal cannot release WaitOne early. If the completion
            // arrives during _physicsRequest.Abort itself, the event stays set and WaitOne returns
            // at once. There is no timeout.
            _abortCompleted.Reset();
            _physicsRequest.Abort();
            _abortCompleted.WaitOne();
        }

        #region IArrayManager implementations
        protected ArraySegmentEx<T> AllocSegment<T>(ArraySegmentEx<T> segmentToAllocate, int maxLength)
        {
            return _arrManObserver.AllocSegment<T>(segmentToAllocate, maxLength);
        }
        #endregion

        public void AddParentArrayManagerObserver(IArrayManagerObserver parentArrManObserver)
        {
            _arrManObserver.AddParentArrayManagerObserver(parentArrManObserver);
        }

        #region Physics request parameters

        /// <summary>
        /// Read the enum, value type and string properties of the Physics request into a dictionary.
        /// When parName is given, only that property is read.
        /// </summary>
        /// <param name="dicPar">Receives the property names and values; cleared first.</param>
        /// <param name="parName">Optional name of a single property to read.</param>
        public void GetPhysicsRequestParameterValue(Dictionary<string, object> dicPar, string parName = null)
        {
            // Cleared first, so a parName that matches nothing leaves the dictionary empty.
            dicPar.Clear();
            Type reqType = _physicsRequest.GetType();
            PropertyInfo[] props = reqType.GetProperties();
            foreach (PropertyInfo prop in props)
            {
                // Types with no base type, such as object and interfaces, are skipped.
                if (prop.PropertyType == null || prop.PropertyType.BaseType == null)
                    continue;
                // Keeps enums, structs (nullable ones included) and strings; class-typed
                // properties are skipped.
                if (prop.PropertyType.BaseType.Name != "Enum" && prop.PropertyType.BaseType.Name != "ValueType" && prop.PropertyType.Name != "String")
                    continue;
                // Exclusion matching ignores case and surrounding spaces. The list starts empty,
                // so by default nothing is excluded.
                if (_independentPars.Any(p => p.Trim().ToUpper() == prop.Name.Trim().ToUpper()))
                    continue;

                // Unlike the exclusion check, parName must match the property name's case exactly,
                // though surrounding spaces are trimmed.
                if (string.IsNullOrWhiteSpace(parName) || parName.Trim() == prop.Name)
                {
                    dicPar.Add(prop.Name, prop.GetValue(_physicsRequest, null));
                }
            }
        }

        /// <summary>
        /// Write enum, value type and string values from a dictionary into the Physics request.
        /// When parName is given, only that property is written.
        /// </summary>
        /// <param name="dictPar">Property names and the values to set.</param>
        /// <param name="parName">Optional name of a single property to write.</param>
        public void SetPhysicsRequestParameterValue(Dictionary<string, object> dictPar, string parName = null)
        {
            Type reqType = _physicsRequest.GetType();
            foreach (KeyValuePair<string, object> par in dictPar)
            {
                // Every key must name a public property of the request's runtime type.
                PropertyInfo prop = reqType.GetProperty(par.Key);
                if (prop.PropertyType.BaseType.Name != "Enum" && prop.PropertyType.BaseType.Name != "ValueType" && prop.PropertyType.Name != "String")
                    continue;
                if (_independentPars.Any(p => p.Trim().ToUpper() == par.Key.Trim().ToUpper()))
                    continue;

                if (string.IsNullOrWhiteSpace(parName) || parName.Trim() == prop.Name)
                {
                    // Reflection does not convert the value: it must already be assignable to the
                    // property type, so a boxed int cannot set a double property.
                    prop.SetValue(_physicsRequest, par.Value, null);
                }
            }
        }

        /// <summary>
        /// Add or remove the data buffer of a remote instrument. Only supported by derived classes.
        /// </summary>
        public virtual void AddRemoveDataBuffer(string strIp, bool bAdd = true)
        {
            // Only derived classes that override this support it; the base always throws.
            throw new InvalidOperationException("Cannot call AcqBufferBase.AddRemoveDataBuffer(string, bool).");
        }

        #endregion Physics request parameters

        /// <summary>
        /// Values count up from Idle = 0 in this order.
        /// </summary>
        public enum AcqStateType
        {
            Idle = 0,
            SingleShotAcqInProgress,
            FirstAcqInProgress,
            SubsequentAcqInProgress,
            SubsequentAcqInProgressWithPendingRequest,
            SubsequentAcqCompleted,
            LastAcqInProgressWithPendingRequest,
            Aborting, // a/k/a AbortInProgressSomeoneIsWaiting.
        }

        public delegate void AcqBufferCompleteEventHandler(object sender, AcqBufferEventArgs output);
        public delegate void AcqBufferNewDataEventHandler(object sender, AcqBufferEventArgs output);


        #region debug:
        /// <summary>
        /// if engine running remotely, each engine or client will have defferent IP address.
        /// </summary>
        public const int SOCKET_PORT = 3579;
        /// <summary>
        /// Counted in characters before ASCII encoding, which gives one byte per character and
        /// turns non-ASCII characters into '?'.
        /// </summary>
        public const int MAX_LENGTH = 1024;

        /// <summary>
        /// Perform verification of Physics buffer state, to isolate program errors.
        /// </summary>
        [Conditional("DEBUG")]
        protected void VerifyBufferAllocated(ArraySegmentEx<float> buffer)
        {
            // DEBUG-only. In other builds the calls, including the argument expressions, are
            // removed.
            AssertUtil.DebugAssert("AcqBufferBase.VerifyBufferAllocated", (buffer != null && buffer.InnerArray() != null),
                "Client-side buffer is not allocated! buffer=" + ((buffer == null) ? "null" : "not null")
                + ", AcqBuffer.Enabled=" + Enabled
                + ", ArrayManager found=" + (_arrManObserver.GetArrayManager<float>() != null ? "found" : "not found"));
        }

        /// <summary>
        /// Send data to remote socket
        /// </summary>
        /// <param name="s"> tag </param>
        /// <param name="data"> value to be sent </param>
        public void SendData(string s, double data)
        {

            // Tag and value are joined with ':' and truncated as a whole, so a long tag can push
            // the value out.
            string str1 = s + ":" + data.ToString();
            if (str1.Length > MAX_LENGTH)
                str1 = str1.Substring(0, MAX_LENGTH);
            SendData(System.Text.Encoding.ASCII.GetBytes(str1));
        }

        /// <summary>
        /// Send data to remote socket
        /// </summary>
        /// <param name="s"> tag </param>
        /// <param name="data"> value to be sent </param>
        public void SendData(string s, int data)
        {
            string str1 = s + ":" + data.ToString();
            if (str1.Length > MAX_LENGTH)
                str1 = str1.Substring(0, MAX_LENGTH);
            SendData(System.Text.Encoding.ASCII.GetBytes(str1));
        }

        /// <summary>
        /// Send data to remote socket
        /// </summary>
        /// <param name="s"> tag </param>
        /// <param name="data"> value to be sent </param>
        public void SendData(string s, string data)
        {
            string str1 = s + ":" + data;
            if (str1.Length > MAX_LENGTH)
                str1 = str1.Substring(0, MAX_LENGTH);
            SendData(System.Text.Encoding.ASCII.GetBytes(str1));
        }

        /// <summary>
        /// Send data to remote socket
        /// </summary>
        /// <param name="data"> value to be sent </param>
        private void SendData(string data)
        {
            string str1 = data;
            if (str1.Length > MAX_LENGTH)
                str1 = str1.Substring(0, MAX_LENGTH);
            SendData(System.Text.Encoding.ASCII.GetBytes(str1));
        }

        static private object _lockSocket = new object();
        /// <summary>
        /// Send data to remote socket
        /// </summary>
        /// <param name="data"> value to be sent in byte </param>
        private void SendData(byte[] data)
        {
            // The static lock serialises sends from all instances. Each call opens a new TCP
            // connection to port 3579 on the loopback address, sends once and closes.
            lock (_lockSocket)
            {
                Socket serverSocket = null;
                IPAddress Address = IPAddress.Parse("127.0.0.1");
                IPEndPoint ServerEndPoint = new IPEndPoint(Address, SOCKET_PORT);
                try
                {
                    serverSocket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                    serverSocket.Connect(ServerEndPoint);
                }
                catch (Exception)
                {
                    // If the connection fails, the data is dropped.
                    return;
                }

                serverSocket.Send(data);
                serverSocket.Close();
                serverSocket.Dispose();
            }
        }

        /// <summary>
        /// List of String for debug purpose
        /// GetTimeStamp gets Remote debug informaton each time
        /// to avoid using Console.WriteLine()since use of Console.WriteLine()
        /// seems to creates problems if debugger is not attached.
        /// </summary>
        public static List<string> _timeStampList = new List<string>();
        public static object _lockLog = new object();
        /// <summary>
        /// Returns and clears everything collected so far, one entry per line.
        /// </summary>
        static public string GetTimeStamp()
        {
            StringBuilder str = new StringBuilder();
            lock (_lockLog)
            {
                foreach (string s in _timeStampList)
                {
                    str.Append(s + "\r\n");
                }
                _timeStampList.Clear();
            }
            return str.ToString();
        }

        public static bool _inDebugRemote = false;
        public static bool _inDebugRemotePhysics = false;
        public static bool _inDebugRemoteMemory = false;
        public static bool _inDebugRemoteStrackTrace = false;
        public static bool _inDebugRemoteSocket = false;
        /// <summary>
        /// Records debug info internally, either in memory or in a log file.
        /// </summary><remarks>
        /// This is for debug MSS IQ path sync only. By default this function does not work.
        /// 
        /// when stoparm happens, this function is not called
        /// </remarks>
        /// <param name="str1">Event type</param>
        /// <param name="str2">message</param>
        protected void AddTimeStamp(string str1, string str2, DateTime dt1, DateTime dt2)
        {
            // Does nothing unless _inDebugRemote is set. Any failure is swallowed so that debug
            // logging cannot interrupt an acquisition.
            if (!AcqBufferBase._inDebugRemote)
                return;
            lock (_lockLog)
            {
                try
                {
                    string strPath = SaveRecallHelper.GetPersonalFolder(Environment.SpecialFolderOption.None);
                    strPath = Path.Combine(strPath, @"system\data");
                    if (!Directory.Exists(strPath))
                    {
                        Directory.CreateDirectory(strPath);
                    }
                    if (_inDebugRemoteMemory)
                    {
                        DateTime now = DateTime.Now;
                        TimeSpan t = dt2.Subtract(dt1);
                        // The oldest entry is dropped before adding once more than 10000 are held,
                        // so at most 10001 are kept.
                        if (_timeStampList.Count > 10000)
                            _timeStampList.RemoveAt(0);
                        _timeStampList.Add(now.ToLongTimeString() + "." + now.Millisecond.ToString("D3") + " : " + str1 + ", " + str2 + " : " + t.TotalMilliseconds.ToString());
                        return;
                    }
                    else
                    {
                        // The file is opened in append mode and closed on every call.
                        StreamWriter sw1 = new StreamWriter(strPath + "\\logremotetime.txt", true);
                        DateTime now = DateTime.Now;
                        TimeSpan t = dt2.Subtract(dt1);
                        sw1.WriteLine(now.ToLongTimeString() + "." + now.Millisecond.ToString("D3") + " : " + str1 + ", " + str2 + " : " + t.TotalMilliseconds.ToString());
                        sw1.Flush();
                        sw1.Close();
                        sw1.Dispose();
                    }
                }
                catch (Exception)
                {
                    return;
                }
            }
        }

        /// <summary>
        /// Records debug info internally, either in memory or in a log file,
        /// and optionally sends it with "SendData()".
        /// Before to use the socket output, the debug mssRemoteControlBoard program should be loaded and running.
        /// This is for debug MSS IQ path sync only. By default this function does not work.
        /// </summary>
        /// <param name="str1">Event type</param>
        /// <param name="str2">message</param>
        protected void AddTimeStamp(string str1, string str2)
        {
            if (!AcqBufferBase._inDebugRemote)
                return;
            lock (_lockLog)
            {
                try
                {
                    string strPath = SaveRecallHelper.GetPersonalFolder(Environment.SpecialFolderOption.None);
                    strPath = Path.Combine(strPath, @"system\data");
                    if (!Directory.Exists(strPath))
                    {
                        Directory.CreateDirectory(strPath);
                    }
                    DateTime now = DateTime.Now;
                    // The socket send happens in both modes, before the memory or file record.
                    if (_inDebugRemoteSocket)
                        SendData(str1 + " : " + now.ToLongTimeString() + "." + now.Millisecond.ToString("D3") + " : " + str2);
                    if (_inDebugRemoteMemory)
                    {
                        if (_timeStampList.Count > 10000)
                            _timeStampList.RemoveAt(0);
                        _timeStampList.Add(now.ToLongTimeString() + "." + now.Millisecond.ToString("D3") + " : " + str1 + ", " + str2 + " : NULL");
                        return;
                    }
                    else
                    {
                        StreamWriter sw1 = new StreamWriter(strPath + "\\logremotetime.txt", true);
                        sw1.WriteLine(now.ToLongTimeString() + "." + now.Millisecond.ToString("D3") + " : " + str1 + ", " + str2 + " : NULL");
                        sw1.Flush();
                        sw1.Close();
                        sw1.Dispose();
                    }
                }
                catch (Exception)
                {
                    return;
                }
            }
        }

        /// <summary>
        /// Save debug info.
        /// By default it does nothing.
        /// </summary>
        protected void SaveStackTrace()
        {
            // Needs both flags. The nested AddTimeStamp lock on _lockLog is the same monitor,
            // which may be re-entered on the same thread.
            if (!AcqBufferBase._inDebugRemote || !AcqBufferBase._inDebugRemoteStrackTrace)
                return;
            lock (_lockLog)
            {
                StackTrace st = new StackTrace(true);
                foreach (StackFrame stack in st.GetFrames())
                {
                    AddTimeStamp(RemoteIPAddressPort, (string.Format("Filename: {0} Method: {1} Line: {2} Column: {3}  ",
                    stack.GetFileName(), stack.GetMethod(), stack.GetFileLineNumber(), stack.GetFileColumnNumber())));
                }
            }
        }

        /// <summary>
        /// Save Physics settings to a file in order to debug the instrument problem on
        /// a customer site that Agilent Engineers cannot access.
        /// By default it does not work.
        /// </summary>
        [Conditional("DEBUG")]
        private void SavePhysicsSettings()
        {
            // DEBUG-only; needs both flags.
            if (!_inDebugRemote || !_inDebugRemotePhysics)
                return;
            try
            {
                string strPath = SaveRecallHelper.GetPersonalFolder(Environment.SpecialFolderOption.None);
                strPath = Path.Combine(strPath, @"system\data");
                if (!Directory.Exists(strPath))
                {
                    Directory.CreateDirectory(strPath);
                }
                // Picks the first unused index for this remote address.
                int idxFile = 0;
                while (File.Exists(strPath + @"\PhyReq" + (RemoteIPAddress.Length < 1 ? "000.000.000.000" : RemoteIPAddress) + "." + idxFile.ToString() + ".csv"))
                {
                    idxFile += 1;
                }
                // Indexes 0 to 10 are written, so at most 11 files exist per address.
                if (idxFile > 10)     //limit the number of recorded data sets
                    return;
                StreamWriter sw1 = new StreamWriter(strPath + @"\PhyReq" + (RemoteIPAddress.Length < 1 ? "000.000.000.000" : RemoteIPAddress) + "." + idxFile.ToString() + ".csv", true);

                Dictionary<string, object> dicPar = new Dictionary<string, object>();
                GetPhysicsRequestParameterValue(dicPar);
                foreach (KeyValuePair<string, object> par in dicPar)
                {
                    sw1.WriteLine(par.Key + "," + par.Value.ToString());
                }
                sw1.Flush();
                sw1.Close();
                sw1.Dispose();
            }
            catch (Exception)
            {
                return;
            }
        }

        /// <summary>
        /// Get Physics settings and return saved as a string
        /// save to a file in order to debug the instrument problem on
        /// a customer site that Agilent Engineers cannot access.
        /// By default it does not work.
        /// </summary>
        /// <returns></returns>
        private string GetPhysicsSettings()
        {
            // Each snapshot starts with the remote address line, followed by one "name,value" line
            // per parameter.
            if (!_inDebugRemote || !_inDebugRemotePhysics)
                return "";
            Dictionary<string, object> dicPar = new Dictionary<string, object>();
            GetPhysicsRequestParameterValue(dicPar);
            StringBuilder strReq = new StringBuilder();
            strReq.Append("Current IP Address : " + this.RemoteIPAddress + "\r\n");
            foreach (KeyValuePair<string, object> par in dicPar)
            {
                strReq.Append(par.Key + "," + par.Value.ToString() + "\r\n");
            }
            return strReq.ToString();
        }
        /// <summary>
        /// Save Physics settings in string using GetPhysicsSettings() to debug the instrument problem
        /// on a customer site that Agilent Engineers cannot access.
        /// By default it does not work.
        /// </summary>
        protected void SaveGetPhysicsSettings()
        {
            if (!_inDebugRemote || !_inDebugRemotePhysics)
                return;
            // The static text grows with every call and is shared by all instances.
            if (string.IsNullOrWhiteSpace(_physicsSettings))
            {
                _physicsSettings = GetPhysicsSettings();
            }
            else
            {
                _physicsSettings = _physicsSettings + "\r\n" + GetPhysicsSettings();
            }
        }
        /// <summary>
        /// Get Physics settings string used to debug the instrument problem
        /// on a customer site that Agilent Engineers cannot access.
        /// </summary>
        public static string _physicsSettings = "";

        #endregion


        /// <summary>
        /// Each buffer has its own observer, chained to the parent passed in.
        /// </summary>
        public abstract class AcqBufferEventArgs : EventArgs, IArrayManager, IDisposable
        {
            internal abstract void Clear();

            #region Construction

            /// <summary>
            /// With this constructor there is no observer, so AllocSegment and
            /// AddParentArrayManagerObserver need the other constructor.
            /// </summary>
            internal AcqBufferEventArgs()
            {
            }

            internal AcqBufferEventArgs(ArrayManagerObserver parentArrManObserver, int maxAcqPoints)
            {
                this._maxAcqPoints = maxAcqPoints;

                _arrManObserver = new ArrayManagerObserver();
                _arrManObserver.AllocateArraySegments += OnAllocateArraySegments;
                _arrManObserver.AddParentArrayManagerObserver(parentArrManObserver);
            }

            public void Dispose()
            {
                Dispose(true);
            }

            /// <summary>
            /// Safe to call repeatedly: the observer is unsubscribed only while it is still set.
            /// </summary>
            protected virtual void Dispose(bool disposing)
            {
                // nothing unmanaged to clean up...
                if (disposing && _arrManObserver != null)
                {
                    _arrManObserver.AllocateArraySegments -= OnAllocateArraySegments;
                }

                _arrManObserver = null;
            }

            #endregion

            protected ArrayManagerObserver _arrManObserver;

            protected readonly int _maxAcqPoints;
            protected bool _isDisposed = false;

            #region virtual methods

            /// <summary>
            /// Receive notice when arrays should be allocated.
            /// </summary>
            /// <param name="sender">The ArrayManagerObserver owning the arrays to allocate.</param>
            /// <param name="args">args are EventArgs.Empty.  required.</param>
            protected virtual void OnAllocateArraySegments(object sender, EventArgs args)
            {
            }

            #endregion

            protected ArraySegmentEx<T> AllocSegment<T>(ArraySegmentEx<T> segmentToAllocate, int maxLength)
            {
                return _arrManObserver.AllocSegment<T>(segmentToAllocate, maxLength);
            }

            public void AddParentArrayManagerObserver(IArrayManagerObserver parentArrManObserver)
            {
                _arrManObserver.AddParentArrayManagerObserver(parentArrManObserver);
            }

            /// <summary>
            /// Lets the owner trigger a derived class's allocation override.
            /// </summary>
            internal void Allocate()
            {
                OnAllocateArraySegments(this, EventArgs.Empty);
            }

            #region Acq data: dictionary of AcqBufferDataReady

            /// <summary>
            /// Static, so every buffer of every acquisition type shares it. Keys are strings.
            /// </summary>
            private static Dictionary<string, AcqBufferDataReady> _dictAcqData = new Dictionary<string, AcqBufferDataReady>();
            public static Dictionary<string, AcqBufferDataReady> AcqDataDictionary
            {
                get { return _dictAcqData; }
            }

            #endregion

            #region AcqDataReady nested class
            public class AcqBufferDataReady
            {
                #region Remote only debug info
                //Debug info on Timeout
                public const int MAX_TIMEOUT_COUNT = 999999;
                public static int ArmTriggerTimeoutCount = 0;
                public static int WaitTriggerTimeoutCount = 0;
                public static int WaitCompleteTimeoutCount = 0;
                public static int ProcessTimeoutCount = 0;
                public static int AbortTimeoutCount = 0;

                public static string SyncWaitCount { get; internal set; } //debug

                static private TimeoutType _remoteTimeoutType;
                public static TimeoutType RemoteTimeoutType
                {
                    get { return _remoteTimeoutType; }
                    // Counts each kind of timeout. At MAX_TIMEOUT_COUNT the count restarts at 1,
                    // so once non-zero it stays between 1 and 999999. None changes no counter.
                    internal set
                    {
                        _remoteTimeoutType = value;
                        switch (value)
                        {
                            case TimeoutType.ArmTrigger:
                                if (ArmTriggerTimeoutCount >= MAX_TIMEOUT_COUNT)
                                    ArmTriggerTimeoutCount = 1;
                                else
                                    ArmTriggerTimeoutCount++;
                                break;
                            case TimeoutType.WaitTrigger:
                                if (WaitTriggerTimeoutCount >= MAX_TIMEOUT_COUNT)
                                    WaitTriggerTimeoutCount = 1;
                                else
                                    WaitTriggerTimeoutCount++;
                                break;
                            case TimeoutType.WaitComplete:
                                if (WaitCompleteTimeoutCount >= MAX_TIMEOUT_COUNT)
                                    WaitCompleteTimeoutCount = 1;
                                else
                                    WaitCompleteTimeoutCount++;
                                break;
                            case TimeoutType.Process:
                                if (ProcessTimeoutCount >= MAX_TIMEOUT_COUNT)
                                    ProcessTimeoutCount = 1;
                                else
                                    ProcessTimeoutCount++;
                                break;
                            case TimeoutType.Abort:
                                if (AbortTimeoutCount >= MAX_TIMEOUT_COUNT)
                                    AbortTimeoutCount = 1;
                                else
                                    AbortTimeoutCount++;
                                break;
                            case TimeoutType.None:
                                break;
                            default:
                                break;
                        }
                    }
                }
                #endregion Remote only debug info

                public bool OutOfLicensedBands { get; set; }
                public bool AcqDataFloatIsReady { get; set; }
                public ArraySegmentEx<float> AcqDataFloat { get; set; }

                public bool AcqDataDoubleIsReady { get; set; }
                public CompleteEventArgs Attributes { get; internal set; }

                public ArraySegmentEx<double> AcqDataDouble { get; set; }
                public bool TriggerIsWaiting { get; internal set; }
                public bool ArmTriggerIsWaiting { get; internal set; }

                /// <summary>
                /// The attributes give each value a remote-command name and a display name, so
                /// renaming a member or attribute changes what users see.
                /// </summary>
                public enum TimeoutType
                {
                    [Keysight.Ccl.Api.UI.ScpiName("NONE")]
                    [Keysight.Ccl.Api.UI.GuiName("None")]
                    None,
                    [Keysight.Ccl.Api.UI.ScpiName("ARMTrigger")]
                    [Keysight.Ccl.Api.UI.GuiName("Arm Trigger")]
                    ArmTrigger,
                    [Keysight.Ccl.Api.UI.ScpiName("WTRigger")]
                    [Keysight.Ccl.Api.UI.GuiName("Wait Trigger")]
                    WaitTrigger,
                    [Keysight.Ccl.Api.UI.ScpiName("WCOMplete")]
                    [Keysight.Ccl.Api.UI.GuiName("Wait Complete")]
                    WaitComplete,
                    [Keysight.Ccl.Api.UI.ScpiName("PROCess")]
                    [Keysight.Ccl.Api.UI.GuiName("Process")]
                    Process,
                    [Keysight.Ccl.Api.UI.ScpiName("ABORt")]
                    [Keysight.Ccl.Api.UI.GuiName("Abort")]
                    Abort,
                }
            }
            #endregion
        }

    }
}
