// Not a platform type: the acquisition loop the stand-in swept, stepped and power-vs-time requests share, with the
// hardware limits they share (mixer overload level, frequency range). It
// computes each point from the request's SimulatedInput, takes about the request's sweep time (in a few parts,
// each delivered as soon as it is "measured"), writes the values into the client-side buffers the engine
// registered, and stops early when the request is aborted.
using System;
using System.Threading;
using Agilent.Common.MemoryManager;
using Agilent.SAPhysics.DataMarshalling;

namespace Agilent.Physics
{
    internal static class BucketSweep
    {
        /// <summary>Shortest sweep the stand-in hardware makes, in seconds.</summary>
        public const double MinSweepTime = 1e-3;

        /// <summary>Most partial results one acquisition is delivered in.</summary>
        public const int MaxParts = 8;

        /// <summary>Power at the first mixer (input power less attenuation), in dBm, above which the ADC overranges.</summary>
        public const double MixerOverloadDbm = 10.0;

        /// <summary>The frequency range the stand-in hardware tunes to, in Hz (the top is the platform database's FreqMax).</summary>
        public const double MinFrequency = 0;
        public const double MaxFrequency = 26.5e9;

        /// <summary>Number of the information a sweep reaching outside that range reports.</summary>
        public const int FrequencyOutOfRange = 1202;

        /// <summary>
        /// Auto-coupled sweep time of a swept analyzer: k * span / (RBW * min(RBW, VBW)) with k = 2.5 for a
        /// Gaussian RBW filter, at least MinSweepTime.
        /// </summary>
        public static double AutoSweepTime(double span, double rbw, double vbw)
        {
            const double k = 2.5;
            if (span <= 0 || rbw <= 0)
            {
                return MinSweepTime;
            }
            double settling = vbw > 0 ? Math.Min(rbw, vbw) : rbw;
            return Math.Max(MinSweepTime, k * span / (rbw * settling));
        }

        /// <summary>The detectors in use: NumDetectors (1..3) of the three a request names.</summary>
        public static DetectorMode[] Detectors(int numDetectors, DetectorMode mode1, DetectorMode mode2, DetectorMode mode3)
        {
            DetectorMode[] all = { mode1, mode2, mode3 };
            int count = Math.Max(1, Math.Min(all.Length, numDetectors));
            DetectorMode[] used = new DetectorMode[count];
            Array.Copy(all, used, count);
            return used;
        }

        /// <summary>
        /// Power (dBm) that a detector reports for buckets first..first+count-1 of a sweep of amount buckets across
        /// center +- span/2: bucket k sits at start + k * span / (amount - 1) and covers half a bucket spacing on
        /// each side; with span 0 every bucket is at the centre.
        /// </summary>
        public static float[] Buckets(SimulatedInput input, double center, double span, int amount, double rbw,
            DetectorMode mode, int first, int count)
        {
            SimulatedInput.BucketDetector detector = SimulatedInput.ToBucketDetector(mode);
            double start = center - span / 2;
            double spacing = amount > 1 ? span / (amount - 1) : span;
            float[] data = new float[count];
            for (int i = 0; i < count; i++)
            {
                double frequency = amount > 1 ? start + (first + i) * spacing : center;
                data[i] = (float)input.BucketPowerDbm(frequency - spacing / 2, frequency + spacing / 2, rbw, detector);
            }
            return data;
        }

        /// <summary>
        /// Runs one acquisition of amount points that takes about sweepTime seconds, in parts of roughly
        /// updateInterval (at least two when there are two points, at most MaxParts; one empty part when there are
        /// no points). For each part it waits the
        /// part's share of the sweep time, computes every detector's values (compute(detectorIndex, first, count)),
        /// copies them into the client-side buffers of marshalling, and hands them to deliver(first, count, data,
        /// isLast). Returns false when cancelled before the end.
        /// </summary>
        public static bool Run(int amount, int numDetectors, double sweepTime, double updateInterval,
            DataMarshallingObject marshalling, CancellationToken cancel,
            Func<int, int, int, float[]> compute, Action<int, int, float[][], bool> deliver)
        {
            amount = Math.Max(0, amount);
            int parts = updateInterval > 0 ? (int)Math.Ceiling(sweepTime / updateInterval) : 2;
            parts = Math.Max(1, Math.Min(amount, Math.Max(2, Math.Min(MaxParts, parts))));
            int first = 0;
            for (int part = 0; part < parts; part++)
            {
                int end = amount * (part + 1) / parts;
                int count = end - first;
                if (Wait(sweepTime * count / Math.Max(1, amount), cancel))
                {
                    return false;
                }
                float[][] data = new float[numDetectors][];
                for (int d = 0; d < numDetectors; d++)
                {
                    data[d] = compute(d, first, count);
                }
                if (cancel.IsCancellationRequested)
                {
                    return false;
                }
                WriteClientBuffers(marshalling, data, first);
                deliver(first, count, data, part == parts - 1);
                first = end;
            }
            return true;
        }

