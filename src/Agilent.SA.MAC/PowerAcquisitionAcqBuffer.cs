/*
 * Adapts a power-acquisition request to the shared swept buffer base by overriding its hooks. The
 * constructor fixes the request's data format. CreateEvents wraps the three handlers into
 * delegates kept in fields, and ConnectEvents and DisconnectEvents add and remove those same
 * instances on the request. The accessor overrides cast the generic request or event arguments to
 * the power-acquisition types and read the matching member. The noise-factor and preselector hooks
 * report nothing for this acquisition type.
 */
using System;
using Agilent.Physics;
using Agilent.SAPhysics.PowerAcquisition;
using Agilent.SAPhysics.DataMarshalling;
using PhysicsAcqBuckets = Agilent.SAPhysics.PowerAcquisition;
using DataFormat = Agilent.SAPhysics.PowerAcquisition.DataFormat;

namespace Agilent.SA.MAC
{
    public class PowerAcquisitionAcqBuffer : SweptAcqBufferBase
    {
        /// <summary>
        /// These fields keep the exact wrapped delegates added in ConnectEvents. Removing an event
        /// handler needs an equal delegate, so rebuilding the wrappers in DisconnectEvents would
        /// leave the originals attached.
        /// </summary>
        private PhysicsAcqBuckets.CompleteEventHandler _completeDelegate;
        private PhysicsAcqBuckets.NewDataEventHandler _newDataDelegate;

        /// <summary>
        /// Uses 40001 as the maximum number of acquisition points when none is given.
        /// </summary>
        public PowerAcquisitionAcqBuffer(PowerAcquisitionRequest physicsReq)
            : this(physicsReq, 40001)
        {
        }

        /// <summary>
        /// Passes false for the base's third argument. It then forces the request's data format to
        /// Split11Into16BitFixedPoint without checking EnableClientSideBuffering, unlike the swept
        /// and stepped buffers.
        /// </summary>
        public PowerAcquisitionAcqBuffer(PowerAcquisitionRequest physicsReq, int maxAcqPoints)
            : base(physicsReq, maxAcqPoints, false)
        {

            ((PowerAcquisitionRequest)_physicsRequest).DataFormat  = DataFormat.Split11Into16BitFixedPoint;
        }
        
        //-----------------------------------
        // handlers of the Physics events 
        //-----------------------------------
        protected override void CreateEvents()
        {
            base.CreateEvents();
            // The base runs first. These delegates must exist before ConnectEvents subscribes
            // them, and _abortCompleteDelegate is an inherited field that is filled here.
            _completeDelegate = EventShim.Create(new PhysicsAcqBuckets.CompleteEventHandler(OnAcqComplete));
            _newDataDelegate = EventShim.Create(new PhysicsAcqBuckets.NewDataEventHandler(OnAcqNewData));
            _abortCompleteDelegate = PhysicsResultShim.Create(new AbortCompleteEventHandler(OnAbortComplete));

        }
        protected override void ConnectEvents()
        {
            base.ConnectEvents();
            // Without a request nothing is subscribed, and DisconnectEvents guards the same way.
            if (_physicsRequest != null)
            {
                ((PowerAcquisitionRequest)_physicsRequest).Complete += _completeDelegate;
                ((PowerAcquisitionRequest)_physicsRequest).NewData += _newDataDelegate;
                _physicsRequest.AbortComplete += _abortCompleteDelegate;
            }
        }
        protected override void DisconnectEvents()
        {
            if (_physicsRequest != null)
            {

                ((PowerAcquisitionRequest)_physicsRequest).Complete -= _completeDelegate;
                ((PowerAcquisitionRequest)_physicsRequest).NewData -= _newDataDelegate;
                _physicsRequest.AbortComplete -= _abortCompleteDelegate;
            }
            // Subscriptions are undone in the reverse order of ConnectEvents: this class's
            // handlers first, then the base's.
            base.DisconnectEvents();
        }
        
        //
        // Generic names for members that have different names across acquisition types in Physics.
        //
        protected override int              GetDataAmount(PhysicsRequest req)
        {   return ((PowerAcquisitionRequest)req).AcquisitionPoints;    }
        /// <summary>
        /// Each accessor casts its argument to the power-acquisition type, so passing another
        /// request or event-args type throws InvalidCastException.
        /// </summary>
        protected override int              GetNumDetectors(PhysicsRequest req)
        {   return ((PowerAcquisitionRequest)req).NumDetectors;         }
        protected override DataMarshallingObject GetDataMarshallingObject(PhysicsRequest req)
        {   return ((PowerAcquisitionRequest)req).PhysicsParameters.DataMarshallingObject;      }
        protected override void SetDataMarshallingObject(PhysicsRequest req, DataMarshallingObject marshallingObject)
        {   ((PowerAcquisitionRequest)req).PhysicsParameters.DataMarshallingObject = marshallingObject;      }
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

        //
        // These methods are required by Swept and Stepped, but not by Power Acq
        //
        protected override bool             GetNoiseFactorBucketsReturned(PhysicsResultEventArgs args)
        {   return false;   }
        /// <summary>
        /// Pairs with GetNoiseFactorBucketsReturned returning false, which marks the buckets as
        /// absent for this acquisition type.
        /// </summary>
        protected override float[]          GetNoiseFactorBuckets(PhysicsResultEventArgs args)
        {
            float[] tmp = new float[] { }; // should never return this but
            return tmp;    // ... is there just in case.
        }
        /// <summary>
        /// Reports no RF preselector overload for power acquisition, whatever the event carries.
        /// </summary>
        protected override bool             GetRFPreselectorOverloaded(PhysicsResultEventArgs args)
        { return false; }
        /// <summary>
        /// Returns the power-acquisition CompleteEventArgs type, matching the handler type wired up
        /// in CreateEvents.
        /// </summary>
        protected override Type             GetPhysicsCompleteEventArgsType()
        {   return typeof(PhysicsAcqBuckets.CompleteEventArgs);     }

    }
}
