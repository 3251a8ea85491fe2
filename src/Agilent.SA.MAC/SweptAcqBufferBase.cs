using Agilent.Common.MemoryManager;
using Agilent.Physics;
using Agilent.SA.GPSA;
using Agilent.SA.InstInterfaces;
using Agilent.SA.MAC;
using Agilent.SA.Utils;
using Agilent.SAPhysics;
using Agilent.SAPhysics.DataMarshalling;
using Agilent.SAPhysics.PowerAcquisition;
using Agilent.SAPhysics.SweptBuckets;
using Agilent.SAPhysics.SweptSweep;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization.Formatters.Binary;
using ScpiDiagLogger = Agilent.SA.Types.ScpiDiagLogger;
using CompleteEventArgs = Agilent.SAPhysics.SweptBuckets.CompleteEventArgs;

namespace Agilent.SA.MAC
{
    /// <summary>
    /// Buffer class for swept physics results.
    /// </summary>
    public abstract class SweptAcqBufferBase : AcqBufferBase
    {
        /// <summary>
        /// Maximum accumulated buffer all the points
        /// </summary>
        public const int MAX_ACQ_POINTS = 4000 * 100 + 1;

        /// <summary>
        /// Default number of accumulated points. S/B what we do pre-W mode
        /// </summary>
        public const int DEF_ACQ_POINTS = 4000 * 10 + 1;

        /// <summary>
        /// Delegate to call when in the middle of aborting once to complete and another side-effect of a full/mixed abort call was caught.
        /// </summary>
        protected AbortCompleteEventHandler _abortCompleteDelegate;

        // Should all trace arrays to be allocated? (because AMPCOR is applied to all at the same time) 
        private bool _allocateAllTraces = false;
        #region abstract methods

        /// <summary>
        /// Implementation. Gets amount of data from physics request.
        /// </summary>
        protected abstract int GetDataAmount(PhysicsRequest req);

        /// <summary>
        /// Implementation. Gets amount of detectors (traces)
        /// </summary>
        protected abstract int GetNumDetectors(PhysicsRequest req);

        /// <summary>
        /// Implementation. Gets data marshalling object from physics request.
        /// </summary>
        protected abstract DataMarshallingObject GetDataMarshallingObject(PhysicsRequest req);

        /// <summary>
        /// Implementation. Sets data marshalling object to physics request.
        /// </summary>
        protected abstract void SetDataMarshallingObject(PhysicsRequest req, DataMarshallingObject marshallingObject);

        /// <summary>
        /// Implementation. Gets Overrange flag.
        /// </summary>
        protected abstract bool GetADCOverRange(PhysicsResultEventArgs args);

        /// <summary>
        /// Implementation.
        /// </summary>
        protected abstract float[] GetData1Float(PhysicsResultEventArgs args);

        /// <summary>
        /// Implementation.
        /// </summary>
        protected abstract float[] GetData2Float(PhysicsResultEventArgs args);

        /// <summary>
        /// Implementation.
        /// </summary>
        protected abstract float[] GetData3Float(PhysicsResultEventArgs args);

        /// <summary>
        /// Implementation.
        /// </summary>
        protected abstract int GetNumberOfBuckets(PhysicsResultEventArgs args);

        /// <summary>
        /// Implementation.
        /// </summary>
        protected abstract bool GetNoiseFactorBucketsReturned(PhysicsResultEventArgs args);

        /// <summary>
        /// Implementation.
        /// </summary>
        protected abstract float[] GetNoiseFactorBuckets(PhysicsResultEventArgs args);

        /// <summary>
        /// Implementation.
        /// </summary>
        protected abstract bool GetRFPreselectorOverloaded(PhysicsResultEventArgs args);

        /// <summary>
        /// Implementation.  Returns the type of PhysicsCompleteEventArgs (which is needed for playback)
        /// </summary>
        /// <returns></returns>
        protected abstract Type GetPhysicsCompleteEventArgsType();
        #endregion // abstract methods

        /// <summary>
        /// Constructs the object.
        /// </summary>
        /// <param name="physicsReq">Physics request object.</param>
        /// <param name="allocateAllTraces">Specifies whether to allocate all 6 arrays of data traces (needed for AMPCOR) or not (and allocate only for existing ones).</param>
        public SweptAcqBufferBase(PhysicsRequest physicsReq, bool allocateAllTraces = false) : this(physicsReq, DEF_ACQ_POINTS, allocateAllTraces) { }

