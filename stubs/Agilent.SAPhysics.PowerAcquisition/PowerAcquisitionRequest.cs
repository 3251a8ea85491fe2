// Stand-in for the physics server's power-vs-time acquisition (zero span). The engine sets the hardware settings
// (recorded as plain properties) and calls Process(); the stand-in hardware then measures the simulated input at
// CenterFrequency through an AcquisitionBW filter: AcquisitionPoints points spread over AcquisitionTime, each
// detector's power per point, delivered in a few NewData parts and a Complete, taking about AcquisitionTime.
using System;
using System.Threading;
using Agilent.Physics;
using Agilent.SAPhysics.DataMarshalling;
using Agilent.SAPhysics.ExternalMixing;
using Agilent.SAPhysics.PowerRanging;

namespace Agilent.SAPhysics.PowerAcquisition
{
    public class PowerAcquisitionRequest : BucketRequestBase
    {
        public event CompleteEventHandler Complete;
        public event NewDataEventHandler NewData;

        // Frequency, bandwidths, detectors, data
        public double AcquisitionBW { get; set; } = 1e6;
        public RBWType FilterShape { get; set; }
        public int AcquisitionPoints { get; set; } = 1001;
        public double AcquisitionTime { get; set; }
        public DataFormat DataFormat { get; set; }
        public VBWAverageType AverageDetectorType1 { get; set; }
        public VBWAverageType AverageDetectorType2 { get; set; }
        public VBWAverageType AverageDetectorType3 { get; set; }

        // Front end, LO and input
        public LOMode LOMode { get; set; }
        public MixerSetup MixerSetup { get; set; } = new MixerSetup();
        public Guid ResourceHandle { get; set; }
        public bool UseExternalSwitchBox { get; set; }
        public ExternalSignalInput ExternalRxInSwitch { get; set; }

        // Outputs
        public AuxIFOutType AuxIFOutType { get; set; }
        public double ArbIFOutFreq { get; set; }
        public TriggerOutType Trigger2Output { get; set; }
        public TriggerOutPolarity Trigger2OutputPolarity { get; set; }
        public TriggerOutType Trigger3Output { get; set; }
        public TriggerOutPolarity Trigger3OutputPolarity { get; set; }
        public TriggerOutType Trigger4Output { get; set; }
        public TriggerOutPolarity Trigger4OutputPolarity { get; set; }

        // Trigger
        public double FrameTrigOffsetOnce { get; set; }

        // Data source

        protected override void Acquire(Guid requestId, CancellationToken cancel)
        {
            SimulatedInput input = Input;
            double center = CenterFrequency;
            double bandwidth = AcquisitionBW;
            int points = AcquisitionPoints;
            DetectorMode[] detectors = BucketSweep.Detectors(NumDetectors, DetectorMode1, DetectorMode2, DetectorMode3);
            double acquisitionTime = Math.Max(BucketSweep.MinSweepTime, AcquisitionTime);
            DataMarshallingObject marshalling = PhysicsParameters.DataMarshallingObject;

            ArmTrigger(requestId);

            // zero span: every point is at the centre frequency, one after the other in time
            BucketSweep.Run(points, detectors.Length, acquisitionTime, UpdateInterval, marshalling, cancel,
                (d, first, count) => BucketSweep.Buckets(input, center, 0, points, bandwidth, detectors[d], first, count),
                (first, count, data, isLast) =>
                {
                    NewDataEventArgs args = isLast ? new CompleteEventArgs() : new NewDataEventArgs();
                    // the front-end setup of this request carries no attenuation
                    args.SetPart(requestId, data, BucketSweep.Overranged(data, 0));
                    if (isLast)
                    {
                        Complete?.Invoke(this, args);
                    }
                    else
                    {
                        NewData?.Invoke(this, args);
                    }
                });
        }
    }
}
