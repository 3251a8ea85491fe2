/*
 * Acquires audio samples from an MMRX input digitizer request into float buffers and hands them to
 * the client through the complete event. Process runs a state machine under _acqStateLock. From
 * Idle it prepares the filling buffer, attaches a new marshalling object and starts the physics
 * request. OnAcqComplete, raised by the request's Complete event, stores the completion
 * attributes, returns to Idle and raises the complete event with the filled buffer. CreateBuffer
 * makes at most two AudioAcqBufferEventArgs per object. When the array manager is bounded, their
 * float storage comes from two static arrays shared by all instances, each claimed through a used
 * flag that Dispose releases.
 */
using System;
using System.Collections.Generic;
using Agilent.SA.Utils;
using Agilent.Physics;
using Agilent.SAPhysics.MMRXInputDigitizer;
using Agilent.SAPhysics.DataMarshalling;
using Agilent.Common.MemoryManager;
using Agilent.SA.Instrument;
using ScpiDiagLogger = Agilent.SA.Types.ScpiDiagLogger;

namespace Agilent.SA.MAC
{
    /// <summary>
    /// MMRX input ADC Audio acquisition buffer class.
    /// </summary>
    public class AudioAcqBuffer : AcqBufferBase
    {
        #region Constructors
        /// <summary>
        /// Max number of points to acquire
        /// </summary>
        public const int MAX_ACQ_POINTS = 2000000;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="request">Physical layer request</param>
        public AudioAcqBuffer(PhysicsRequest request)
            : base(request, MAX_ACQ_POINTS)
        {
            // Each handler is wrapped once and kept in a field, so DisconnectEvents removes
            // exactly the instances that ConnectEvents added.
            _completeDelegate = EventShim1.Create(new CompleteEventHandler(OnAcqComplete));
            _abortCompleteDelegate = PhysicsResultShim.Create(new AbortCompleteEventHandler(OnAbortComplete));
            _waitForTriggerDelegate = PhysicsResultShim.Create(new WaitForTriggerEventHandler(OnWaitForTrigger));
        }
        #endregion

        /// <summary>
        /// Empty hook run when the request raises WaitForTrigger; derived classes may override it
        /// to react to the wait.
        /// </summary>
        protected virtual void OnWaitForTrigger(object sender, object e) { }

        #region Methods
        /// <summary>
        /// Data acquisition.
        /// </summary>
        public override void Process()
        {
            AssertUtil.DebugAssert("AudioAcqBuffer.Process()", _physicsRequest != null, "_physicsRequest is null", "",
                onAssertException_CrashTheProgram_NotifyWatson:null);
            if (ScpiDiagLogger.StatsDebugSwitch.TraceVerbose) ScpiDiagLogger.SegmentStart(this, "Process");
            // The whole transition runs under _acqStateLock, the same lock OnAcqComplete takes, so
            // a completion callback cannot change the state between a check and its update.
            lock (_acqStateLock)
            {
                // The buffer held by the client is reclaimed before any state decision, even when
                // the state turns out to be Aborting.
                TakeBufferFromClient();
                if (_acqState == AcqStateType.Aborting)
                    return; //NOTE: do not wait for IQAcqStateType.Aborted because we'll get hang!!!

                // Order matters here: the buffer and marshalling object are set up before the
                // request id is generated and the request started, so the physics layer writes
                // into the new buffer. Pipelined mode moves to FirstAcqInProgress, otherwise to
                // SingleShotAcqInProgress.
                if (_acqState == AcqStateType.Idle)
                {
                    // start of whole AcqInor period
                    SetupClientSideBuffer(_physicsRequest);
                    SetSweepingState();
                    GenerateAndSetRequestId(_physicsRequest);
                    StartPhysicsRequest();
                    _acqState = _pipelinedAcqEnabled ? AcqStateType.FirstAcqInProgress : AcqStateType.SingleShotAcqInProgress;
                }
                else if (_acqState == AcqStateType.SubsequentAcqInProgress)
                {
                    // A Process call that arrives during a running subsequent acquisition only
                    // records a pending request and leaves the hardware alone. For example,
                    // SubsequentAcqInProgress becomes SubsequentAcqInProgressWithPendingRequest
                    // when pipelined, and LastAcqInProgressWithPendingRequest when not.
                    _acqState = _pipelinedAcqEnabled ?
                        AcqStateType.SubsequentAcqInProgressWithPendingRequest : AcqStateType.LastAcqInProgressWithPendingRequest;
                }
                else if (_acqState == AcqStateType.SubsequentAcqCompleted)
                {
                    // A subsequent acquisition that finished before this call is delivered to the
                    // client first. If pipelining is on and the result counts as successful, the
                    // next acquisition starts at once and the state returns to
                    // SubsequentAcqInProgress; otherwise the cycle ends in Idle.
                    GiveFilledBufferToClient();
                    // IsAcqSuccessful as written in this class returns true, so here the branch
                    // turns on _pipelinedAcqEnabled alone.
                    bool isSuccess = IsAcqSuccessful(_clientProcessingBuffer);
                    RaiseCompleteEvent(this, _clientProcessingBuffer);
                    if (_pipelinedAcqEnabled && isSuccess) // end of other subsequent AcqInOr period
                    {
                        SetupClientSideBuffer(_physicsRequest);
                        SetSweepingState();
                        GenerateAndSetRequestId(_physicsRequest);
                        StartPhysicsRequest();
                        _acqState = AcqStateType.SubsequentAcqInProgress;
                    }
                    else // end of last subsequent AcqInOr period
                    {
                        _acqState = AcqStateType.Idle;
                    }
                }
                else if (_acqState == AcqStateType.FirstAcqInProgress ||
                         _acqState == AcqStateType.SubsequentAcqInProgressWithPendingRequest)
                {
                    string message = "Another pipeline mechanism was detected on client side. " +
                            "You cannot use both. Please take either action: " +
                            "(1) disable your measurement-specific pipeline mechanism or (2) disable " +
                            "this pipelined acquisition.";
                }
            }
        }

