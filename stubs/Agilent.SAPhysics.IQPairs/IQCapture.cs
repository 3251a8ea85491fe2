// Not a platform type: the stand-in digitizer behind the I/Q-type requests. It decides the sample rate of a
// capture from the request's settings, takes the complex samples of the simulated input (SimulatedInput.FillIQ),
// flags ADC over-range, hands the samples to the client-side buffers a client gave the request, and computes the
// short-time spectra and EMI detectors of the EMC requests.
//
// Sample rate: the digital IF samples at 1.25 times its IF bandwidth. Without arbitrary sample rates it divides
// the 200 MHz ADC clock by an integer (so the rate is at least 1.25 * IFBW); a requested SampleTime overrides
// both; a video decimation divides the rate. The IF bandwidth achieved is min(IFBW, rate / 1.25).
using System;
using Agilent.Common.MemoryManager;
using Agilent.Physics;
using Agilent.SAPhysics.DataMarshalling;

namespace Agilent.SAPhysics.IQPairs
{
    internal static class IQCapture
    {
        /// <summary>The ADC clock, in Hz.</summary>
        public const double AdcClock = 200e6;

        /// <summary>Sample rate of the digital IF relative to its bandwidth.</summary>
        public const double SampleRatePerIFBW = 1.25;

        /// <summary>Peak envelope power at the ADC (mixer level plus IF gain) that over-ranges it, in dBm.</summary>
        public const double AdcFullScaleDbm = 0;

        /// <summary>
        /// Sample interval (s) of a capture with IF bandwidth ifbw, or 0 when the settings give no rate;
        /// actualIFBW is the IF bandwidth achieved.
        /// </summary>
        public static double SampleInterval(double ifbw, bool arbitraryRate, double sampleTime, int decimation, out double actualIFBW)
        {
            double rate;
            if (sampleTime > 0)
            {
                rate = 1 / sampleTime;
            }
            else if (ifbw <= 0)
            {
                actualIFBW = 0;
                return 0;
            }
            else if (arbitraryRate)
            {
                rate = SampleRatePerIFBW * ifbw;
            }
            else
            {
                rate = AdcClock / Math.Max(1, Math.Floor(AdcClock / (SampleRatePerIFBW * ifbw)));
            }
            rate /= Math.Max(1, decimation);
            actualIFBW = ifbw > 0 ? Math.Min(ifbw, rate / SampleRatePerIFBW) : rate / SampleRatePerIFBW;
            return 1 / rate;
        }

        /// <summary>The information a capture with no sample rate reports.</summary>
        public static PhysicsInformation[] NoSampleRate()
        {
            return new[] { new PhysicsInformation(2, InformationType.Error, "The settings give no sample rate (IF bandwidth 0)") };
        }

        /// <summary>count complex samples (2 * count floats) of the input around centerFrequency.</summary>
        public static float[] Capture(SimulatedInput input, double centerFrequency, double sampleInterval, int count)
        {
            float[] iq = new float[2 * count];
            input.FillIQ(iq, 0, centerFrequency, sampleInterval, count);
            return iq;
        }