        /// <summary>True when any value exceeds the overload level (dBm, default the mixer's) after attenuationDb of front-end attenuation.</summary>
        public static bool Overranged(float[][] data, double attenuationDb, double overloadDbm = MixerOverloadDbm)
        {
            foreach (float[] values in data)
            {
                foreach (float value in values)
                {
                    if (value - attenuationDb > overloadDbm)
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// The information an acquisition over [low, high] reports: one error when it reaches outside the hardware's
        /// frequency range (MinFrequency to MaxFrequency), none otherwise.
        /// </summary>
        public static PhysicsInformation[] RangeInformation(double low, double high)
        {
            if (low >= MinFrequency && high <= MaxFrequency)
            {
                return new PhysicsInformation[0];
            }
            return new[] { new PhysicsInformation(FrequencyOutOfRange, InformationType.Error,
                string.Format("Frequency out of range: {0} Hz to {1} Hz reaches outside {2} Hz to {3} Hz", low, high, MinFrequency, MaxFrequency)) };
        }

        /// <summary>Waits seconds, or until cancelled; true when cancelled.</summary>
        public static bool Wait(double seconds, CancellationToken cancel)
        {
            int milliseconds = (int)Math.Round(Math.Min(seconds, int.MaxValue / 1000.0) * 1000);
            if (milliseconds <= 0)
            {
                return cancel.IsCancellationRequested;
            }
            return cancel.WaitHandle.WaitOne(milliseconds);
        }

        /// <summary>Copies each detector's values (detector number = index + 1) into the client-side buffers registered for it.</summary>
        private static void WriteClientBuffers(DataMarshallingObject marshalling, float[][] data, int first)
        {
            if (marshalling == null)
            {
                return;
            }
            foreach (ClientSideBuffer buffer in marshalling.Buffers)
            {
                ArraySegmentEx<float> segment = buffer.ClientBuffer as ArraySegmentEx<float>;
                int index = buffer.Detector - 1;
                if (segment != null && index >= 0 && index < data.Length)
                {
                    segment.CopyFrom(data[index], 0, buffer.ClientBufferOffset + first, data[index].Length);
                }
            }
        }
    }

    /// <summary>
    /// One part of a bucket acquisition: the next NumberOfBuckets buckets (points), in dBm, per detector. The
    /// swept, stepped and power-vs-time results derive from it.
    /// </summary>
    [Serializable]
    public class BucketDataEventArgs : PhysicsResultEventArgs
    {
        public int NumberOfBuckets { get; set; }

        /// <summary>Detector 1's buckets of this part.</summary>
        public float[] Data1 { get; set; }

        /// <summary>Detector 2's buckets of this part (null when the acquisition has fewer detectors).</summary>
        public float[] Data2 { get; set; }

        /// <summary>Detector 3's buckets of this part (null when the acquisition has fewer detectors).</summary>
        public float[] Data3 { get; set; }

        /// <summary>Set when the signal exceeded the ADC's range during this part.</summary>
        public bool ADCOverRange { get; set; }

        /// <summary>Takes over one part of BucketSweep.Run: the detectors' values and whether they overranged.</summary>
        internal void SetPart(Guid requestId, float[][] data, bool adcOverRange)
        {
            RequestID = requestId;
            NumberOfBuckets = data[0].Length;
            Data1 = data[0];
            Data2 = data.Length > 1 ? data[1] : null;
            Data3 = data.Length > 2 ? data[2] : null;
            ADCOverRange = adcOverRange;
        }
    }
}
