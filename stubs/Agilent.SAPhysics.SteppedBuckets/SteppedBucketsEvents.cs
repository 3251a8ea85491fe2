// Stand-in for the results of the physics server's stepped-bucket request (an FFT-stepped sweep): the partial
// results (NewData: the buckets measured since the last part, per detector) and the end of the sweep (Complete:
// the last part). PreviewSettings returns the sweep's equivalent sweep time without sweeping.
using System;
using Agilent.Physics;

namespace Agilent.SAPhysics.SteppedBuckets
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

    /// <summary>One part of a stepped sweep.</summary>
    [Serializable]
    public class NewDataEventArgs : BucketDataEventArgs
    {
        /// <summary>Per-bucket noise factors (null: the stand-in hardware returns none).</summary>
        public float[] NoiseFactorBuckets { get; set; }

        public bool NoiseFactorBucketsReturned
        {
            get { return NoiseFactorBuckets != null; }
        }

        /// <summary>The time a swept analyzer would take for the same result, in seconds.</summary>
        public double EquivalentSweepTime { get; set; }
    }

    /// <summary>The last part of a stepped sweep.</summary>
    [Serializable]
    public class CompleteEventArgs : NewDataEventArgs
    {
    }
}
