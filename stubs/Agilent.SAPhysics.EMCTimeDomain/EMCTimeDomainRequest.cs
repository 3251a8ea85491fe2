// Stand-in for the physics server's EMC time-domain scan request (the FFT-based EMI receiver scan). Its sample
// rate is FFTSize bins of RBW / NumberOfBinsPerRBW, so bin k of an FFT lies at CenterFrequency +
// (k - FFTSize / 2) * RBW / NumberOfBinsPerRBW. On Process it captures NumIterations consecutive dwells of complex
// samples of the simulated input around CenterFrequency, computes each dwell's short-time spectra (Gaussian
// window, FFT frames every FFTSize * (1 - PercentOverlap / 100) samples, as many as DwellTime holds, at most 32)
// and reduces them per bin with each detector (DetectorMode1..3, NumDetectors of them) into the traces
// Data1..Data3 (dBm, FFTSize values per iteration, EMCDataPoints in all), also written to the client-side buffers
// of detectors 1..3. With NoiseCorrectionOn it adds the predicted noise of each trace (the mean noise power in a
// Gaussian RBW). It raises WaitForTrigger, Triggered and Complete on the worker thread.
using System;
using System.Collections.Generic;
using System.Threading;
using Agilent.Physics;
using Agilent.SAPhysics.IQPairs;

namespace Agilent.SAPhysics.EMCTimeDomain
{
    public class EMCTimeDomainRequest : IQRequestBase
    {
        /// <summary>Most FFT frames a dwell is detected over.</summary>
        private const int MaxFrames = 32;

        public event CompleteEventHandler Complete;
        public event EventHandler Triggered;

        /// <summary>IF bandwidth the hardware has for the scan, in Hz.</summary>
        public double AvailableIFBW { get; set; }

        /// <summary>Physics does the whole measurement itself; the client copies no data.</summary>
        public bool DeepCapture { get; set; }

        public EMIDetector DetectorMode1 { get; set; }

        public EMIDetector DetectorMode2 { get; set; }

        public EMIDetector DetectorMode3 { get; set; }

        /// <summary>Measurement time of one dwell, in s.</summary>
        public double DwellTime { get; set; }

        public int FFTSize { get; set; }

        public bool IFWideMax { get; set; }

        public bool NoiseCorrectionOn { get; set; }

        public int NumberOfBinsPerRBW { get; set; }

        public int NumDetectors { get; set; }

        /// <summary>Dwells per acquisition.</summary>
        public int NumIterations { get; set; }

        public double PercentOverlap { get; set; }

        public double PreFilterBW { get; set; }

        public double RBW { get; set; }

        protected override void Acquire(Guid requestId, CancellationToken cancel)
        {
            RaiseWaitForTrigger(requestId, true);
            Triggered?.Invoke(this, EventArgs.Empty);

            CompleteEventArgs args = new CompleteEventArgs { RequestID = requestId };
            if (FFTSize >= 2 && RBW > 0 && NumberOfBinsPerRBW > 0)
            {
                Measure(args);
            }
            else
            {
                args.ResultInformation = IQCapture.NoSampleRate();
            }

            if (!cancel.IsCancellationRequested)
            {
                Complete?.Invoke(this, args);
            }
        }

        private void Measure(CompleteEventArgs args)
        {
            args.SampleInterval = NumberOfBinsPerRBW / (FFTSize * RBW);
            int hop = Math.Max(1, (int)Math.Round(FFTSize * (1 - PercentOverlap / 100)));
            int frames = (int)Math.Min(MaxFrames, Math.Max(1, Math.Ceiling(DwellTime / args.SampleInterval / hop)));
            int dwellPoints = FFTSize + (frames - 1) * hop;
            int iterations = Math.Max(1, NumIterations);

            float[] iq = IQCapture.Capture(Input, CenterFrequency, args.SampleInterval, dwellPoints * iterations);
            args.setDataFloat(iq);
            args.AcquisitionPoints = dwellPoints;
            args.ADCOverRange = IQCapture.IsOverRange(iq, dwellPoints * iterations, InputAttenuation, 0);
            args.EMCDataPoints = FFTSize * iterations;

            int detectors = Math.Min(NumDetectors, 3);
            EMIDetector[] modes = { DetectorMode1, DetectorMode2, DetectorMode3 };
            float[][] traces = new float[3][];
            for (int d = 0; d < detectors; d++)
            {
                traces[d] = new float[args.EMCDataPoints];
            }
            for (int iteration = 0; iteration < iterations; iteration++)
            {
                double[][] spectra = ShortTimeSpectrum.Frames(iq, 2 * iteration * dwellPoints, FFTSize, hop, frames, NumberOfBinsPerRBW);
                for (int d = 0; d < detectors; d++)
                {
                    for (int k = 0; k < FFTSize; k++)
                    {
                        traces[d][iteration * FFTSize + k] = (float)ShortTimeSpectrum.Detect(spectra, k, modes[d]);
                    }
                }
            }
            args.Data1 = traces[0];
            args.Data2 = traces[1];
            args.Data3 = traces[2];
            for (int d = 0; d < detectors; d++)
            {
                IQCapture.FillClientBuffers(PhysicsParameters.DataMarshallingObject, d + 1, traces[d], args.EMCDataPoints);
            }

            if (NoiseCorrectionOn)
            {
                float noise = (float)SimulatedInput.MwToDbm(Input.NoisePowerMw(RBW));
                args.PredictedNoiseTraces = new List<float[]>();
                for (int d = 0; d < detectors; d++)
                {
                    float[] predicted = new float[FFTSize];
                    for (int k = 0; k < FFTSize; k++)
                    {
                        predicted[k] = noise;
                    }
                    args.PredictedNoiseTraces.Add(predicted);
                }
            }
        }
    }
}
