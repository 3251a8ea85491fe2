// Not a platform type: the RF input of the stand-in hardware. The host puts CW tones (frequency in Hz, power in
// dBm) on it; thermal noise of NoiseDensity dBm/Hz is always there. Every stand-in request computes its result
// from it: the power a detector sees in a bucket through a Gaussian RBW filter, at a frequency, in a channel, ...
using System;
using System.Collections.Generic;

namespace Agilent.Physics
{
    public partial class SimulatedInput
    {
        /// <summary>Noise bandwidth of a Gaussian RBW filter, relative to its 3 dB bandwidth.</summary>
        public const double GaussianNoiseBandwidth = 1.0645;

        private readonly object _lock = new object();
        private readonly List<Tone> _tones = new List<Tone>();
        private readonly Random _random = new Random(1);

        public struct Tone
        {
            public Tone(double frequency, double powerDbm)
            {
                Frequency = frequency;
                PowerDbm = powerDbm;
            }

            public double Frequency { get; }

            public double PowerDbm { get; }
        }

        /// <summary>How a detector reduces the signal inside one bucket.</summary>
        public enum BucketDetector
        {
            Peak,
            Negative,
            Sample,
            Average,
        }

        /// <summary>Thermal noise at the input, in dBm/Hz.</summary>
        public double NoiseDensity { get; set; } = -150.0;

        public IList<Tone> Tones
        {
            get { lock (_lock) { return _tones.ToArray(); } }
        }

        public void AddTone(double frequency, double powerDbm)
        {
            lock (_lock)
            {
                _tones.Add(new Tone(frequency, powerDbm));
            }
        }

        public void ClearTones()
        {
            lock (_lock)
            {
                _tones.Clear();
            }
        }

        public static BucketDetector ToBucketDetector(DetectorMode mode)
        {
            switch (mode)
            {
                case DetectorMode.Negative:
                case DetectorMode.NegativePeak:   // also Pit
                case DetectorMode.QUICKNEG:
                    return BucketDetector.Negative;
                case DetectorMode.Sample:
                case DetectorMode.Point:
                case DetectorMode.RosenfellSample:
                    return BucketDetector.Sample;
                case DetectorMode.Average:
                case DetectorMode.CAVERAGE:       // also EMA
                case DetectorMode.RMS:
                    return BucketDetector.Average;
                default:
                    return BucketDetector.Peak;
            }
        }

        /// <summary>Linear power (mW) of the tones seen at frequency through a Gaussian filter of 3 dB bandwidth rbw.</summary>
        public double TonePowerMw(double frequency, double rbw)
        {
            double sum = 0;
            foreach (Tone tone in Tones)
            {
                double x = (tone.Frequency - frequency) / Math.Max(rbw, 1e-3);
                sum += DbmToMw(tone.PowerDbm) * Math.Exp(-4 * Math.Log(2) * x * x);
            }
            return sum;
        }

        /// <summary>Mean linear power (mW) of the noise in a Gaussian filter of 3 dB bandwidth rbw.</summary>
        public double NoisePowerMw(double rbw)
        {
            return DbmToMw(NoiseDensity) * GaussianNoiseBandwidth * rbw;
        }

        /// <summary>
        /// Power in dBm that a detector reports for one bucket covering [low, high], through a Gaussian RBW
        /// filter: the tones at the bucket's highest (peak), lowest (negative), centre (sample) or mean (average)
        /// response, plus noise fluctuating the way that detector sees it.
        /// </summary>
        public double BucketPowerDbm(double low, double high, double rbw, BucketDetector detector)
        {
            double centre = (low + high) / 2;
            double tones;
            switch (detector)
            {
                case BucketDetector.Sample:
                    tones = TonePowerMw(centre, rbw);
                    break;
                case BucketDetector.Average:
                    tones = 0;
                    const int steps = 16;
                    for (int i = 0; i < steps; i++)
                    {
                        tones += TonePowerMw(low + (high - low) * (i + 0.5) / steps, rbw);
                    }
                    tones /= steps;
                    break;
                default:
                    tones = ExtremeTonePowerMw(low, high, rbw, detector == BucketDetector.Peak);
                    break;
            }
            double noise = NoisePowerMw(rbw) * NoiseFactor(detector);
            return MwToDbm(tones + noise);
        }

        /// <summary>Sum over the tones of each tone's highest (or lowest) response inside [low, high].</summary>
        private double ExtremeTonePowerMw(double low, double high, double rbw, bool highest)
        {
            double sum = 0;
            foreach (Tone tone in Tones)
            {
                double nearest = Math.Min(Math.Max(tone.Frequency, low), high);
                double farthest = Math.Abs(tone.Frequency - low) > Math.Abs(tone.Frequency - high) ? low : high;
                double x = (tone.Frequency - (highest ? nearest : farthest)) / Math.Max(rbw, 1e-3);
                sum += DbmToMw(tone.PowerDbm) * Math.Exp(-4 * Math.Log(2) * x * x);
            }
            return sum;
        }

        /// <summary>One draw of the noise power relative to its mean, as the detector sees it.</summary>
        private double NoiseFactor(BucketDetector detector)
        {
            double u;
            lock (_lock)
            {
                u = _random.NextDouble();
            }
            switch (detector)
            {
                case BucketDetector.Peak:
                    return 2.5 + u;          // about +4 to +5.4 dB
                case BucketDetector.Negative:
                    return 0.1 + 0.1 * u;    // about -10 to -7 dB
                case BucketDetector.Sample:
                    return -Math.Log(1 - 0.98 * u); // exponential power of a sampled noise voltage
                default:
                    return 0.9 + 0.2 * u;    // averaged: within about +-0.5 dB
            }
        }

        /// <summary>A uniform draw in [0, 1) from this input's generator.</summary>
        public double NextRandom()
        {
            lock (_lock)
            {
                return _random.NextDouble();
            }
        }

        public static double DbmToMw(double dbm)
        {
            return Math.Pow(10, dbm / 10);
        }

        public static double MwToDbm(double mw)
        {
            return 10 * Math.Log10(Math.Max(mw, 1e-30));
        }
    }
}
