// Stand-in for the physics server's EMC time-domain scan result: the detector traces Data1..Data3 (dBm, from
// DataNOffset on, EMCDataPoints values: FFTSize bins per iteration), the predicted noise of each trace, the
// samples they came from (DataFloat: I, Q interleaved, AcquisitionPoints per iteration), the sample interval and
// the overload flags. Also the result delegate and the shim that wraps a client's handler for it.
using System;
using System.Collections.Generic;
using Agilent.Physics;

namespace Agilent.SAPhysics.EMCTimeDomain
{
    public delegate void CompleteEventHandler(object sender, object args);

    [Serializable]
    public class CompleteEventArgs : PhysicsResultEventArgs
    {
        /// <summary>Samples per iteration.</summary>
        public int AcquisitionPoints { get; set; }

        public bool ADCOverRange { get; set; }

        public bool RFPreselInputOverload { get; set; }

        /// <summary>Time between samples, in s.</summary>
        public double SampleInterval { get; set; }

        /// <summary>Values in each detector trace.</summary>
        public int EMCDataPoints { get; set; }

        public float[] Data1 { get; set; }

        public int Data1Offset { get; set; }

        public float[] Data2 { get; set; }

        public int Data2Offset { get; set; }

        public float[] Data3 { get; set; }

        public int Data3Offset { get; set; }

        /// <summary>Per detector trace, the noise of the analyzer in each bin, in dBm (with noise correction on).</summary>
        public List<float[]> PredictedNoiseTraces { get; set; }

        /// <summary>The samples as raw 32-bit words (the stand-in delivers floats only).</summary>
        public int[] Data { get; private set; }

        /// <summary>The samples: I, Q interleaved.</summary>
        public float[] DataFloat { get; private set; }

        public void setData(int[] data)
        {
            Data = data;
        }

        public void setDataFloat(float[] data)
        {
            DataFloat = data;
        }
    }

    /// <summary>Wraps a client's result handler for delivery across the server boundary; in process it is the handler itself.</summary>
    public static class EventShim
    {
        public static CompleteEventHandler Create(CompleteEventHandler handler)
        {
            return handler;
        }
    }
}