        /// <summary>
        /// Constructs the object.
        /// </summary>
        /// <param name="physicsReq">Physics request object.</param>
        /// <param name="maxAcqPoints">Maximum acquisition points.</param>
        /// <param name="allocateAllTraces">Specifies whether to allocate all 6 arrays of data traces (needed for AMPCOR) or not (and allocate only for existing ones).</param>
        public SweptAcqBufferBase(PhysicsRequest physicsReq, int maxAcqPoints, bool allocateAllTraces = false) : base(physicsReq, maxAcqPoints)
        {
            // The default is 40001 and the upper bound is 400001 (4000 * 100 + 1). This is only
            // asserted in debug; the value is not clamped.
            AssertUtil.DebugAssert("SweptAcqBufferBase constructor",
                0 <= maxAcqPoints && maxAcqPoints <= MAX_ACQ_POINTS,
                    "maxAcqPoints out of range:", maxAcqPoints.ToString());
            // Stored for CreateBuffer, which passes it to each new SweptAcqBufferEventArgs.
            this._allocateAllTraces = allocateAllTraces;
        }

        /// <inheritdoc />
        public override void Process()
        {
            AssertUtil.DebugAssert("SweptAcqBufferBase.Process()", _physicsRequest != null,
                "_physicsRequest is null", "");
            if (ScpiDiagLogger.StatsDebugSwitch.TraceVerbose)
                ScpiDiagLogger.SegmentStart(this, "Process");

            // In playback no physics request runs. The notifier replays it and later raises
            // SendPhysicsComplete with this ID.
            if (_instEventNotifier.IsPlayback)
            {
                //the physics request is not serialized.
                UpdatePhysicsProcessInstrumentEvent();

                _isPlayback = true;

                // Each playback Process gets a fresh ID; InstEventNotifier_SendPhysicsComplete
                // ignores any completion whose ID differs.
                _playbackRequestId = Guid.NewGuid();

                _instEventNotifier.PhysicsProcessRequest(_playbackRequestId);
            }
            else
            {
                _isPlayback = false;
                // All state changes happen under _acqStateLock, which the physics event handlers
                // also take.
                lock (_acqStateLock)
                {
                    TraceOutput(this, "Process...");
                    // The client's buffer is taken back before the state check, so it is returned
                    // even while an abort is in progress.
                    TakeBufferFromClient();

                    // While aborting, no acquisition is started and no event is raised.
                    if (_acqState == AcqStateType.Aborting)
                    {
                        //do nothing
                        return;
                    }

                    // Idle starts a new request. With pipelining, the next acquisition starts as
                    // soon as this one completes.
                    if (_acqState == AcqStateType.Idle)
                    {
                        SetupClientSideBuffer(_physicsRequest);
                        SetSweepingState();
                        GenerateAndSetRequestId(_physicsRequest);
                        UpdatePhysicsProcessInstrumentEvent();
                        StartPhysicsRequest();
                        _acqState = _pipelinedAcqEnabled ?
                            AcqStateType.FirstAcqInProgress : AcqStateType.SingleShotAcqInProgress;
                    }
                    else if (_acqState == AcqStateType.SubsequentAcqInProgress)
                    {
                        //need to acq as much as possible before giving the buffer to client.
                        //give filled buffer to client, if there is enough data to send one NewData event
                        //Note: _physicsFillingBuffer can be different from _clientProcessingBuffer
                        //NOTE: We don't set data clinet processing buffer here because it is set by the SetpupClientSideBuffer()
                        //method after what happens in this current call after the given buffer is completed.
                        if (((SweptAcqBufferEventArgs)_physicsFillingBuffer).NumValidPoints > 0)
                        {
                            // The client asked again while a pipelined acquisition runs. Any
                            // partial data is handed over now, and the request is marked pending
                            // so OnAcqComplete delivers the result directly.
                            RaiseNewDataEvent(this, _physicsFillingBuffer);
                        }
                        // Without pipelining this becomes the last acquisition, and OnAcqComplete
                        // then returns to Idle.
                        _acqState = _pipelinedAcqEnabled ?
                             AcqStateType.SubsequentAcqInProgressWithPendingRequest : AcqStateType.LastAcqInProgressWithPendingRequest;
                    }
                    else if (_acqState == AcqStateType.SubsequentAcqCompleted)
                    {
                        // The pipelined acquisition finished before the client asked, so the held
                        // result is delivered now.
                        GiveFilledBufferToClient();
                        // An ADC over-range makes the acquisition unsuccessful, which stops the
                        // pipeline and returns to Idle.
                        bool acqSuccessful = IsAcqSuccessful(this._clientProcessingBuffer);
                        RaiseCompleteEvent(this, _clientProcessingBuffer);
                        {
                            if (_pipelinedAcqEnabled && acqSuccessful)
                            {
                                SetupClientSideBuffer(_physicsRequest);
                                SetSweepingState();
                                GenerateAndSetRequestId(_physicsRequest);
                                UpdatePhysicsProcessInstrumentEvent();
                                StartPhysicsRequest();
                                _acqState = AcqStateType.SubsequentAcqInProgress;
                            }
                            else
                            {
                                _acqState = AcqStateType.Idle;
                            }
                        }
                    }
                    else
                    {
                        // Reaching here means Process was called twice with no completion between
                        // the calls, which happens when the client also pipelines.
                        string comment = string.Empty;
                        if (_acqState == AcqStateType.FirstAcqInProgress
                            || _acqState == AcqStateType.SubsequentAcqInProgressWithPendingRequest)
                        {
                            comment = "Another pipeline mechanism was detected on client side. "
                                       + "You cannot use both. Please take either action: (1) disable your "
                                       + "measurement-specific pipeline mechanism or (2) disable this pipelined acquisition.";
                        }
                        AssertUtil.DebugAssert("SweptAcqBufferBase.Process()", false,
                            "Unexpected _acqState=" + _acqState.ToString(),
                            comment);
                    }
                }//lock
            }//else
        }//Process

