// Stand-in for the results of the physics server's swept-bucket request: the partial results of a sweep
// (NewData: the buckets measured since the last part, per detector) and its end (Complete: the last part plus
// facts about the sweep, also returned by PreviewSettings without sweeping). They carry what the request computed.
using System;
using Agilent.Physics;

namespace Agilent.SAPhysics.SweptBuckets
{
    public delegate void CompleteEventHandler(object sender, object args);

    public delegate void NewDataEventHandler(object sender, object args);

    /// <summary>Wraps a client's result handler for delivery across the server boundary; in process it is the handler itself.</summary>
    public static class EventShim
    {
        public static T Create<T>(T handler) where T : Delegate
        {
            return handler;
        }
    }

    /// <summary>One part of a sweep.</summary>
    [Serializable]
    public class NewDataEventArgs : BucketDataEventArgs
    {
        public bool RFPreselectorOverloaded { get; set; }

        /// <summary>Per-bucket noise factors (null: the stand-in hardware returns none).</summary>
        public float[] NoiseFactorBuckets { get; set; }

        public bool NoiseFactorBucketsReturned
        {
            get { return NoiseFactorBuckets != null; }
        }
    }

    /// <summary>The last part of a sweep and what the sweep was.</summary>
    [Serializable]
    public class CompleteEventArgs : NewDataEventArgs
    {
        /// <summary>The sweep time the hardware chooses for the settings, in seconds.</summary>
        public double AutoSweepTimeSec { get; set; }

        /// <summary>How long the sweep takes with the settings, in seconds.</summary>
        public double EstimatedTotalSweepTime { get; set; }

        /// <summary>Shortest sweep time with the tracking generator, in seconds.</summary>
        public double TGMinSweepTimeSec { get; set; }

        /// <summary>True when the sweep is made of several band segments.</summary>
        public bool MultiSegmentSweep { get; set; }

        public bool SoftwarePreselected { get; set; }

        /// <summary>The band-break limits of the bands a locked sweep would use (null: the stand-in hardware has a single band).</summary>
        public BandLimitInfo BandBreakLimitsWhenLocked { get; set; }
    }

    /// <summary>The limits of the hardware bands, one entry per LO mode.</summary>
    [Serializable]
    public class BandLimitInfo
    {
        public int[] BandNumber { get; set; }

        public double[] StartFrequency { get; set; }

        public double[] StopFrequency { get; set; }

        public double[] MinimumFrequency { get; set; }

        public double[] MaximumFrequency { get; set; }
    }
}
