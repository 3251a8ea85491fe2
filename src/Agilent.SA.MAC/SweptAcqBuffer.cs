/*
 * Adapts a swept-buckets request to the shared swept buffer base and, unlike the stepped and power
 * variants, prepares the client-side buffers itself. Callers set ActiveTraces, DetectorNums and
 * ActiveTraceTypes before SetupClientSideBuffer runs. That method reads them to decide how many
 * trace buffers to register and which detector number and trace type each one carries. Event
 * delegates are created once, kept in fields, and added and removed on the request in mirrored
 * order. The accessors cast the generic request and event arguments to the swept-buckets types.
 */
using System;

using Agilent.SA.Utils;
using Agilent.Physics;
using Agilent.SAPhysics.SweptBuckets;
using PhysicsAcqBuckets = Agilent.SAPhysics.SweptBuckets;
using Agilent.SAPhysics.DataMarshalling;
using PhyDataMarshall = Agilent.SAPhysics.DataMarshalling;
using DataFormat = Agilent.SAPhysics.SweptBuckets.DataFormat;

using FW = Agilent.Common.MemoryManager;

namespace Agilent.SA.MAC
{
    public class SweptAcqBuffer : SweptAcqBufferBase
    {
        private PhysicsAcqBuckets.CompleteEventHandler _completeDelegate;
        private PhysicsAcqBuckets.NewDataEventHandler _newDataDelegate;
        /// <summary>
        /// Holds the number of traces the caller wants. A value above three, combined with
        /// AllocateAndEnable image protection, switches SetupClientSideBuffer to one buffer per
        /// active trace.
        /// </summary>
        private int _activeTraces;

        /// <summary>
        /// Defaults the maximum number of acquisition points to 40001 and passes allocateAllTraces
        /// through to the base.
        /// </summary>
        public SweptAcqBuffer(SweptBucketsRequest physicsReq, bool allocateAllTraces = false )
            : this(physicsReq, 40001, allocateAllTraces)
        {
            _detectorNums = new int[6];
            _tracetypes = new PhyDataMarshall.ClientSideBuffer.DetectorTraceEnum[6];
        }

        /// <summary>
        /// The data format follows EnableClientSideBuffering: DynamicFloat when it is on,
        /// Split11Into16BitFixedPoint when it is off. Both arrays get six slots, one for each of
        /// the buffers Data1 to Data6 used in SetupClientSideBuffer.
        /// </summary>
        public SweptAcqBuffer(SweptBucketsRequest physicsReq, int maxAcqPoints, bool allocateAllTraces = false)
            :base( physicsReq, maxAcqPoints,allocateAllTraces )
        {
            ((SweptBucketsRequest)_physicsRequest).DataFormat = EnableClientSideBuffering ? DataFormat.DynamicFloat : DataFormat.Split11Into16BitFixedPoint;

            _detectorNums = new int[6];
            _tracetypes = new PhyDataMarshall.ClientSideBuffer.DetectorTraceEnum[6];
        }

        //-----------------------------------            
        // handlers of the Physics events 
        //-----------------------------------            
        protected override void CreateEvents()
        {
            base.CreateEvents();
            // The base runs first. These delegates must exist before ConnectEvents adds them, and
            // _abortCompleteDelegate is an inherited field filled here.
            _completeDelegate = EventShim.Create(new PhysicsAcqBuckets.CompleteEventHandler(OnAcqComplete));
            _newDataDelegate = EventShim.Create(new PhysicsAcqBuckets.NewDataEventHandler(OnAcqNewData));
            _abortCompleteDelegate = PhysicsResultShim.Create(new AbortCompleteEventHandler(OnAbortComplete));
        }
        protected override void ConnectEvents()
        {
            base.ConnectEvents();
            // With no request attached, nothing is subscribed, and DisconnectEvents skips removal
            // the same way.
            if (_physicsRequest != null)
            {
                ((SweptBucketsRequest)_physicsRequest).Complete += _completeDelegate;
                ((SweptBucketsRequest)_physicsRequest).NewData += _newDataDelegate;
                _physicsRequest.AbortComplete += _abortCompleteDelegate;
            }
        }
        protected override void DisconnectEvents()
        {
            if (_physicsRequest != null)
            {
                ((SweptBucketsRequest)_physicsRequest).Complete -= _completeDelegate;
                ((SweptBucketsRequest)_physicsRequest).NewData -= _newDataDelegate;
                _physicsRequest.AbortComplete -= _abortCompleteDelegate;
            }
            // The base's subscriptions are removed last, the reverse of the order used in
            // ConnectEvents.
            base.DisconnectEvents();
        }