        // <inheritdoc />
        protected override void OnAcqComplete(object sender, object args)
        {
            // base.OnAcqComplete runs before the request ID check, so it also sees stale
            // completions.
            lock (_acqStateLock)
            {
                PhysicsResultEventArgs physicsArgs = (PhysicsResultEventArgs)args;

                TraceOutput(this, "OnAcqComplete: ID={0}", physicsArgs.RequestID);
                base.OnAcqComplete(sender, args);
                // Completions carrying an older request ID are dropped.
                if (!(IsRequestIdValid(physicsArgs)))
                {
                    return;
                }

                // Sweeping state is reset for any valid completion, including during an abort.
                ResetSweepingState();
                if (_acqState == AcqStateType.Aborting)
                {
                    // Ignore.  Do nothing.
                }
                else
                {
                    if (_acqState == AcqStateType.Idle)
                    {
                        //shouldn't be here
                    }
                    else if (_acqState == AcqStateType.SingleShotAcqInProgress
                             || _acqState == AcqStateType.LastAcqInProgressWithPendingRequest)
                    {
                        // Idle is set before RaiseCompleteEvent. The lock is reentrant, so a
                        // Process call made from the complete handler on this thread sees Idle and
                        // starts a new acquisition.
                        _acqState = AcqStateType.Idle;

                        // The copy must come before AddPhysicsEvent, which records Data1 and
                        // NumValidPoints as they stand.
                        CopyCompleteDataFromPhysics(physicsArgs);
                        AddPhysicsEvent(physicsArgs, PhysicsState.Completed);

                        GiveFilledBufferToClient();
                        RaiseCompleteEvent(sender, _clientProcessingBuffer);
                    }
                    else if (_acqState == AcqStateType.FirstAcqInProgress
                            || _acqState == AcqStateType.SubsequentAcqInProgressWithPendingRequest)
                    {
                        // The client already asked for the next result, so it is delivered at
                        // once. The next acquisition starts only if this one succeeded.
                        CopyCompleteDataFromPhysics(physicsArgs);
                        AddPhysicsEvent(physicsArgs, PhysicsState.Completed);
                        GiveFilledBufferToClient();
                        bool acqSuccessful = IsAcqSuccessful(this._clientProcessingBuffer);
                        RaiseCompleteEvent(sender, _clientProcessingBuffer);
                        if (acqSuccessful)
                        {
                            SetupClientSideBuffer(_physicsRequest);
                            SetSweepingState();
                            GenerateAndSetRequestId(_physicsRequest);
                            UpdatePhysicsProcessInstrumentEvent();
                            StartPhysicsRequest();
                            _acqState = AcqStateType.SubsequentAcqInProgress;
                        }
                        else
                        {
                            _acqState = AcqStateType.Idle;
                        }
                    }
                    else if (_acqState == AcqStateType.SubsequentAcqInProgress)    //meaning there is no pending request, already touched with pipelined mechanism in clinet
                    {
                        // The client has not asked yet. The result stays in the filling buffer
                        // until the next Process delivers it.
                        CopyCompleteDataFromPhysics(physicsArgs);
                        AddPhysicsEvent(physicsArgs, PhysicsState.Completed);

                        _acqState = AcqStateType.SubsequentAcqCompleted;
                    }
                    else
                    {
                        AssertUtil.DebugAssert("SweptAcqBufferBase.OnAcqComplete()", false,
                            "Unexpected _acqState=" + _acqState.ToString(), "");
                    }
                }//else
            }//lock
        }//OnAcqComplete

