// Stand-in for the physics server's stepped-bucket (FFT-stepped) sweep. The engine sets the hardware settings
// (recorded as plain properties) and calls Process(); the stand-in hardware then measures the simulated input:
// DataAmount buckets across CenterFrequency +- Span/2, each detector's power per bucket through the RBW filter,
// delivered in a few NewData parts and a Complete, taking about SweepTime (the auto sweep time when none is set).
using System;
using System.Threading;
using Agilent.Physics;
using Agilent.SAPhysics.DataMarshalling;
using Agilent.SAPhysics.PowerRanging;

namespace Agilent.SAPhysics.SteppedBuckets
{
    public class SteppedBucketsRequest : BucketRequestBase
    {
        public event CompleteEventHandler Complete;
        public event NewDataEventHandler NewData;

        // Frequency, bandwidths, detectors, data
        public double Span { get; set; }
        public int DataAmount { get; set; } = 1001;
        public DataFormat DataFormat { get; set; }
        public double ResolutionBW { get; set; } = 1e6;
        public RBWType RBWType { get; set; }
        public VBWAverageType VBWAverageType1 { get; set; }
        public VBWAverageType VBWAverageType2 { get; set; }
        public VBWAverageType VBWAverageType3 { get; set; }

        // Sweep time
        public double SweepTime { get; set; }
        public AutoSweepTimeRule AutoSweepTime { get; set; }
        public bool SweepAccuracyMode { get; set; }

        // Front end and input
        public FreqConversionMode FreqConversion { get; set; }
        public bool LODither { get; set; }

        // Trigger
        public bool ForceFrameTrigSync { get; set; }

        // Gate
        public bool GateEnable { get; set; }
        public GateSource GateSource { get; set; }
        public GateSlope GateSlope { get; set; }
        public double GateLevel { get; set; }
        public double GateDelay { get; set; }
        public double GateLength { get; set; }

        // Data source

        /// <summary>What a stepped sweep with the current settings would be, without sweeping (no buckets).</summary>
        public CompleteEventArgs PreviewSettings()
        {
            return new CompleteEventArgs
            {
                RequestID = RequestID,
                EquivalentSweepTime = BucketSweep.AutoSweepTime(Span, ResolutionBW, VideoBW1),
            };
        }

        protected override void Acquire(Guid requestId, CancellationToken cancel)
        {
            SimulatedInput input = Input;
            double center = CenterFrequency;
            double span = Span;
            double rbw = ResolutionBW;
            int amount = DataAmount;
            DetectorMode[] detectors = BucketSweep.Detectors(NumDetectors, DetectorMode1, DetectorMode2, DetectorMode3);
            double equivalentSweepTime = BucketSweep.AutoSweepTime(span, rbw, VideoBW1);
            double sweepTime = SweepTime > 0 ? SweepTime : equivalentSweepTime;
            DataMarshallingObject marshalling = PhysicsParameters.DataMarshallingObject;

            ArmTrigger(requestId);

            BucketSweep.Run(amount, detectors.Length, sweepTime, UpdateInterval, marshalling, cancel,
                (d, first, count) => BucketSweep.Buckets(input, center, span, amount, rbw, detectors[d], first, count),
                (first, count, data, isLast) =>
                {
                    NewDataEventArgs args = isLast ? new CompleteEventArgs() : new NewDataEventArgs();
                    // the front-end setup of this request carries no attenuation
                    args.SetPart(requestId, data, BucketSweep.Overranged(data, 0));
                    args.EquivalentSweepTime = equivalentSweepTime;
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