        /// <summary>
        /// Updates data acquisition parameters and prepares for data acquisition.
        /// </summary>
        /// <param name="req">Physical layer request</param>
        protected override void SetupClientSideBuffer(PhysicsRequest req)
        {
            // The base setup runs first. The cast below needs _physicsFillingBuffer to be an
            // AudioAcqBufferEventArgs, which CreateBuffer produces, and it throws
            // InvalidCastException otherwise.
            base.SetupClientSideBuffer(req);
            AudioAcqBufferEventArgs ab = (AudioAcqBufferEventArgs)_physicsFillingBuffer;
            // Clear shrinks DataFloat to zero length. It is then resized to MaxLength so the
            // physics layer sees the full capacity.
            ab.Clear();
            // Precondition: req must be an MMRXInputDigitizerRequest, matching the casts in
            // ConnectEvents and DisconnectEvents.
            MMRXInputDigitizerRequest analyzerRequest = req as MMRXInputDigitizerRequest;
            // A fresh marshalling object is created for each setup, so the only buffer registered
            // is the one added below.
            analyzerRequest.PhysicsParameters.DataMarshallingObject = new DataMarshallingObject();
            object clientBuffer = null;
            ab.DataFloat.Resize(ab.DataFloat.MaxLength);
            clientBuffer = ab.DataFloat;
            // Registers DataFloat, with NumPoints taken from the request, as the target of the
            // acquisition.
            ClientSideBuffer buffer = new ClientSideBuffer(clientBuffer, analyzerRequest.NumPoints, 0, 0, 0, 0, Guid.Empty);
            analyzerRequest.PhysicsParameters.DataMarshallingObject.AddBuffer(buffer);
        }

        /// <summary>
        /// Connects events to event handlers.
        /// </summary>
        protected override void ConnectEvents()
        {
            // Without a request, nothing is subscribed; DisconnectEvents uses the same check.
            if (_physicsRequest != null)
            {
                ((MMRXInputDigitizerRequest)_physicsRequest).Complete += _completeDelegate;
                _physicsRequest.AbortComplete += _abortCompleteDelegate;
                ((MMRXInputDigitizerRequest)_physicsRequest).WaitForTrigger += _waitForTriggerDelegate;
            }
        }
        /// <summary>
        /// Disconnects events from event handlers.
        /// </summary>
        protected override void DisconnectEvents()
        {
            if (_physicsRequest != null)
            {
                ((MMRXInputDigitizerRequest)_physicsRequest).Complete -= _completeDelegate;
                _physicsRequest.AbortComplete -= _abortCompleteDelegate;
                ((MMRXInputDigitizerRequest)_physicsRequest).WaitForTrigger -= _waitForTriggerDelegate;
            }
        }