        // <inheritdoc />
        protected virtual void OnAcqNewData(object sender, object args)
        {
            PhysicsResultEventArgs physicsArgs = (PhysicsResultEventArgs)args;
            lock (_acqStateLock)
            {
                TraceOutput(this, "OnAcqNewData: ID={0}", physicsArgs.RequestID);
                if (!(IsRequestIdValid(physicsArgs)))
                {
                    return;
                }
                if (_acqState == AcqStateType.Aborting)
                {
                    // Ignore.
                }
                else
                {
                    if (_acqState == AcqStateType.Idle)
                    {
                        //shouldn't be here
                    }
                    else if (_acqState == AcqStateType.SingleShotAcqInProgress
                        || _acqState == AcqStateType.LastAcqInProgressWithPendingRequest)
                    {
                        // Each chunk is appended, recorded, then announced with the filling
                        // buffer.
                        AccumulateNewDataFromPhysics(physicsArgs);
                        AddPhysicsEvent(physicsArgs, PhysicsState.Running);
                        RaiseNewDataEvent(sender, _physicsFillingBuffer);
                    }
                    else if (_acqState == AcqStateType.FirstAcqInProgress
                        || _acqState == AcqStateType.SubsequentAcqInProgressWithPendingRequest)
                    {
                        AccumulateNewDataFromPhysics(physicsArgs);
                        AddPhysicsEvent(physicsArgs, PhysicsState.Running);
                        RaiseNewDataEvent(sender, _physicsFillingBuffer);
                    }
                    else if (_acqState == AcqStateType.SubsequentAcqInProgress)
                    {
                        // Data is only accumulated here; the client gets it through Process, which
                        // raises NewData with the partial buffer.
                        AccumulateNewDataFromPhysics(physicsArgs);
                        AddPhysicsEvent(physicsArgs, PhysicsState.Running);
                    }
                    else
                    {
                        AssertUtil.DebugAssert("SweptAcqBufferBase.OnAcqNewData()", false,
                            "Unexpected _acqState=" + _acqState.ToString(), "");
                    }
                }//else
            }//lock
        }//OnAcqNewData

        /// <summary>
        /// This is only active while recording. Property values are stored as strings, with null
        /// values skipped. The args are serialized with BinaryFormatter, so their type must be
        /// serializable or Serialize throws.
        /// </summary>
        private void AddPhysicsEvent(PhysicsResultEventArgs physicsArgs, PhysicsState state)
        {
            if (_instEventNotifier.IsRecording)
            {
                //add the physics arguements and the corresponding data to the instrument event notifier.

                Dictionary<string, object> resultHash = new Dictionary<string, object>();
                PropertyInfo[] pi = physicsArgs.GetType().GetProperties();
                
                foreach (PropertyInfo p in pi)
                {
                    object val = p.GetValue(physicsArgs, null);
                    if (val != null)
                    {
                        resultHash.Add(p.Name, p.GetValue(physicsArgs, null).ToString());
                    }
                }

                //send serialized result args so that it can be repopulated during playback (this also contains NoiseFactor Buckets, and other result info)
                using (var ms = new MemoryStream())
                {
                    BinaryFormatter fmt = new BinaryFormatter();
                    fmt.Serialize(ms, physicsArgs);
                    SweptAcqBufferEventArgs fillingBuffer = (SweptAcqBufferEventArgs)this._physicsFillingBuffer;
                    // Only Data1 is sent as raw data, together with the current NumValidPoints.
                    _instEventNotifier.SendPhysicsInformation("Swept AcqBuffer", resultHash, state,
                        ms.ToArray(), fillingBuffer.Data1, fillingBuffer.NumValidPoints);
                }

            }
        }

