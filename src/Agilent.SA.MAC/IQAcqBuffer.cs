using System;
using System.Collections.Generic;
using System.Text;
using Agilent.Common.MemoryManager;
using Agilent.Physics;
using Agilent.SA.InstInterfaces;
using Agilent.SA.Instrument;
using Agilent.SA.Utils;
using ScpiDiagLogger = Agilent.SA.Types.ScpiDiagLogger;

namespace Agilent.SA.MAC
{
    /// <summary>
    /// NBIQ acquisition buffer class.
    /// </summary>
    public abstract class IQAcqBuffer : AcqBufferBase
    {
        /// <summary>
        /// Set by OnAcqNewData, or by OnAcqComplete for a NewDataEventArgs result. While it is
        /// true, Process skips taking the buffer back, setting it up, generating an id and starting
        /// the request.
        /// </summary>
        protected bool _subsequentAcq;

        #region Constructors
        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="physicsReq">Physical layer request</param>
        public IQAcqBuffer(PhysicsRequest physicsReq) : this(physicsReq, IoUtils.MaxIQPoints)
        {
        }
        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="physicsReq">Physical layer request</param>
        /// <param name="maxAcqPoints">Maximum number of acquisition points</param>
        public IQAcqBuffer(PhysicsRequest physicsReq, int maxAcqPoints)
            : base(physicsReq, maxAcqPoints)
        {
            // The valid range is 0 to IoUtils.MaxIQPoints inclusive; the one-argument constructor
            // passes the upper bound.
            AssertUtil.DebugAssert("IQAcqBuffer constructor", (0 <= maxAcqPoints && maxAcqPoints <= IoUtils.MaxIQPoints),
                "maxAcqPoints out of range:", maxAcqPoints.ToString(), onAssertException_CrashTheProgram_NotifyWatson:null);
        }
        #endregion