        /// <summary>
        /// Data acquisition complete.
        /// </summary>
        /// <param name="sender">Event originator.</param>
        /// <param name="args">Event arguments.</param>
        protected override void OnAcqComplete(object sender, object args)
        {
            // The base handler runs before the lock is taken. Under the lock the attributes are
            // stored, the state is set to Idle whatever it was before, sweeping is reset, and the
            // buffer is passed to the client with the event.
            base.OnAcqComplete(sender, args);
            CompleteEventArgs completeArgs = (CompleteEventArgs)args;
            
            lock (_acqStateLock)
            {
                CopyCompleteDataFromPhysics(completeArgs);
                _acqState = AcqStateType.Idle;
                ResetSweepingState();
                GiveFilledBufferToClient();
                bool isSuccess = IsAcqSuccessful(_clientProcessingBuffer);
                RaiseCompleteEvent(this, _clientProcessingBuffer);
            }
        }
        /// <summary>
        /// Stores the completion event arguments as Attributes on the filling buffer; no sample
        /// data is copied here.
        /// </summary>
        protected override void CopyCompleteDataFromPhysics(PhysicsResultEventArgs physicsArgs)
        {
            AudioAcqBufferEventArgs args = _physicsFillingBuffer as AudioAcqBufferEventArgs;
            // If the filling buffer is missing or is not an audio buffer, a debug assert fires and
            // Attributes stays unchanged.
            if (args == null)
            {
                AssertUtil.DebugAssert("AudioAcqBuffer.CopyCompleteDataFromPhysics()", false, "_physicsFillingBuffer is null", "",
                    onAssertException_CrashTheProgram_NotifyWatson:null);
                return;
            }
            // This cast throws InvalidCastException if physicsArgs is not a CompleteEventArgs.
            CompleteEventArgs args1 = (CompleteEventArgs) physicsArgs;
            args.Attributes = args1;
        }

        protected override AcqBufferEventArgs CreateBuffer()
        {
            // The limit of two buffers matches the two shared static arrays. A third request
            // asserts and returns null instead of a buffer.
            if (_buffers.Count >= 2)
            {
                AssertUtil.DebugAssert("BbIQAcqBuffer.CreateBuffer()", false,
                    String.Format("We have already created two buffers for this AcqBuffer object. Don't create anymore. (_buffers.Count={0}, _freeBuffers.Count={1})", _buffers.Count, _freeBuffers.Count), "",
                    onAssertException_CrashTheProgram_NotifyWatson:null);
                return null;
            }
            // Each buffer gets its storage allocated before it is handed back.
            AudioAcqBufferEventArgs tmpBuffer = new AudioAcqBufferEventArgs(_arrManObserver, _maxAcqPoints);
            tmpBuffer.Allocate();
            return tmpBuffer;
        }
        protected override bool IsAcqSuccessful(AcqBufferEventArgs buffer)
        {
            // In this class every acquisition counts as successful.
            bool isSuccess = true;
            return isSuccess;
        }

        #endregion

#region Nested types
        /// <summary>
        /// Event arguments containing the input physical layer buffer.
        /// NOTE: Please see IMPORTANT NOTE in the base class (AcqBufferBase.AcqBufferEventArgs.cs).
        /// </summary>
        public class AudioAcqBufferEventArgs : AcqBufferEventArgs
        {
            /// <summary>
            /// Acquisition attributes.
            /// </summary>
            public CompleteEventArgs Attributes { get; internal set; }

            /// <summary>
            /// Audio float buffer.
            /// </summary>
            public ArraySegmentEx<float> DataFloat { get; internal set; } = new ArraySegmentEx<float>();

            /// <summary>
            /// Constructor
            /// </summary>
            /// <param name="parentArrManObserver">Parent storage manager</param>
            /// <param name="maxAcqPoints">Maximum number of acquisition points</param>
            public AudioAcqBufferEventArgs(ArrayManagerObserver parentArrManObserver, int maxAcqPoints)
                : base(parentArrManObserver, maxAcqPoints)
            {
                ;
            }
            /// <summary>
            /// Holds one used flag per shared array, indexed like _sharedArraySegments. The flags
            /// are static, so a claim holds across every audio buffer in the process.
            /// </summary>
            private static bool[] _sharedArraySegmentUsed = new bool[2];