        /// <summary>
        /// Handles the completion of playback.
        /// </summary>
        /// <param name="sender">InstEventNotifier of sender.</param>
        /// <param name="e">PhysicsCompleteEventArgs.</param>
        protected override void InstEventNotifier_SendPhysicsComplete(object sender, PhysicsCompleteEventArgs e)
        {
            // A completion is accepted only for the ID issued by the last playback Process.
            if (_isPlayback &&
                _playbackRequestId == e.ID)
            {
                TakeBufferFromClient();
                // The base setup is called with null because no physics request exists in
                // playback; this class's override reads the request.
                base.SetupClientSideBuffer(null);

                // Clear sets every segment length and NumValidPoints to 0, so the resizes below
                // define the playback length.
                _physicsFillingBuffer.Clear();

                PhysicsResultEventArgs physicsArgs =
                    (PhysicsResultEventArgs)_instEventNotifier.CreatePhysicsCompleteArgs(GetPhysicsCompleteEventArgsType(),
                      (Dictionary<string, object>)e.ResultArgsTable);

                SweptAcqBufferEventArgs sweptBuffer = _physicsFillingBuffer as SweptAcqBufferEventArgs;
                // All three segments take the Data1 point count. Example: a recording of 1001
                // points resizes Data1 to Data3 to 1001, and the restored args may carry at most
                // 1001 buckets.
                sweptBuffer.Data1.Resize((int)e.NumValidPointsData1);
                sweptBuffer.Data2.Resize((int)e.NumValidPointsData1);
                sweptBuffer.Data3.Resize((int)e.NumValidPointsData1);
                CopyCompleteDataFromPhysics(physicsArgs);
                // The recorded raw samples overwrite Data1 after the restored args are applied.
                _instEventNotifier.FillRawData(sweptBuffer.Data1);

                GiveFilledBufferToClient();

                RaiseCompleteEvent(sender, _clientProcessingBuffer);
            }
        }

        /// <inheritdoc />
        protected override AcqBufferEventArgs CreateBuffer()
        {
            // There are at most two buffers per object: one filled by physics and one processed by
            // the client. A third request asserts and returns null.
            if (_buffers.Count >= 2)
            {
                AssertUtil.DebugAssert("SweptAcqBufferBase.CreateBuffer()", false,
                    string.Format("We have already created two buffers for this AcqBuffer object. Don't create anymore. " +
                    "(_buffers.Count={0}, _freeBuffers.Count={1})", _buffers.Count, _freeBuffers.Count));
                return null;
            }
            //Buffer is already in _buffers
            //We don't need to add it to _freeBuffers coz the buffer is currently free

            SweptAcqBufferEventArgs sweptAcqBufferEvent = new SweptAcqBufferEventArgs(_arrManObserver, _maxAcqPoints, this._allocateAllTraces);
            // Segments are allocated here using the allocateAllTraces value given to the
            // constructor.
            sweptAcqBufferEvent.Allocate();
            return sweptAcqBufferEvent;
        }

        /// <inheritdoc />
        protected override void SetupClientSideBuffer(PhysicsRequest req)
        {
            base.SetupClientSideBuffer(req);

            SweptAcqBufferEventArgs buff =
                _physicsFillingBuffer as SweptAcqBufferEventArgs;

            buff.Clear(); //Sets N pts = 0
            // Noise factor bucket length follows the request's DataAmount, not the capacity.
            buff.NoiseFactorBuckets.Resize(this.GetDataAmount(req));
            this.SetDataMarshallingObject(req, new DataMarshallingObject());

            // Slots 0 and 1 use Data1 and Data2; every later slot uses Data3.
            for (int i = 0; i < GetNumDetectors(req); i++)
            {
                ArraySegmentEx<float> arr = null;
                switch (i)
                {
                    case 0:
                        arr = buff.Data1;
                        break;
                    case 1:
                        arr = buff.Data2;
                        break;
                    default:
                        arr = buff.Data3;
                        break;
                }

                // Clear left the segment at length 0, so it is opened to full capacity before
                // being handed to the marshaller.
                arr.Resize(arr.MaxLength);
                if (EnableClientSideBuffering)
                {
                    ClientSideBuffer csBuf = new ClientSideBuffer(arr,
                        this.GetDataAmount(req), 0, 0, 0, i + 1, Guid.Empty);
                    GetDataMarshallingObject(req).AddBuffer(csBuf);
                    //Note: we don't have to resize the physics side buffer, because
                    //the marshaller resizes it automatically when a buffer is added
                }
            }
        }

