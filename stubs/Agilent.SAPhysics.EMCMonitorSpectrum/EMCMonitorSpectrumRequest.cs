// Stand-in for the physics server's EMC monitor-spectrum request (the EMI receiver's meter and monitor spectrum).
// Its sample rate is FFTSize bins of RBW / NumberOfBinsPerRBW (the FFT that the hardware runs), divided by the
// video decimation; the IF bandwidth achieved is that rate / 1.25. Process starts a stream: every DwellTime (at
// least every 50 ms) it captures complex samples of the simulated input around CenterFrequency and raises
// Triggered and NewData on the worker thread, until Abort or the next Process. NewData carries the first
// AcquisitionPoints samples (NewDataFloat, also written to the client-side buffer the client gave) and the
// meters: each detector (DetectorMode1..3, NumDetectors of them) over the short-time spectra of the dwell at the
// centre bin (FFT frames every FFTSize * (1 - PercentOverlap / 100) samples, at most 32 frames), and the bars
// (the highest meter reading since Process). The stand-in has no RF preselector overload.
using System;
using System.Threading;
using Agilent.Physics;
using Agilent.SAPhysics.IQPairs;

namespace Agilent.SAPhysics.EMCMonitorSpectrum
{
    public class EMCMonitorSpectrumRequest : IQRequestBase
    {
        /// <summary>Most FFT frames a dwell is detected over.</summary>
        private const int MaxFrames = 32;

        /// <summary>Shortest time between results, in s.</summary>
        private const double MinUpdateInterval = 0.05;

        public event NewDataEventHandler NewData;
        public event EventHandler Triggered;

        /// <summary>Physics does the whole measurement itself; the client copies no samples.</summary>
        public bool DeepCapture { get; set; }

        public EMIDetector DetectorMode1 { get; set; }

        public EMIDetector DetectorMode2 { get; set; }

        public EMIDetector DetectorMode3 { get; set; }

        /// <summary>Measurement time of one meter reading, in s.</summary>
        public double DwellTime { get; set; }

        public int FFTSize { get; set; }

        public int MeterMeasCount { get; set; }

        public int NumberOfBinsPerRBW { get; set; }

        public int NumDetectors { get; set; }

        public double PercentOverlap { get; set; }

        public double PreFilterBW { get; set; }

        public double RBW { get; set; }

        /// <summary>Decimation of the sample rate (0 or 1: none).</summary>
        public int VideoDecimation { get; set; }

        protected override bool Streams
        {
            get { return true; }
        }

        /// <summary>The sample interval, IF bandwidth and points a capture with the present settings gets.</summary>
        public CompleteEventArgs PreviewSettings()
        {
            CompleteEventArgs args = new CompleteEventArgs();
            Preview(args);
            return args;
        }

        protected override void Stream(Guid requestId, CancellationToken cancel)
        {
            double[] bars = { double.NaN, double.NaN, double.NaN };
            RaiseWaitForTrigger(requestId, true);
            while (!cancel.WaitHandle.WaitOne(TimeSpan.FromSeconds(Math.Max(DwellTime, MinUpdateInterval))))
            {
                Triggered?.Invoke(this, EventArgs.Empty);
                NewDataEventArgs args = new NewDataEventArgs { RequestID = requestId };
                Preview(args);
                if (args.SampleInterval > 0)
                {
                    Measure(args, bars);
                }
                else
                {
                    args.AcquisitionPoints = 0;
                }

                object boxed = args;
                if (!cancel.IsCancellationRequested)
                {
                    NewData?.Invoke(this, ref boxed);
                }
            }
        }

        private void Preview(CompleteEventArgs args)
        {
            double actualIFBW;
            if (FFTSize > 0 && RBW > 0 && NumberOfBinsPerRBW > 0)
            {
                double rate = FFTSize * RBW / NumberOfBinsPerRBW / Math.Max(1, VideoDecimation);
                args.SampleInterval = 1 / rate;
                actualIFBW = rate / IQCapture.SampleRatePerIFBW;
            }
            else
            {
                args.SampleInterval = IQCapture.SampleInterval(IFBW, ArbitrarySampleRate, 0, VideoDecimation, out actualIFBW);
            }
            args.ActualIFBW = actualIFBW;
            args.AcquisitionPoints = AcquisitionPoints;
            if (args.SampleInterval == 0)
            {
                args.ResultInformation = IQCapture.NoSampleRate();
            }
        }

        private void Measure(NewDataEventArgs args, double[] bars)
        {
            int fftSize = Math.Max(FFTSize, 2);
            int hop = Math.Max(1, (int)Math.Round(fftSize * (1 - PercentOverlap / 100)));
            int frames = (int)Math.Min(MaxFrames, Math.Max(1, Math.Ceiling(DwellTime / args.SampleInterval / hop)));
            int count = Math.Max(args.AcquisitionPoints, fftSize + (frames - 1) * hop);

            float[] iq = IQCapture.Capture(Input, CenterFrequency, args.SampleInterval, count);
            args.setNewDataFloat(iq);
            args.NewDataOffset = 0;
            args.ADCOverRange = IQCapture.IsOverRange(iq, count, InputAttenuation, 0);
            IQCapture.FillClientBuffers(PhysicsParameters.DataMarshallingObject, 0, iq, 2 * args.AcquisitionPoints);

            double[][] spectra = ShortTimeSpectrum.Frames(iq, 0, fftSize, hop, frames, Math.Max(1, NumberOfBinsPerRBW));
            EMIDetector[] modes = { DetectorMode1, DetectorMode2, DetectorMode3 };
            double[] meters = { double.NaN, double.NaN, double.NaN };
            for (int d = 0; d < Math.Min(NumDetectors, 3); d++)
            {
                meters[d] = ShortTimeSpectrum.Detect(spectra, fftSize / 2, modes[d]);
                bars[d] = double.IsNaN(bars[d]) ? meters[d] : Math.Max(bars[d], meters[d]);
            }
            args.Meter1 = meters[0];
            args.Meter2 = meters[1];
            args.Meter3 = meters[2];
            args.Bar1 = bars[0];
            args.Bar2 = bars[1];
            args.Bar3 = bars[2];
        }
    }
}
