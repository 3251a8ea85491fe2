// Stand-in for the physics server's I/Q-pairs request (the FFT sweeps' acquisition): on Process it captures
// AcquisitionPoints complex samples of the simulated input around CenterFrequency at the sample rate its IF
// bandwidth and rate settings give (see IQCapture), and raises WaitingToArmTrigger, WaitForTrigger, Triggered and
// Complete on the worker thread. The samples go to the result (DataFloat, floats whatever the DataFormat) and to
// the client-side buffer the client gave it. ADC over-range: the envelope exceeds the full scale after the input
// attenuation and IFGain. The stand-in triggers at once whatever the trigger source; sync and PXI routing are
// stored only.
using System;
using System.Threading;
using Agilent.Physics;

namespace Agilent.SAPhysics.IQPairs
{
    public class IQPairsRequest : IQRequestBase
    {
        public event CompleteEventHandler Complete;
        public event EventHandler Triggered;
        public event WaitingToArmTriggerEventHandler WaitingToArmTrigger;

        /// <summary>Physics does the whole measurement itself; the client copies no samples.</summary>
        public bool DeepCapture { get; set; }

        public bool ExtendIfFlatness { get; set; }

        /// <summary>IF gain, in dB.</summary>
        public double IFGain { get; set; }

        public bool IFWideMax { get; set; }

        public double PreFilterBW { get; set; }

        public TriggerOutType PxiTriggerOutput { get; set; }

        public int PxiTriggerOutputIndex { get; set; }

        public TriggerOutPolarity PxiTriggerOutputPolarity { get; set; }

        /// <summary>Requested time between samples, in s; 0 lets the IF bandwidth decide.</summary>
        public double SampleTime { get; set; }

        public SyncConfig SyncRoute { get; set; }

        public int[] SyncRouteConnectedModules { get; set; }

        public SyncRouteGroup SyncRouteGroup { get; set; }

        /// <summary>Decimation of the sample rate (0 or 1: none).</summary>
        public int VideoDecimation { get; set; }

        /// <summary>The sample interval, IF bandwidth and points a capture with the present settings gets.</summary>
        public CompleteEventArgs PreviewSettings()
        {
            double actualIFBW;
            CompleteEventArgs args = new CompleteEventArgs
            {
                RequestID = RequestID,
                AcquisitionPoints = AcquisitionPoints,
                SampleInterval = IQCapture.SampleInterval(IFBW, ArbitrarySampleRate, SampleTime, VideoDecimation, out actualIFBW),
            };
            args.ActualIFBW = actualIFBW;
            if (args.SampleInterval == 0)
            {
                args.ResultInformation = IQCapture.NoSampleRate();
            }
            return args;
        }

        protected override void Acquire(Guid requestId, CancellationToken cancel)
        {
            WaitingToArmTrigger?.Invoke(this, new PhysicsResultEventArgs { RequestID = requestId });
            RaiseWaitForTrigger(requestId, true);
            Triggered?.Invoke(this, EventArgs.Empty);

            CompleteEventArgs args = PreviewSettings();
            args.RequestID = requestId;
            if (args.SampleInterval > 0)
            {
                float[] iq = IQCapture.Capture(Input, CenterFrequency, args.SampleInterval, args.AcquisitionPoints);
                args.setDataFloat(iq);
                args.ADCOverRange = IQCapture.IsOverRange(iq, args.AcquisitionPoints, InputAttenuation, IFGain);
                IQCapture.FillClientBuffers(PhysicsParameters.DataMarshallingObject, 0, iq, iq.Length);
            }
            else
            {
                args.AcquisitionPoints = 0;
            }

            if (!cancel.IsCancellationRequested)
            {
                Complete?.Invoke(this, args);
            }
        }
    }
}