        /// <summary>True when a sample's envelope, after attenuationDb of attenuation and gainDb of gain, exceeds the ADC full scale.</summary>
        public static bool IsOverRange(float[] iq, int count, double attenuationDb, double gainDb)
        {
            double limit = SimulatedInput.DbmToMw(AdcFullScaleDbm + attenuationDb - gainDb) / 10;
            for (int n = 0; n < count; n++)
            {
                double i = iq[2 * n];
                double q = iq[2 * n + 1];
                if (i * i + q * q > limit)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>Copies up to count values of data into the client's buffers for the given detector (0: the samples).</summary>
        public static void FillClientBuffers(DataMarshallingObject marshalling, int detector, float[] data, int count)
        {
            if (marshalling == null)
            {
                return;
            }
            foreach (ClientSideBuffer buffer in marshalling.Buffers)
            {
                ArraySegmentEx<float> segment = buffer.ClientBuffer as ArraySegmentEx<float>;
                if (segment != null && buffer.Detector == detector)
                {
                    segment.CopyFrom(data, 0, buffer.ClientBufferOffset, (int)Math.Min(count, buffer.DataLength));
                }
            }
        }
    }

    /// <summary>
    /// Short-time spectra of I/Q samples, as the EMC hardware computes them: FFT frames of fftSize samples every hop
    /// samples, through a Gaussian window whose 3 dB bandwidth is binsPerRbw bins (the RBW), each bin in mW (the
    /// window gain divided out, so a tone at a bin centre reads its power); bin fftSize / 2 is the centre frequency.
    /// </summary>
    internal static class ShortTimeSpectrum
    {
        public static double[][] Frames(float[] iq, int offset, int fftSize, int hop, int frames, double binsPerRbw)
        {
            double sigma = fftSize * Math.Sqrt(Math.Log(2)) / (Math.PI * binsPerRbw);
            double[] window = new double[fftSize];
            double gain = 0;
            for (int n = 0; n < fftSize; n++)
            {
                double x = (n - fftSize / 2) / sigma;
                window[n] = Math.Exp(-0.5 * x * x);
                gain += window[n];
            }

            double[][] result = new double[frames][];
            double[] re = new double[fftSize];
            double[] im = new double[fftSize];
            for (int f = 0; f < frames; f++)
            {
                int start = offset + 2 * f * hop;
                for (int n = 0; n < fftSize; n++)
                {
                    // (-1)^n moves the centre frequency to bin fftSize / 2.
                    double w = (n % 2 == 0 ? 1 : -1) * window[n];
                    re[n] = w * iq[start + 2 * n];
                    im[n] = w * iq[start + 2 * n + 1];
                }
                Fft(re, im);
                double[] power = new double[fftSize];
                for (int k = 0; k < fftSize; k++)
                {
                    power[k] = 10 * (re[k] * re[k] + im[k] * im[k]) / (gain * gain);
                }
                result[f] = power;
            }
            return result;
        }

        /// <summary>The reading in dBm of an EMI detector over the frames of one bin.</summary>
        public static double Detect(double[][] frames, int bin, EMIDetector detector)
        {
            switch (detector)
            {
                case EMIDetector.QuickNeg:
                    double min = double.MaxValue;
                    foreach (double[] frame in frames)
                    {
                        min = Math.Min(min, frame[bin]);
                    }
                    return SimulatedInput.MwToDbm(min);
                case EMIDetector.HUM:
                    // Average of the envelope voltage.
                    double sum = 0;
                    foreach (double[] frame in frames)
                    {
                        sum += Math.Sqrt(frame[bin]);
                    }
                    double mean = sum / frames.Length;
                    return SimulatedInput.MwToDbm(mean * mean);
                case EMIDetector.Sample:
                    return SimulatedInput.MwToDbm(frames[frames.Length - 1][bin]);
                default:
                    // Peak; the quasi-peak of the stand-in follows the peak (equal for CW signals).
                    double max = 0;
                    foreach (double[] frame in frames)
                    {
                        max = Math.Max(max, frame[bin]);
                    }
                    return SimulatedInput.MwToDbm(max);
            }
        }

        /// <summary>In-place radix-2 FFT (length a power of two).</summary>
        private static void Fft(double[] re, double[] im)
        {
            int n = re.Length;
            for (int i = 1, j = 0; i < n; i++)
            {
                int bit = n >> 1;
                for (; (j & bit) != 0; bit >>= 1)
                {
                    j ^= bit;
                }
                j |= bit;
                if (i < j)
                {
                    double t = re[i]; re[i] = re[j]; re[j] = t;
                    t = im[i]; im[i] = im[j]; im[j] = t;
                }
            }
            for (int length = 2; length <= n; length <<= 1)
            {
                double angle = -2 * Math.PI / length;
                double wRe = Math.Cos(angle);
                double wIm = Math.Sin(angle);
                for (int i = 0; i < n; i += length)
                {
                    double uRe = 1;
                    double uIm = 0;
                    for (int k = 0; k < length / 2; k++)
                    {
                        int a = i + k;
                        int b = a + length / 2;
                        double tRe = re[b] * uRe - im[b] * uIm;
                        double tIm = re[b] * uIm + im[b] * uRe;
                        re[b] = re[a] - tRe;
                        im[b] = im[a] - tIm;
                        re[a] += tRe;
                        im[a] += tIm;
                        double next = uRe * wRe - uIm * wIm;
                        uIm = uRe * wIm + uIm * wRe;
                        uRe = next;
                    }
                }
            }
        }
    }
}
