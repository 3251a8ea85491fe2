// Stand-in for the physics server's DANL (displayed average noise level) prediction: for the sweep the client
// describes, the noise floor each bucket would show. Here the analyzer's noise is the simulated input's noise
// density, so every bucket's floor is that density times the noise bandwidth of a Gaussian filter of the RBW.
using System;
using System.Threading;
using Agilent.Physics;

namespace Agilent.SAPhysics.DANLBuckets
{
    [Serializable]
    public class CompleteEventArgs : PhysicsResultEventArgs
    {
        /// <summary>Predicted noise (dBm) per bucket for detector 1, 2 and 3 (null beyond NumDetectors).</summary>
        public float[] Data1 { get; set; }
        public float[] Data2 { get; set; }
        public float[] Data3 { get; set; }
    }

    public class DANLBucketsRequest : PhysicsRequest
    {
        public ADCDitherMode ADCDither { get; set; }
        public VBWAverageType AvgType { get; set; }
        public double CenterFrequency { get; set; }
        public int DataAmount { get; set; }
        public bool DCCoupled { get; set; }
        public DetectorMode DetectorMode1 { get; set; }
        public DetectorMode DetectorMode2 { get; set; }
        public DetectorMode DetectorMode3 { get; set; }
        public bool ElecAttBypass { get; set; }
        public double ElecAttenuation { get; set; }
        /// <summary>0: swept, 1: advanced analog swept, 2: high-band FFT.</summary>
        public int FFTorSwept { get; set; }
        public bool IFGainState { get; set; }
        public bool LowBandSwitchBypass { get; set; }
        public double MechAttenuation { get; set; }
        public int NumDetectors { get; set; } = 1;
        public PreAmpMode PreAmpMode { get; set; }
        public double RBW { get; set; }
        public RBWType RBWType { get; set; }
        public RFPresel_BandLockEnum RFPresel_BandLock { get; set; }
        public SignalInput SignalInput { get; set; }
        public double Span { get; set; }
        public double SweepTime { get; set; }
        public bool UsePreSelector { get; set; }
        public bool UseRFPreselector { get; set; }
        public double VBW { get; set; }

        public event BaseCompleteEventHandler Complete;

        /// <summary>Computes the prediction at once for the current settings.</summary>
        public CompleteEventArgs PreviewSettings()
        {
            return Predict(RequestID);
        }

        protected override void Acquire(Guid requestId, CancellationToken cancel)
        {
            Complete?.Invoke(this, Predict(requestId));
        }

        private CompleteEventArgs Predict(Guid requestId)
        {
            float floor = (float)SimulatedInput.MwToDbm(Input.NoisePowerMw(RBW));
            return new CompleteEventArgs
            {
                RequestID = requestId,
                Data1 = Floor(floor, 1),
                Data2 = Floor(floor, 2),
                Data3 = Floor(floor, 3),
            };
        }

        private float[] Floor(float floor, int detector)
        {
            if (detector > NumDetectors)
            {
                return null;
            }
            float[] data = new float[Math.Max(DataAmount, 0)];
            for (int i = 0; i < data.Length; i++)
            {
                data[i] = floor;
            }
            return data;
        }
    }
}