            /// <summary>
            /// Guards the lazy creation of the shared arrays and every read or write of the used
            /// flags.
            /// </summary>
            protected static object _syncRootForSharedArrSegments = new object();
            private static bool _sharedArraySegmentsCreated = false;
            protected static List<ArraySegmentEx<float>> _sharedArraySegments = new List<ArraySegmentEx<float>>();

            protected override void Dispose(bool disposing)
            {
                // Dispose is idempotent: a second call returns at once.
                if (_isDisposed) return;
                if (disposing)
                {
                    if (DataFloat != null)
                    {
                        lock (_syncRootForSharedArrSegments)
                        {
                            // Releases this buffer's claim so a later buffer can take the array.
                            // IndexOf gives -1 for a privately allocated segment, and then no flag
                            // changes.
                            int sharedIndex = _sharedArraySegments.IndexOf(DataFloat);
                            if (sharedIndex >= 0)
                                _sharedArraySegmentUsed[sharedIndex] = false;
                        }
                        ArrayManager<float> arrManFloat = DataFloat.Parent;
                        if (arrManFloat != null)
                        {
                            // The segment is then cleared from its parent manager, whether it is
                            // shared or private.
                            arrManFloat.ClearSegments(new List<ArraySegmentEx<float>> { DataFloat }, 1);
                        }
                    }
                }
                // The base resources are disposed after this class has released its segment.
                base.Dispose(disposing);
                _isDisposed = true;
            }

            internal override void Clear()
            {
                // Only the length drops to zero; the storage stays, so SetupClientSideBuffer can
                // resize up to MaxLength again.
                DataFloat.Resize(0);
            }

            protected override void OnAllocateArraySegments(object sender, EventArgs args)
            {
                base.OnAllocateArraySegments(sender, args);
                ArrayManager<float> arrManager = _arrManObserver.GetArrayManager<float>();
                if (arrManager != null)
                {
                    // For an unlimited manager, each buffer gets its own segment of _maxAcqPoints
                    // floats, marked KeepAlive.
                    if (arrManager.RemainingLength == Int32.MaxValue) // Unlimited size ArrayManager (.NET memory)
                    {
                        AllocSegment<float>(DataFloat, _maxAcqPoints);
                        DataFloat.KeepAlive = true;
                    }
                    else
                    {
                        lock (_syncRootForSharedArrSegments)
                        {
                            // The first bounded allocation in the process builds two arrays of
                            // MAX_ACQ_POINTS floats, each with its own manager, and wraps the
                            // whole of each as a segment. The flag keeps later calls from adding
                            // more.
                            if (!_sharedArraySegmentsCreated)
                            {
                                for (int bufIndex = 0; bufIndex < 2; bufIndex++)
                                {
                                    float[] sharedArr = new float[MAX_ACQ_POINTS];
                                    ArrayManager<float> manager = new ArrayManager<float>(sharedArr);
                                    manager.User = "Client-side buffer:Audio[" + bufIndex + "]";
                                    ArraySegmentEx<float> arraySegment = manager.GetSegment(manager.TotalLength);
                                    _sharedArraySegments.Add(arraySegment);
                                }
                                _sharedArraySegmentsCreated = true;
                            }

                            // Only a buffer without a backing array claims one, trying index 0 and
                            // then index 1. Example: buffers A and B take arrays 0 and 1; a third
                            // asserts and keeps its empty DataFloat; once A is disposed, flag 0
                            // clears and the next allocation takes array 0.
                            if (DataFloat.InnerArray() == null)
                            {
                                if (!_sharedArraySegmentUsed[0])
                                {
                                    DataFloat = _sharedArraySegments[0];
                                    _sharedArraySegmentUsed[0] = true;
                                }
                                else if (!_sharedArraySegmentUsed[1])
                                {
                                    DataFloat = _sharedArraySegments[1];
                                    _sharedArraySegmentUsed[1] = true;
                                }
                                else
                                    AssertUtil.DebugAssert("AudioAcqBufferEventArgs.OnAllocateArraySegments", false,
                                        "Shared array segments were exhausted. Only two arrays are available.", "", null);
                            }
                        }
                    }
                }
            }
        }
#endregion

#region Fields
        private CompleteEventHandler _completeDelegate;
        private AbortCompleteEventHandler _abortCompleteDelegate;
        private WaitForTriggerEventHandler _waitForTriggerDelegate;
#endregion
    }
}