        /// <inheritdoc />
        protected override void CopyCompleteDataFromPhysics(PhysicsResultEventArgs physicsArgs)
        {
            // Completion data is appended exactly like a NewData chunk.
            AccumulateNewDataFromPhysics(physicsArgs);
        }

        /// <summary>
        /// Copies new data from Physics object to the client buffer object.
        /// </summary>
        /// <param name="newDataArgs">Result Event object.</param>
        protected virtual void AccumulateNewDataFromPhysics(PhysicsResultEventArgs newDataArgs)
        {
            SweptAcqBufferEventArgs buff = _physicsFillingBuffer as SweptAcqBufferEventArgs;
            if (buff == null)
            {
                AssertUtil.DebugAssert("SweptAcqBufferBase.AccumulateNewDataFromPhysics()", false,
                    "_physicsFillingBuffer is null");
                return;
            }
           
            // An unallocated or zero-length Data1 means no setup has sized the buffer. The chunk
            // is then dropped, flags included.
            if (buff.Data1.InnerArray() == null)
            {
                return;
            }

            if (buff.Data1.Length == 0)
            {
                return;
            }

            // A chunk must fit in the space left after the valid points. Example: with
            // Data1.Length 40001 and 40000 valid points, a 2-bucket chunk is rejected and nothing
            // from it is taken, flags included.
            if (this.GetNumberOfBuckets(newDataArgs) > buff.Data1.Length - buff.NumValidPoints
                || this.GetNumberOfBuckets(newDataArgs) < 0)
            {
                AssertUtil.DebugAssert("SweptAcqBufferBase.AccumulateNewDataFromPhysics()", false,
                    "Too many or too few buckets from Physics event.",
                    string.Format("eventArgs.Type={0}, buff.Data1.Length={1}, buff.NumValidPoints={2}, " +
                                  "capacityLeft={3}, newDataArgs.NumberOfBuckets={4}", newDataArgs.GetType().ToString(),
                                    buff.Data1.Length, buff.NumValidPoints,
                                  buff.Data1.Length - buff.NumValidPoints, this.GetNumberOfBuckets(newDataArgs)));
                return;
            }

            // With client-side buffering, the marshaller writes straight into the segments
            // registered in setup, so only counts and flags change here. Power acquisition
            // requests are always copied.
            if (!EnableClientSideBuffering || _physicsRequest.GetType() == typeof(PowerAcquisitionRequest))
            {
                // Each trace is appended at offset NumValidPoints. A null array leaves that trace
                // untouched.
                for(int i = 0, numTraces = this.GetNumDetectors(this._physicsRequest);
                        i < numTraces; i++)
                {
                    switch (i)
                    {
                        case 0:
                            if(this.GetData1Float(newDataArgs) != null)
                            {
                                buff.Data1.CopyFrom(this.GetData1Float(newDataArgs), 0, buff.NumValidPoints, this.GetNumberOfBuckets(newDataArgs));
                            }
                            break;
                        case 1:
                            if (this.GetData2Float(newDataArgs) != null)
                            {
                                buff.Data2.CopyFrom(this.GetData2Float(newDataArgs), 0, buff.NumValidPoints, this.GetNumberOfBuckets(newDataArgs));
                            }
                            break;
                        case 2:
                            if (this.GetData3Float(newDataArgs) != null)
                            {
                                buff.Data3.CopyFrom(this.GetData3Float(newDataArgs), 0, buff.NumValidPoints, this.GetNumberOfBuckets(newDataArgs));           
                            }
                            break;
                        default:
                            AssertUtil.DebugAssert("SweptAcqBufferBase.AccumulateNewDataFromPhysics()", false, "Too many traces.", "numTraces=" + numTraces);
                            return;
                    }//switch
                }//for  
            }//if

            buff.NoiseFactorsReturned = this.GetNoiseFactorBucketsReturned(newDataArgs);
            if (buff.NoiseFactorsReturned)
            {
                //no explicit offset or length for params of NoiseFactorBuckets coz they are too
                //small in range.
                AssertUtil.DebugAssert("SweptAcqBufferBase.AccumulateNewDataFromPhysics()", 
                    this.GetNoiseFactorBuckets(newDataArgs).Length == this.GetNumberOfBuckets(newDataArgs),
                    string.Format("newDataArgs.NoiseFactorBuckets.Length({0}) must be equal to newDataArgs.NumberOfBuckets({1})", this.GetNoiseFactorBuckets(newDataArgs).Length, this.GetNumberOfBuckets(newDataArgs)));
                // Noise factors are appended at the same offset as the trace data.
                buff.NoiseFactorBuckets.CopyFrom(GetNoiseFactorBuckets(newDataArgs), 0, buff.NumValidPoints, GetNumberOfBuckets(newDataArgs));
            }
            
            // This advances only after every copy, because all copies use the old NumValidPoints
            // as their offset.
            buff.NumValidPoints += GetNumberOfBuckets(newDataArgs);
            // Over-range stays set across chunks until Clear; RF preselector overload reflects
            // only the latest chunk.
            buff.AdcOverRange |= GetADCOverRange(newDataArgs);
            buff.RFPreselOverload = GetRFPreselectorOverloaded(newDataArgs);

            // Software preselection comes only from completion events.
            if (newDataArgs is CompleteEventArgs) buff.SWPreselected = GetSWPreselected(newDataArgs);

            if (newDataArgs.ResultInformation.Length != 0)
            {
                buff.ResultInformationList.AddRange(newDataArgs.ResultInformation);
            }
        }//AccumulateNewDataFromPhysics

