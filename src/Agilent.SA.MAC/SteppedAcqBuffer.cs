/*
 * Adapts a stepped-buckets request to the shared swept buffer base. The constructor turns
 * client-side buffering off on PXA instruments and then picks the request's data format from that
 * flag, so when construction ends the format and the buffering setting agree. Event delegates are
 * wrapped once in CreateEvents, kept in fields, and added and removed on the request by
 * ConnectEvents and DisconnectEvents. The accessors cast the generic request and event arguments
 * to stepped-buckets types, including the noise-factor members that this acquisition reports.
 */
using System;
using Agilent.SA.Utils;
using Agilent.Physics;
using Agilent.SAPhysics.SteppedBuckets;
using PhysicsAcqBuckets = Agilent.SAPhysics.SteppedBuckets;
using Agilent.SAPhysics.DataMarshalling;
using DataFormat = Agilent.SAPhysics.SteppedBuckets.DataFormat;

namespace Agilent.SA.MAC
{
    public class SteppedAcqBuffer : SweptAcqBufferBase
    {
        /// <summary>
        /// These fields keep the wrapped delegates so that DisconnectEvents can remove the same
        /// instances it added.
        /// </summary>
        private PhysicsAcqBuckets.CompleteEventHandler _completeDelegate;
        private PhysicsAcqBuckets.NewDataEventHandler _newDataDelegate;

        /// <summary>
        /// Defaults the maximum number of acquisition points to 40001.
        /// </summary>
        public SteppedAcqBuffer(SteppedBucketsRequest physicsReq)
            : this(physicsReq, 40001)
        {
        }

        public SteppedAcqBuffer(SteppedBucketsRequest physicsReq, int maxAcqPoints)
            : base(physicsReq, maxAcqPoints, false)
        {
            // This check runs after the base constructor, so it overrides any earlier
            // EnableClientSideBuffering value. For example, on a PXA the flag becomes false and
            // the format chosen below is Split11Into16BitFixedPoint. On other product families the
            // existing flag decides, and a true flag gives DynamicFloat.
            if ( LicenseUtil.InstrumentProductFamily == Keysight.SA.InstConfInterfaces.ProductFamilyEnum.PXA)
            {
                EnableClientSideBuffering = false;
            }

            ((SteppedBucketsRequest)_physicsRequest).DataFormat = EnableClientSideBuffering ? DataFormat.DynamicFloat : DataFormat.Split11Into16BitFixedPoint;
        }

        //-----------------------------------
        // handlers of the Physics events 
        //-----------------------------------
        protected override void CreateEvents()
        {
            base.CreateEvents();
            // The base creates its delegates first. These must exist before ConnectEvents adds
            // them, and _abortCompleteDelegate is an inherited field filled here.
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
                ((SteppedBucketsRequest)_physicsRequest).Complete += _completeDelegate;
                ((SteppedBucketsRequest)_physicsRequest).NewData += _newDataDelegate;
                _physicsRequest.AbortComplete += _abortCompleteDelegate;
            }
        }
        protected override void DisconnectEvents()
        {
            if (_physicsRequest != null)
            {

                ((SteppedBucketsRequest)_physicsRequest).Complete -= _completeDelegate;
                ((SteppedBucketsRequest)_physicsRequest).NewData -= _newDataDelegate;
                _physicsRequest.AbortComplete -= _abortCompleteDelegate;
            }
            // The base's subscriptions are removed last, the reverse of the order used in
            // ConnectEvents.
            base.DisconnectEvents();
        }
        
        //
        // Generic names for members that have different names across acquisition types in Physics.
        //
        protected override int              GetDataAmount(PhysicsRequest req)
        {   return ((SteppedBucketsRequest)req).DataAmount;     }
        /// <summary>
        /// Every accessor casts to the stepped-buckets types, so a request or event-args object of
        /// another acquisition type throws InvalidCastException.
        /// </summary>
        protected override int              GetNumDetectors(PhysicsRequest req)
        {   return ((SteppedBucketsRequest)req).NumDetectors;         }
        protected override DataMarshallingObject GetDataMarshallingObject(PhysicsRequest req)
        {   return ((SteppedBucketsRequest)req).PhysicsParameters.DataMarshallingObject;      }
        protected override void SetDataMarshallingObject(PhysicsRequest req, DataMarshallingObject marshallingObject)
        {   ((SteppedBucketsRequest)req).PhysicsParameters.DataMarshallingObject = marshallingObject;      }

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
        /// <summary>
        /// Unlike the power-acquisition buffer, the noise-factor buckets come from the event args,
        /// and this flag says whether they are present.
        /// </summary>
        protected override bool             GetNoiseFactorBucketsReturned(PhysicsResultEventArgs args)
        {   return ((PhysicsAcqBuckets.NewDataEventArgs)args).NoiseFactorBucketsReturned;     }
        protected override float[]          GetNoiseFactorBuckets(PhysicsResultEventArgs args)
        {   return ((PhysicsAcqBuckets.NewDataEventArgs)args).NoiseFactorBuckets;     }
        /// <summary>
        /// Reports no RF preselector overload for stepped acquisitions, whatever the event carries.
        /// </summary>
        protected override bool             GetRFPreselectorOverloaded(PhysicsResultEventArgs args)
        { return false; }
        /// <summary>
        /// Returns the stepped-buckets CompleteEventArgs type, matching the handler created in
        /// CreateEvents.
        /// </summary>
        protected override Type             GetPhysicsCompleteEventArgsType()
        {   return typeof(PhysicsAcqBuckets.CompleteEventArgs);     }
    }
}
