// Not a platform type: the simulated RF input as a digitizer behind a complex (I/Q) down-converter sees it. The
// samples are the complex envelope of the input around a centre frequency, in volts (peak) into 50 ohm: a tone
// of P dBm has |I + jQ| = A with P[mW] = A^2 / (2 * 50 ohm) * 1000 = 10 * A^2, so P[dBm] = 10 log10(I^2 + Q^2) + 10.
// That is the engine's conversion (FftSweepProcessor.SamplesToBins): window, FFT, |X|^2 divided by the window
// gain, 10 log10, then +10 dB. Noise of NoiseDensity dBm/Hz fills the sampled band: white complex Gaussian
// noise with E|n|^2 = N0[mW/Hz] * fs / 10. Only the tones inside the Nyquist band (|f - centre| < fs / 2) pass
// the anti-alias filter; each capture starts them at a random phase.
using System;

namespace Agilent.Physics
{
    public partial class SimulatedInput
    {
        /// <summary>Peak voltage into 50 ohm of a tone of powerDbm (the I/Q magnitude of that tone).</summary>
        public static double IQAmplitude(double powerDbm)
        {
            return Math.Sqrt(DbmToMw(powerDbm) / 10);
        }

        /// <summary>Power in dBm of an I/Q sample (or of a mean |I + jQ|^2 given as i = sqrt(mean), q = 0).</summary>
        public static double IQPowerDbm(double i, double q)
        {
            return MwToDbm(10 * (i * i + q * q));
        }

        /// <summary>
        /// Writes count complex samples (interleaved I, Q) of the input down-converted at centerFrequency and sampled
        /// every sampleInterval seconds into iq, from offset on.
        /// </summary>
        public void FillIQ(float[] iq, int offset, double centerFrequency, double sampleInterval, int count)
        {
            Generate(iq, offset, centerFrequency, sampleInterval, count, true);
        }

        /// <summary>
        /// Writes count real samples (volts into 50 ohm) of the input as a real digitizer sees it, sampled every
        /// sampleInterval seconds, into samples from offset on: the tones below fs / 2 plus the noise of that band.
        /// </summary>
        public void FillReal(float[] samples, int offset, double sampleInterval, int count)
        {
            Generate(samples, offset, 0, sampleInterval, count, false);
        }

        private void Generate(float[] dest, int offset, double centerFrequency, double sampleInterval, int count, bool complex)
        {
            double sampleRate = 1 / sampleInterval;
            Random random = new Random((int)(NextRandom() * int.MaxValue));

            // Complex noise: E|n|^2 = N0 fs / 10, half in I and half in Q. Real noise over fs / 2:
            // N0 fs / 2 = v^2 / 50 ohm * 1000, so E[v^2] = N0 fs / 40.
            double noiseSigma = complex
                ? Math.Sqrt(DbmToMw(NoiseDensity) * sampleRate / 20)
                : Math.Sqrt(DbmToMw(NoiseDensity) * sampleRate / 40);
            int stride = complex ? 2 : 1;
            for (int n = 0; n < count; n++)
            {
                double u1 = 1.0 - random.NextDouble();
                double u2 = random.NextDouble();
                double r = noiseSigma * Math.Sqrt(-2 * Math.Log(u1));
                dest[offset + n * stride] = (float)(r * Math.Cos(2 * Math.PI * u2));
                if (complex)
                {
                    dest[offset + n * stride + 1] = (float)(r * Math.Sin(2 * Math.PI * u2));
                }
            }

            foreach (Tone tone in Tones)
            {
                double offsetFrequency = tone.Frequency - centerFrequency;
                if (Math.Abs(offsetFrequency) >= sampleRate / 2)
                {
                    continue;
                }
                double amplitude = IQAmplitude(tone.PowerDbm);
                double step = 2 * Math.PI * offsetFrequency * sampleInterval;
                double phase = 2 * Math.PI * random.NextDouble();
                for (int n = 0; n < count; n++)
                {
                    double angle = phase + step * n;
                    dest[offset + n * stride] += (float)(amplitude * Math.Cos(angle));
                    if (complex)
                    {
                        dest[offset + n * stride + 1] += (float)(amplitude * Math.Sin(angle));
                    }
                }
            }
        }
    }
}