        /// <summary>
        /// Holds the detector number for each buffer index and is read only when AllocateAllTraces
        /// is set. Index i feeds buffer Data(i+1).
        /// </summary>
        int[] _detectorNums;
        /// <summary>
        /// Holds the trace type for each buffer index. It is applied to a client-side buffer only
        /// when image protection is AllocateAndEnable.
        /// </summary>
        PhyDataMarshall.ClientSideBuffer.DetectorTraceEnum[] _tracetypes;

        public int ActiveTraces
        {
            get { return _activeTraces; }
            set { _activeTraces = value; }
        }

        /// <summary>
        /// The setter replaces the whole array. When all traces are allocated,
        /// SetupClientSideBuffer indexes it up to ActiveTraces - 1, so it needs at least that many
        /// entries.
        /// </summary>
        public int[] DetectorNums
        {
            get { return _detectorNums; }
            set { _detectorNums = value;  }
        }
        public PhyDataMarshall.ClientSideBuffer.DetectorTraceEnum[] ActiveTraceTypes
        {
            get { return _tracetypes; }
            set { _tracetypes = value; }
        }

        /// <summary>
        /// Prepares the filling buffer for the next swept acquisition. It hands a free buffer to
        /// Physics, sizes and clears the trace and noise-factor arrays, and installs a new
        /// marshalling object on the request. When client-side buffering is on, it also registers
        /// one ClientSideBuffer for each detector or active trace.
        /// </summary>
        protected override void SetupClientSideBuffer(PhysicsRequest req)
        {
            GiveFreeBufferToPhysics();
            //create the clientside buffer
            SweptAcqBufferEventArgs args = _physicsFillingBuffer as SweptAcqBufferEventArgs;
            

            // Image protection counts as allocated only in the AllocateAndEnable mode. Any other
            // mode leaves trace types unset and, through AllocateAllTraces, keeps the per-detector
            // numbering.
            bool imageProtectIsAllocated = ((SweptBucketsRequest)req).ImageProtect.Equals(Keysight.Physics.ImageProtectMode.AllocateAndEnable);

            if ( req is SweptBucketsRequest)
            {
                // Example: AllocateAndEnable with ActiveTraces 5 sets AllocateAllTraces, so the
                // loop below runs five times. With ActiveTraces 3, or without that mode, it stays
                // false and the request's detector count is used instead.
                args.AllocateAllTraces = imageProtectIsAllocated && ActiveTraces > 3 ? true : false;
                args.Allocate();
            }


            //PSA mandated that new trace data ('IsNewTraceData' == true) results in the traces being cleared before the next acquisition
            // The NFBuckets are allocated within SweptAcqBufferEventArgs.Allocate() so they must be cleared here... even if they are
            // not being used by the upstream measurement.
            //All traces
            args.Clear();

            ////Noise floor buckets
            args.NoiseFactorBuckets.Resize(GetDataAmount(req));
            // A fresh marshalling object is set on every setup, so buffers added by earlier calls
            // are not carried into this acquisition.
            SetDataMarshallingObject(req, new DataMarshallingObject());

            int numDetectors = GetNumDetectors(req);

            // When all traces are allocated, the loop count comes from ActiveTraces rather than
            // from the request.
            if (args.AllocateAllTraces)
            {
                numDetectors = _activeTraces;
            }
            for (int i = 0; i < numDetectors; i++ )
            {
                // Index i selects buffer Data(i+1). Data1 is the default, so index 0 needs no
                // reassignment.
                FW.ArraySegmentEx<float> data = args.Data1;
                switch (i)
                {
                    //Averageable power traces
                    case 1:
                        data = args.Data2;
                        break;
                    case 2:
                        data = args.Data3;
                        break;
                    case 3:
                        data = args.Data4;
                        break;
                    //Peak detected power traces
                    case 4:
                        data = args.Data5;
                        break;
                    case 5:
                        data = args.Data6;
                        break;
                    case 0:
                        break;
                    // An index of six or more triggers the assertion and leaves Data1 as the
                    // buffer.
                    default:
                        AssertUtil.DebugAssert("SetupClientSideBuffer i exceeded buffers" + i.ToString());
                        break;
                }

                //ensure all buffers are the correct size
                data.Resize(data.MaxLength);

                // Example: without AllocateAllTraces, index 0 maps to detector 1 and index 2 to
                // detector 3. With it, index 2 uses DetectorNums[2].
                int detNum = args.AllocateAllTraces ? DetectorNums[i] : i + 1;

                // With buffering off, the loop still resizes every buffer but registers none with
                // the marshalling object.
                if (EnableClientSideBuffering)
                {
                    PhyDataMarshall.ClientSideBuffer buffer = new PhyDataMarshall.ClientSideBuffer(
                            data,                // data
                            GetDataAmount(req),  // unfilledDataLength
                            0,                   // flags
                            0,                   // timestamp
                            0,                   // triggerOffset
                            detNum,              // Detector number
                            Guid.Empty);

                    if ( imageProtectIsAllocated )
                    {
                        // ActiveTraceTypes is indexed like DetectorNums, so it also needs an entry
                        // for each loop index.
                        buffer.DetectorTrace = ActiveTraceTypes[i];
                    }

                    GetDataMarshallingObject(req).AddBuffer(buffer);
                }
            }

        }