        #region Methods
        /// <summary>
        /// Returns the value of IoUtils.MaxIQPoints captured once when the type was initialized.
        /// </summary>
        public static int MaxIQPoints
        {
            get { return m_maxIQPoints; }
        }
        /// <summary>
        /// Data acquisition.
        /// </summary>
        public override void Process()
        {
            AssertUtil.DebugAssert("IQAcqBuffer.Process()", _physicsRequest != null, "_physicsRequest is null", "",
                onAssertException_CrashTheProgram_NotifyWatson:null);
            if (ScpiDiagLogger.StatsDebugSwitch.TraceVerbose) ScpiDiagLogger.SegmentStart(this, "Process");
            
            // The playback branch takes no lock and changes no buffer or state. It records the
            // parameters, then identifies this process request to the notifier with a new Guid.
            if (_instEventNotifier != null && _instEventNotifier.IsPlayback)
            {
                UpdatePhysicsProcessInstrumentEvent();
                _isPlayback = true;
                _playbackRequestId = Guid.NewGuid();
                _instEventNotifier.PhysicsProcessRequest(_playbackRequestId);
            }
            else
            {
                _isPlayback = false;
                lock (_acqStateLock)
                {
                    // In subsequent mode the client keeps its buffer, because the data delivered
                    // by the partial result is still in use.
                    if (!_subsequentAcq)
                    {
                        TakeBufferFromClient();
                    }

                    if (_acqState == AcqStateType.Aborting)
                        return; //NOTE: do not wait for IQAcqStateType.Aborted because we'll get hang!!!

                    // From Idle, a normal call does the full setup in this order: prepare the
                    // buffer, set sweeping, new request id, send the recorded parameters, start
                    // the request. In subsequent mode only sweeping is set and the state advances,
                    // reusing the request already running.
                    if (_acqState == AcqStateType.Idle)
                    {
                        // start of whole AcqInOr period
                        if (!_subsequentAcq)
                        {
                            SetupClientSideBuffer(_physicsRequest);
                        }
                        SetSweepingState();
                        if (!_subsequentAcq)
                        {
                            GenerateAndSetRequestId(_physicsRequest);
                            UpdatePhysicsProcessInstrumentEvent();
                            StartPhysicsRequest();
                        }
                        _acqState = _pipelinedAcqEnabled ? AcqStateType.FirstAcqInProgress : AcqStateType.SingleShotAcqInProgress;
                    }
                    else if (_acqState == AcqStateType.SubsequentAcqInProgress)
                    {
                        // Only a pending request is recorded:
                        // SubsequentAcqInProgressWithPendingRequest when pipelined,
                        // LastAcqInProgressWithPendingRequest otherwise.
                        _acqState = _pipelinedAcqEnabled ?
                            AcqStateType.SubsequentAcqInProgressWithPendingRequest : AcqStateType.LastAcqInProgressWithPendingRequest;
                    }
                    else if (_acqState == AcqStateType.SubsequentAcqCompleted)
                    {
                        // Data already copied by OnAcqComplete is delivered now. If the result
                        // counts as successful under pipelining, the next acquisition is started
                        // only after the client's event has run.
                        GiveFilledBufferToClient();
                        bool isSuccess = IsAcqSuccessful(_clientProcessingBuffer);
                        RaiseCompleteEvent(this, _clientProcessingBuffer);
                           if (_pipelinedAcqEnabled && isSuccess) // end of other subsequent AcqInOr period
                           {
                                 // Delay setup Buffer until event complete done.
                                  SetupClientSideBuffer(_physicsRequest);
                                  SetSweepingState();
                                    GenerateAndSetRequestId(_physicsRequest);
                                    UpdatePhysicsProcessInstrumentEvent();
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
        }

        /// <summary>
        /// Data acquisition complete.
        /// </summary>
        /// <param name="sender">Event originator.</param>
        /// <param name="e">Event arguments.</param>
        protected override void OnAcqComplete(object sender, object e)
        {
            // Unlike the audio class, the lock is taken before the base handler runs. Completions
            // whose request id does not match the current one are dropped after that base call.
            lock (_acqStateLock)
            {
                PhysicsResultEventArgs args = (PhysicsResultEventArgs)e;
                AcqBufferBase.TraceOutput(this, "OnAcqComplete: ID={0}", args.RequestID);

                base.OnAcqComplete(sender, e);
                if (!IsRequestIdValid(args))
                    return;

                // Sweeping is reset for every completion with a valid id, before the state is
                // examined.
                ResetSweepingState();
                if (_acqState == AcqStateType.Aborting || _acqState == AcqStateType.Idle)
                {
                    // happens when trigger has occurred and then we abort the acquisition before it completes. 
                    // Do nothing.
                    // It can also happen if the acqBuffer Complete event gets I/O callbacks after DoneProcessing was called.
                }
                else if (_acqState == AcqStateType.SingleShotAcqInProgress ||
                    _acqState == AcqStateType.LastAcqInProgressWithPendingRequest)
                {
                    // Single-shot or last: the state goes to Idle first, so a handler that calls
                    // Process from the event starts a fresh cycle.
                    _acqState = AcqStateType.Idle;
                    CopyCompleteDataFromPhysics(args);
                    GiveFilledBufferToClient();
                    RaiseCompleteEvent(sender, _clientProcessingBuffer);

                    // Matching by type name, a completion carrying NewDataEventArgs switches to
                    // subsequent mode just as OnAcqNewData does.
                    if (args.GetType().Name == "NewDataEventArgs")
                    {
                        _subsequentAcq = true;
                    }
                }
                else if (_acqState == AcqStateType.FirstAcqInProgress ||
                    _acqState == AcqStateType.SubsequentAcqInProgressWithPendingRequest)
                {
                    // Pipeline trace: Process from Idle gives FirstAcqInProgress; this completion
                    // delivers the data, starts another request and moves to
                    // SubsequentAcqInProgress. A Process call before the next completion marks it
                    // pending, and the next completion comes back here to deliver and restart.
                    CopyCompleteDataFromPhysics(args);
                    GiveFilledBufferToClient();
                    bool isSuccess = IsAcqSuccessful(_clientProcessingBuffer);
                    RaiseCompleteEvent(sender, _clientProcessingBuffer);
                    if (isSuccess) // begin a new AcqInOr period
                    {
                        SetupClientSideBuffer(_physicsRequest);
                        SetSweepingState();
                        GenerateAndSetRequestId(_physicsRequest);
                        UpdatePhysicsProcessInstrumentEvent();
                        StartPhysicsRequest();
                        _acqState = AcqStateType.SubsequentAcqInProgress;
                    }
                    else // end this AcqInOr period
                    {
                        _acqState = AcqStateType.Idle;
                    }
                }
                else if (_acqState == AcqStateType.SubsequentAcqInProgress)
                {
                    // When a completion arrives before the client asks again, the data is copied
                    // but kept back in SubsequentAcqCompleted; the next Process call delivers it.
                    CopyCompleteDataFromPhysics(args);
                    _acqState = AcqStateType.SubsequentAcqCompleted;
                }
                else
                {
                    AssertUtil.DebugAssert("IQAcqBuffer.OnAcqComplete()", false, "Unexpected _acqState=" + _acqState, "",
                        onAssertException_CrashTheProgram_NotifyWatson:null);
                }

                // Closes the trace segment opened in Process; it is skipped when the request id is
                // rejected.
                if (ScpiDiagLogger.StatsDebugSwitch.TraceVerbose) ScpiDiagLogger.SegmentStop(this, "Process");
            }
        }
        
        /// <summary>
        /// New data ready event is used for subsequent partial acquisition.
        /// </summary>
        /// <param name="sender">Event originator.</param>
        /// <param name="e">Event arguments.</param>
        protected virtual void OnAcqNewData(object sender, object e)
        {
            // Handles partial results with the same lock, id filter and base bookkeeping as
            // OnAcqComplete. Only the single-shot and last states are accepted; every other active
            // state asserts.
            lock (_acqStateLock)
            {
                PhysicsResultEventArgs args = (PhysicsResultEventArgs)e;
                AcqBufferBase.TraceOutput(this, "OnAcqNewData: ID={0}", args.RequestID);
                base.OnAcqComplete(sender, e);
                if (!IsRequestIdValid(args))
                    return;

                ResetSweepingState();
                if (_acqState == AcqStateType.Aborting || _acqState == AcqStateType.Idle)
                {
                    // happens when trigger has occurred and then we abort the acquisition before it completes. 
                    // Do nothing.
                    // It can also happen if the acqBuffer Complete event gets I/O callbacks after DoneProcessing was called.
                }
                else if (_acqState == AcqStateType.SingleShotAcqInProgress ||
                    _acqState == AcqStateType.LastAcqInProgressWithPendingRequest)
                {
                    _acqState = AcqStateType.Idle;
                    CopyCompleteDataFromPhysics(args);
                    // The buffer is handed over through SetFilledBufferToClient instead of
                    // GiveFilledBufferToClient. _subsequentAcq is set before the event is raised,
                    // so a handler that calls Process already sees subsequent mode.
                    SetFilledBufferToClient();
                    _subsequentAcq = true;
                    RaiseCompleteEvent(sender, _clientProcessingBuffer);
                }
                else if (_acqState == AcqStateType.FirstAcqInProgress ||
                    _acqState == AcqStateType.SubsequentAcqInProgressWithPendingRequest)
                {
                    AssertUtil.DebugAssert("IQAcqBuffer.OnAcqNewData()", false, "Unexpected _acqState=" + _acqState, "",
                        onAssertException_CrashTheProgram_NotifyWatson:null);
                }
                else if (_acqState == AcqStateType.SubsequentAcqInProgress)
                {
                    AssertUtil.DebugAssert("IQAcqBuffer.OnAcqNewData()", false, "Unexpected _acqState=" + _acqState, "",
                        onAssertException_CrashTheProgram_NotifyWatson: null);
                }
                else
                {
                    AssertUtil.DebugAssert("IQAcqBuffer.OnAcqNewData()", false, "Unexpected _acqState=" + _acqState, "",
                        onAssertException_CrashTheProgram_NotifyWatson:null);
                }

                if (ScpiDiagLogger.StatsDebugSwitch.TraceVerbose) ScpiDiagLogger.SegmentStop(this, "Process");
            }
        }

        public virtual void AbortState(bool doAbort = true)
        {
            // This and the other Config methods below throw InvalidOperationException in this
            // class; only derived classes that override them support these operations.
            throw new InvalidOperationException("Cannot call IQAcqBuffer.AbortState()");
        }

        public virtual void ConfigLocalSpecificParameters(Dictionary<string, object> dicPar)
        {
            throw new InvalidOperationException("Cannot call IQAcqBuffer.ConfigLocalSpecificParameters(Dictionary<string, object>)");
        }
        public virtual void ConfigLocalSyncRoute(SyncConfig sc)
        {
            throw new InvalidOperationException("Cannot call IQAcqBuffer.ConfigLocalSyncRoute(SyncConfig)");
        }

        public virtual void ConfigLocalRemoteList(string ipAddr)
        {
            throw new InvalidOperationException("Cannot call IQAcqBuffer.ConfigLocalRemoteList(string)");
        }

        public virtual void ConfigRemoteSpecificParameters(Dictionary<string, object> dicPar)
        {
            throw new InvalidOperationException("Cannot call IQAcqBuffer.ConfigRemoteSpecificParameters(Dictionary<string, object>)");
        }
        public virtual void ConfigGroupSystemRemoteList(string ipAddr)
        {
            throw new InvalidOperationException("Cannot call IQAcqBuffer.ConfigGroupSystemRemoteList(string)");
        }
        public virtual void ConfigMaster2SpecificParameters(Dictionary<string, object> dicPar)
        {
            throw new InvalidOperationException("Cannot call IQAcqBuffer.ConfigMaster2SpecificParameters()");
        }

        /// <summary>
        /// Add or remove a remote client data buffer, if there's no remote client, just allocate one remote data buffer
        /// </summary>
        /// <param name="strIp">Remote client address</param>
        /// <param name="bAdd">Distinguish flag</param>
        public override void AddRemoveDataBuffer(string strIp, bool bAdd=true)
        {
            // AcqDataDictionary is keyed by the remote client string. Adding a key that is already
            // present reuses its entry, and removing an absent key does nothing.
            if (bAdd)
            {

                if (!AcqBufferEventArgs.AcqDataDictionary.ContainsKey(strIp))
                {
                    float[] sharedArr = new float[2 * m_maxIQPoints];
                    ArrayManager<float> manager = new ArrayManager<float>(sharedArr);
                    manager.User = "Remote Client-side buffer:IQ[" + strIp + "]";
                    ArraySegmentEx<float> arraySegment = manager.GetSegment(sharedArr.Length);


                    AcqBufferEventArgs.AcqBufferDataReady tempAcqDataReady = new AcqBufferEventArgs.AcqBufferDataReady()
                    {
                        OutOfLicensedBands = false,
                        AcqDataDoubleIsReady = false,
                        AcqDataDouble = null,
                        AcqDataFloatIsReady = false,
                        AcqDataFloat = arraySegment,
                        ArmTriggerIsWaiting = false,
                        TriggerIsWaiting = false,
                    };

                    AcqBufferEventArgs.AcqDataDictionary.Add(strIp, tempAcqDataReady);
                }
                else
                {
                    AcqBufferEventArgs.AcqBufferDataReady tempAcqDataReady = AcqBufferEventArgs.AcqDataDictionary[strIp];
                    // An existing entry gets a new array only when its float segment is null;
                    // otherwise it is left unchanged.
                    if (tempAcqDataReady.AcqDataFloat == null)
                    {
                        float[] sharedArr = new float[2 * m_maxIQPoints];
                        ArrayManager<float> manager = new ArrayManager<float>(sharedArr);
                        manager.User = "Remote Client-side buffer:IQ[" + strIp + "]";
                        ArraySegmentEx<float> arraySegment = manager.GetSegment(sharedArr.Length);

                        tempAcqDataReady.OutOfLicensedBands = false;
                        tempAcqDataReady.AcqDataFloatIsReady = false;
                        tempAcqDataReady.AcqDataFloat = arraySegment;
                        tempAcqDataReady.ArmTriggerIsWaiting = false;
                        tempAcqDataReady.TriggerIsWaiting = false;
                    }
                }
            }
            else
            {
                if (AcqBufferEventArgs.AcqDataDictionary.ContainsKey(strIp))
                {
                    AcqBufferEventArgs.AcqDataDictionary.Remove(strIp);                    
                }
            }
        }

        private void UpdatePhysicsProcessInstrumentEvent()
        {
            // Runs only while the notifier is recording. Every public property of
            // PhysicsParameters with a non-null value becomes a name-to-string entry; for example,
            // a string[] of {"A","B"} becomes "A;B" and other values use ToString.
            if (_instEventNotifier != null && _instEventNotifier.IsRecording)
            {
                var dicPar = new Dictionary<string, object>();
                var physicsParType = _physicsRequest.PhysicsParameters.GetType();
                var properties = physicsParType.GetProperties();
                foreach (var property in properties)
                {
                    var obj = property.GetValue(_physicsRequest.PhysicsParameters, null);
                    if (obj != null)
                    {
                        if (obj.GetType().Equals(typeof(string[])))
                        {
                            var sb = new System.Text.StringBuilder();
                            var parameters = obj as string[];
                            for (int i = 0; i < parameters.Length; i++)
                            {
                                sb.Append(parameters[i]);
                                if (i < parameters.Length - 1)
                                    sb.Append(";");
                            }
                            dicPar.Add(property.Name, sb.ToString());
                        }
                        else
                        {
                            // The getter is called a second time here, and its result is converted
                            // with ToString.
                            dicPar.Add(property.Name, property.GetValue(_physicsRequest.PhysicsParameters, null).ToString());
                        }
                    }
                    
                }

                _instEventNotifier.SendPhysicsInformation("IQ  AcqBuffer", dicPar, PhysicsState.Configure, null, null);
            }
        }

        #endregion

        /// <summary>
        /// Initialized once per process; both MaxIQPoints and the remote buffer sizes read it.
        /// </summary>
        private static int m_maxIQPoints = IoUtils.MaxIQPoints;

        #region Nested types
        /// <summary>
        /// Event arguments containing the input physical layer buffer.
        /// NOTE: Please see IMPORTANT NOTE in the base class (AcqBufferBase.AcqBufferEventArgs.cs).
        /// </summary>
        public class IQAcqBufferEventArgs : AcqBufferEventArgs
        {
            /// <summary>
            /// Chooses which of the two shared arrays this buffer uses in bounded memory; the
            /// constructor's assert limits it to 0 or 1.
            /// </summary>
            private int _bufferIndex;
            private ArraySegmentEx<float> _dataFloat = new ArraySegmentEx<float>();

            /// <summary>
            /// These statics belong to this nested type, so the IQ pool is separate from the audio
            /// pool even though the members have the same names.
            /// </summary>
            protected static object _syncRootForSharedArrSegments = new object();
            private static bool _sharedArraySegmentsCreated = false;
            protected static List<ArraySegmentEx<float>> _sharedArraySegments = new List<ArraySegmentEx<float>>();

            internal IQAcqBufferEventArgs(ArrayManagerObserver parentArrManObserver, int maxAcqPoints, int bufferIndex)
                : base(parentArrManObserver, maxAcqPoints)
            {
                AssertUtil.DebugAssert("IQAcqBufferEventArgs", (0 <= bufferIndex && bufferIndex <= 1),
                    "bufferIndex(" + bufferIndex + ") must be either 0 or 1.", "",
                    onAssertException_CrashTheProgram_NotifyWatson:null);
                _bufferIndex = bufferIndex;
            }

            protected override void Dispose(bool disposing)
            {
                // Dispose is idempotent. It clears the segment from its parent manager but has no
                // used flag to release, because the shared array is chosen by index.
                if (_isDisposed) return;
                if (disposing)
                {
                    if (_dataFloat != null)
                    {
                        ArrayManager<float> arrManFloat = _dataFloat.Parent;
                        if (arrManFloat != null)
                        {
                            arrManFloat.ClearSegments(new List<ArraySegmentEx<float>> { _dataFloat }, 1);
                        }
                    }
                }
                base.Dispose(disposing);
                _isDisposed = true;
            }

            internal override void Clear()
            {
                // Only the length drops to zero; the backing storage is kept.
                _dataFloat.Resize(0);
            }

            public ArraySegmentEx<float> DataFloat
            {
                get { return _dataFloat; }
            }

            protected override void OnAllocateArraySegments(object sender, EventArgs args)
            {
                base.OnAllocateArraySegments(sender, args);
                ArrayManager<float> arrManager = _arrManObserver.GetArrayManager<float>();
                if (arrManager != null)
                {
                    if (arrManager.RemainingLength == Int32.MaxValue) // Unlimited size ArrayManager (.NET memory)
                    {
                        AllocSegment<float>(_dataFloat, 2*_maxAcqPoints);//keep 2
                        _dataFloat.KeepAlive = true;
                    }
                    else
                    {
                        lock (_syncRootForSharedArrSegments)
                        {
                            if (!_sharedArraySegmentsCreated)
                            {
                                // The shared arrays are sized from IoUtils.MaxIQPoints, not from
                                // this buffer's _maxAcqPoints, so they fit the largest request.
                                for (int bufIndex = 0; bufIndex < 2; bufIndex++)
                                {
                                    float[] sharedArr = new float[2 * IoUtils.MaxIQPoints];   // interleaved I/Q: twice the point count
                                    ArrayManager<float> manager = new ArrayManager<float>(sharedArr);
                                    manager.User = "Client-side buffer:IQ[" + bufIndex + "]";
                                    ArraySegmentEx<float> arraySegment = manager.GetSegment(manager.TotalLength);
                                    _sharedArraySegments.Add(arraySegment);
                                }
                                _sharedArraySegmentsCreated = true;
                            }

                            // There are no used flags here: _bufferIndex alone picks the array, so
                            // buffers built with different indexes never share storage.
                            if (_dataFloat.InnerArray() == null)
                            {
                                _dataFloat = _sharedArraySegments[_bufferIndex];
                            }
                        }
                    }
                }
            }
        }
        #endregion
    }
}
