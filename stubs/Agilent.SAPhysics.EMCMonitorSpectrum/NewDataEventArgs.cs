// Stand-in for the physics server's EMC monitor-spectrum results: PreviewSettings' answer (CompleteEventArgs:
// sample interval, IF bandwidth, points) and each streamed result (NewDataEventArgs: the samples, I, Q
// interleaved from NewDataOffset on, volts into 50 ohm; the meters and bars in dBm; ADC over-range). The client
// hands the demodulation settings of the monitor's audio back through the set... methods; the stand-in keeps them.
using System;
using Agilent.Physics;
using Agilent.SAPhysics.AnalogDemod;

namespace Agilent.SAPhysics.EMCMonitorSpectrum
{
    public delegate void NewDataEventHandler(object sender, ref object args);

    [Serializable]
    public class CompleteEventArgs : PhysicsResultEventArgs
    {
        public int AcquisitionPoints { get; set; }

        /// <summary>IF bandwidth achieved, in Hz.</summary>
        public double ActualIFBW { get; set; }

        /// <summary>Time between samples, in s.</summary>
        public double SampleInterval { get; set; }
    }

    [Serializable]
    public class NewDataEventArgs : CompleteEventArgs
    {
        public bool ADCOverRange { get; set; }

        public bool RFPreselInputOverload { get; set; }

        /// <summary>Meter reading of detector 1..3, in dBm (NaN: detector not used).</summary>
        public double Meter1 { get; set; }

        public double Meter2 { get; set; }

        public double Meter3 { get; set; }

        /// <summary>Highest meter reading of detector 1..3 since the request started, in dBm.</summary>
        public double Bar1 { get; set; }

        public double Bar2 { get; set; }

        public double Bar3 { get; set; }

        /// <summary>The samples as raw 32-bit words (the stand-in delivers floats only).</summary>
        public int[] NewData { get; private set; }

        /// <summary>The samples: I, Q interleaved.</summary>
        public float[] NewDataFloat { get; private set; }

        /// <summary>Index in NewDataFloat of the first sample.</summary>
        public int NewDataOffset { get; set; }

        public double CenterFrequency { get; private set; }

        public bool AudioEnable { get; private set; }

        public double DemodRBW { get; private set; }

        public DemodType DemodType { get; private set; }

        public DemodState DemodState { get; private set; }

        public bool DeEmphasisEnable { get; private set; }

        public double DeEmphasis { get; private set; }

        public void setNewData(int[] data)
        {
            NewData = data;
        }

        public void setNewDataFloat(float[] data)
        {
            NewDataFloat = data;
        }

        public void setCenterFrequency(double frequency)
        {
            CenterFrequency = frequency;
        }

        public void setAudioEnable(bool enable)
        {
            AudioEnable = enable;
        }

        public void setDemodRBW(double rbw)
        {
            DemodRBW = rbw;
        }

        public void setDemodType(DemodType type)
        {
            DemodType = type;
        }

        public void setDemodState(DemodState state)
        {
            DemodState = state;
        }

        public void setDeEmphasisEnable(bool enable)
        {
            DeEmphasisEnable = enable;
        }

        public void setDeEmphasis(double deEmphasis)
        {
            DeEmphasis = deEmphasis;
        }
    }

    /// <summary>Wraps a client's result handler for delivery across the server boundary; in process it is the handler itself.</summary>
    public static class EventShim
    {
        public static NewDataEventHandler Create(NewDataEventHandler handler)
        {
            return handler;
        }
    }
}