        //
        // Generic names for members that have different names across acquisition types in Physics.
        //
        protected override int              GetDataAmount(PhysicsRequest req)
        {   return ((SweptBucketsRequest)req).DataAmount;     }
        /// <summary>
        /// Each accessor casts to the swept-buckets types, so a request or event-args object of
        /// another acquisition type throws InvalidCastException.
        /// </summary>
        protected override int              GetNumDetectors(PhysicsRequest req)
        {   return ((SweptBucketsRequest)req).NumDetectors;         }
        protected override DataMarshallingObject GetDataMarshallingObject(PhysicsRequest req)
        {   return ((SweptBucketsRequest)req).PhysicsParameters.DataMarshallingObject;      }
        protected override void SetDataMarshallingObject(PhysicsRequest req, DataMarshallingObject marshallingObject)
        {   ((SweptBucketsRequest)req).PhysicsParameters.DataMarshallingObject = marshallingObject;      }
        
        protected override bool             GetADCOverRange(PhysicsResultEventArgs args)
        {   return ((PhysicsAcqBuckets.NewDataEventArgs)args).ADCOverRange;     }
        protected override float[]          GetData1Float(PhysicsResultEventArgs args)
        {   return ((PhysicsAcqBuckets.NewDataEventArgs)args).Data1;     }
        protected override float[]          GetData2Float(PhysicsResultEventArgs args)
        {   return ((PhysicsAcqBuckets.NewDataEventArgs)args).Data2;     }
        protected override float[]          GetData3Float(PhysicsResultEventArgs args)
        {   return ((PhysicsAcqBuckets.NewDataEventArgs)args).Data3;     }
        protected override int              GetNumberOfBuckets(PhysicsResultEventArgs args)
        {   return ((PhysicsAcqBuckets.NewDataEventArgs)args).NumberOfBuckets;     }
        protected override bool             GetNoiseFactorBucketsReturned(PhysicsResultEventArgs args)
        {   return ((PhysicsAcqBuckets.NewDataEventArgs)args).NoiseFactorBucketsReturned;     }
        protected override float[]          GetNoiseFactorBuckets(PhysicsResultEventArgs args)
        {   return ((PhysicsAcqBuckets.NewDataEventArgs)args).NoiseFactorBuckets;     }
        /// <summary>
        /// Of the three buffers, only this one reads preselector overload from the event args
        /// instead of returning false.
        /// </summary>
        protected override bool             GetRFPreselectorOverloaded(PhysicsResultEventArgs args)
        {   return ((PhysicsAcqBuckets.NewDataEventArgs)args).RFPreselectorOverloaded;     }
        protected override Type             GetPhysicsCompleteEventArgsType()
        {   return typeof(PhysicsAcqBuckets.CompleteEventArgs);     }
        /// <summary>
        /// This reads CompleteEventArgs rather than NewDataEventArgs, so it expects the arguments
        /// of a complete event.
        /// </summary>
        protected override bool GetSWPreselected(PhysicsResultEventArgs args)
        {   return ((PhysicsAcqBuckets.CompleteEventArgs)args).SoftwarePreselected; }
    }
}