        /// <summary>
        /// While recording, this stores the request parameters at setup as strings, with null
        /// values skipped.
        /// </summary>
        private void UpdatePhysicsProcessInstrumentEvent()
        {
            if (_instEventNotifier.IsRecording)
            {
                //add the phsyics request arguemenets.
                Dictionary<string, object> resultHash = new Dictionary<string, object>();
                PropertyInfo[] pi = _physicsRequest.PhysicsParameters.GetType().GetProperties();
                
                foreach (PropertyInfo p in pi)
                {
                    object val = p.GetValue(_physicsRequest.PhysicsParameters, null);
                    if (val != null)
                    {
                        resultHash.Add(p.Name, p.GetValue(_physicsRequest.PhysicsParameters, null).ToString());
                    }
                }

                _instEventNotifier.SendPhysicsInformation("Swept AcqBuffer", resultHash,
                    PhysicsState.Setup, null, null);
            }
        }

        /// <inheritdoc />
        protected override bool IsAcqSuccessful(AcqBufferEventArgs buffer)
        {
            // Only ADC over-range fails an acquisition; an RF preselector overload does not.
            bool result = true;
            SweptAcqBufferEventArgs sweepingBuffer = (SweptAcqBufferEventArgs)buffer;

            if (sweepingBuffer.AdcOverRange)
            {
                result = false;
            }

            return result;
        }

        /// <summary>
        /// Defaults to false; SweptAcqBuffer overrides it.
        /// </summary>
        protected virtual bool GetSWPreselected(PhysicsResultEventArgs args) { return false; }

        #region Inner classes

        /// <summary>
        /// The class for SweptAcqBuffer buffer.
        /// </summary>
        public class SweptAcqBufferEventArgs : AcqBufferEventArgs
        {
            /// <summary>
            /// Buffer passed between physics and the client. Data1 to Data3 and the noise factor
            /// buckets are always allocated; Data4 to Data6 only with AllocateAllTraces.
            /// </summary>
            private bool _rfPreselOverload;
            private bool _allocateAllTraces;
            private bool _swPreselected;
            private ArraySegmentEx<float> _data1 = new ArraySegmentEx<float>();
            private ArraySegmentEx<float> _data2 = new ArraySegmentEx<float>();
            private ArraySegmentEx<float> _data3 = new ArraySegmentEx<float>();
            private ArraySegmentEx<float> _data4 = new ArraySegmentEx<float>();
            private ArraySegmentEx<float> _data5 = new ArraySegmentEx<float>();
            private ArraySegmentEx<float> _data6 = new ArraySegmentEx<float>();
            private ArraySegmentEx<float> _noiseFactorBuckets = new ArraySegmentEx<float>();

            private List<PhysicsInformation> _resultInformation = new List<PhysicsInformation>();

            /// <summary>
            /// Constructs the object.
            /// </summary>
            internal SweptAcqBufferEventArgs(ArrayManagerObserver parentArrManObserver,
                int maxAcqPoints, bool allocateAllTraces = false)
                : base(parentArrManObserver, maxAcqPoints)
            {
                this._allocateAllTraces = allocateAllTraces;
            }

