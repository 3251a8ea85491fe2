// Stand-in for the physics server's APD (amplitude probability distribution) request. Process starts a stream:
// about every UpdateInterval it captures a block of complex samples of the simulated input around
// CenterFrequency (IF bandwidth IFBW, as an I/Q capture), adds their instantaneous powers to the distribution
// accumulated since Process, and raises NewPersistenceData with it, until Abort or the next Process.
// The result (NewPersistenceDataEventArgs.Data) holds AcquisitionPoints pairs (level in dBm, probability that
// the instantaneous power exceeds that level), the levels evenly spaced in dB from 30 dB below the mean noise
// power in the band to 10 dB above the highest possible envelope peak.
using System;
using System.Linq;
using System.Threading;
using Agilent.Physics;
using Agilent.SAPhysics.IQPairs;

namespace Agilent.SAPhysics.Apd
{
    public delegate void NewPersistenceDataEventHandler(object sender, object args);

    public class ApdRequest : IQRequestBase
    {
        /// <summary>Samples added to the distribution per update.</summary>
        private const int SamplesPerUpdate = 16384;

        /// <summary>Time between updates, in s.</summary>
        private const double UpdateInterval = 0.05;

        public ApdRequest()
        {
            IFBW = 10e6;
        }

        public event NewPersistenceDataEventHandler NewPersistenceData;

        /// <summary>Physics does the whole measurement itself; the client copies no data.</summary>
        public bool DeepCapture { get; set; }

        protected override bool Streams
        {
            get { return true; }
        }

        protected override void Stream(Guid requestId, CancellationToken cancel)
        {
            int levels = AcquisitionPoints;
            double actualIFBW;
            double sampleInterval = IQCapture.SampleInterval(IFBW, ArbitrarySampleRate, 0, 1, out actualIFBW);
            if (levels < 2 || sampleInterval == 0)
            {
                NewPersistenceData?.Invoke(this, new NewPersistenceDataEventArgs { RequestID = requestId, ResultInformation = IQCapture.NoSampleRate() });
                return;
            }

            // Level grid: mean noise power in the band - 30 dB up to the envelope peak of all tones + noise + 10 dB.
            double noiseMw = SimulatedInput.DbmToMw(Input.NoiseDensity) / sampleInterval;
            double peakAmplitude = Input.Tones.Where(t => Math.Abs(t.Frequency - CenterFrequency) < 0.5 / sampleInterval)
                .Sum(t => SimulatedInput.IQAmplitude(t.PowerDbm));
            double low = SimulatedInput.MwToDbm(noiseMw) - 30;
            double high = SimulatedInput.MwToDbm(10 * peakAmplitude * peakAmplitude + noiseMw) + 10;
            double step = (high - low) / (levels - 1);

            // above[k]: samples whose power lies from level k up to level k + 1 (the last: from the top level up).
            long[] above = new long[levels];
            long total = 0;
            while (!cancel.WaitHandle.WaitOne(TimeSpan.FromSeconds(UpdateInterval)))
            {
                float[] iq = IQCapture.Capture(Input, CenterFrequency, sampleInterval, SamplesPerUpdate);
                for (int n = 0; n < SamplesPerUpdate; n++)
                {
                    double power = SimulatedInput.IQPowerDbm(iq[2 * n], iq[2 * n + 1]);
                    int k = (int)Math.Floor((power - low) / step);
                    if (k >= 0)
                    {
                        above[Math.Min(k, levels - 1)]++;
                    }
                }
                total += SamplesPerUpdate;

                float[] data = new float[2 * levels];
                long exceeding = 0;
                for (int k = levels - 1; k >= 0; k--)
                {
                    exceeding += above[k];
                    data[2 * k] = (float)(low + k * step);
                    data[2 * k + 1] = (float)((double)exceeding / total);
                }

                NewPersistenceDataEventArgs args = new NewPersistenceDataEventArgs
                {
                    RequestID = requestId,
                    AcquisitionPoints = levels,
                    Data = data,
                    ADCOverRange = IQCapture.IsOverRange(iq, SamplesPerUpdate, InputAttenuation, 0),
                };
                IQCapture.FillClientBuffers(PhysicsParameters.DataMarshallingObject, 0, data, data.Length);
                if (!cancel.IsCancellationRequested)
                {
                    NewPersistenceData?.Invoke(this, args);
                }
            }
        }
    }
}