            /// <inheritdoc />
            protected override void Dispose(bool disposing)
            {
                // Repeated Dispose calls return early.
                if (_isDisposed)
                {
                    return;
                }

                if (disposing)
                {
                    // All segments are released in one call through the parent of the first one.
                    var segList = new ArraySegmentEx<float>[] { _data1, _data2, _data3, _data4, _data5, _data6, _noiseFactorBuckets }
                    .Where(seg => seg != null).ToList();
                    if (segList.Count > 0) segList[0].Parent?.ClearSegments(segList);
                }

                base.Dispose(disposing);
                _isDisposed = true;
            }

            internal override void Clear()
            {
                // This resets lengths, counts, over-range and result information.
                // NoiseFactorsReturned, RFPreselOverload, SWPreselected and AllocateAllTraces keep
                // their values.
                NumValidPoints = 0;
                Data1.Resize(0);
                Data2.Resize(0);
                Data3.Resize(0);
                Data4.Resize(0);
                Data5.Resize(0);
                Data6.Resize(0);
                NoiseFactorBuckets.Resize(0);
                AdcOverRange = false;
                ResultInformationList.Clear();
            }

            /// <summary>
            /// Gets the number of valid points in the buffer.
            /// </summary>
            public int NumValidPoints { get; internal set; }
            /// <summary>
            /// Gets the data1 memory segment.
            /// </summary>
            public ArraySegmentEx<float> Data1 { get { return _data1; } }
            /// <summary>
            /// Gets the data2 memory segment.
            /// </summary>
            public ArraySegmentEx<float> Data2 { get { return _data2; } }
            /// <summary>
            /// Gets the data3 memory segment.
            /// </summary>
            public ArraySegmentEx<float> Data3 { get { return _data3; } }
            /// <summary>
            /// Gets the data4 memory segment.
            /// </summary>
            public ArraySegmentEx<float> Data4 { get { return _data4; } }
            /// <summary>
            /// Gets the data5 memory segment.
            /// </summary>
            public ArraySegmentEx<float> Data5 { get { return _data5; } }
            /// <summary>
            /// Gets the data6 memory segment.
            /// </summary>
            public ArraySegmentEx<float> Data6 { get { return _data6; } }
            /// <summary>
            /// Gets the Noise Factor Buckets memory segment.
            /// </summary>
            public ArraySegmentEx<float> NoiseFactorBuckets { get { return _noiseFactorBuckets; } }


            /// <summary>
            /// Gets a value indicating whether noise factor buckets are returned or not.
            /// </summary>
            public bool NoiseFactorsReturned { get; internal set; }            
            /// <summary>
            /// Gets a value indicating whether the AD got overranged or not.
            /// </summary>
            public bool AdcOverRange { get; internal set; }
            /// <summary> 
            /// Gets a value indicating whether the RF preselector got overloaded or not.
            /// </summary>
            public bool RFPreselOverload
            {
                get { return _rfPreselOverload; }
                internal set { _rfPreselOverload = value; }
            }
            /// <summary> 
            /// Gets whether to allocate all arrays of the data memory segments for all traces or only those needed.
            /// </summary>
            public bool AllocateAllTraces
            {
                get { return _allocateAllTraces; }
                internal set { _allocateAllTraces = value; }
            }

            /// <summary>
            /// Gets the information about the result result, if any.
            /// </summary>
            public PhysicsInformation[] ResultInformation { get { return _resultInformation.ToArray(); } }
            /// <summary>
            /// Gets the result information list.
            /// </summary>
            public List<PhysicsInformation> ResultInformationList { get { return _resultInformation; } }
            /// <summary>
            /// Gets a value indicating whether RF Preselector has been swept or not.
            /// </summary>
            public bool SWPreselected
            {
                get { return _swPreselected; }
                internal set { _swPreselected = value; }
            }

            /// <inheritdoc />
            protected override void OnAllocateArraySegments(object sender, EventArgs args)
            {
                base.OnAllocateArraySegments(sender, args);
                // Each segment gets _maxAcqPoints capacity. AllocateAllTraces must already be set
                // for Data4 to Data6 to be allocated.
                this.AllocSegment(_data1, _maxAcqPoints);
                this.AllocSegment(_data2, _maxAcqPoints);
                this.AllocSegment(_data3, _maxAcqPoints);

                if (AllocateAllTraces)
                {
                    this.AllocSegment(_data4, _maxAcqPoints);
                    this.AllocSegment(_data5, _maxAcqPoints);
                    this.AllocSegment(_data6, _maxAcqPoints);
                }
                this.AllocSegment(_noiseFactorBuckets, _maxAcqPoints);
            }
        }

        #endregion Inner classes

    }//class SweptAcqBufferBase
}
