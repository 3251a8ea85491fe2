/*
 * Holds the settings of one FFT sweep together with the float buffers it works on, and adds
 * helpers that read or fill them. The plain numeric fields go through standard .NET serialization.
 * The window array and the four buffer segments are marked NonSerialized, so SerializeSegments
 * writes them and DeserializeSegments reads them back in the same fixed order. SetBuffers must
 * supply the segments before either of those methods runs. WindowGainAtOffset reads the
 * frequency-domain window, and ApplyRbwWindow windows a DspVector according to rbwShape and
 * windowAlphaGauss.
 */
using System;
using System.IO;
using System.Runtime.Serialization;

using Agilent.Common.MemoryManager;
using Agilent.SA.BackusDsp;
using Agilent.SA.RathMath;

namespace Agilent.SA.GPSA
{
    /// <summary>
    /// Parameters describing an FFT sweep, together with the working buffers it uses.
    /// </summary>
    [Serializable]
    public class FftSweepSpec
    {
        public double bucketWidth;
        public double binWidth;
        public double binsPerBucket;
        public double coverageSpan;
        public int fftPerSpan;
        public bool forceSingleChunk;
        public int averagePasses;
        public double chunkSpacing;
        public double chunkWidth;
        public double sampleRate;
        public int fftLength;
        public double binsPerWinBin;
        public bool iqCapture;
        public double outSpanPerFft;
        public int outBinsPerFft;
        public int maxSize;
        public double actualFftOverlapRatio;
        public int numVbwAvgsBeforeDetector;
        public double imid;
        public double ilower;
        public double iupper;
        public double bucketsPerFft;
        public double cf;
        public double span;
        public double spanPerChunk;
        public double requestedWidth;
        public double rbw;
        public RbwShape rbwShape;
        public int nbuckets;
        public double prefiltBw;
        public double ifBw;
        public int inpLength;
        public double acquisitionTime;
        public bool uncal;
        public Agilent.Physics.IFTypes selectedIf;
        public double winShapeFactor3dB;
        public double winShapeFactorGauss;
        public double winShapeFactorFlat;
        public double coherentGain;
        public double coherentGainGauss;
        public double coherentGainFlat;
        /// <summary>
        /// Number of entries in freqDomainWindow that WindowGainAtOffset treats as valid; it must
        /// be at least 1 and no larger than the array's length.
        /// </summary>
        public int freqDomainWindowLength;
        public double[] freqDomainWindow257;
        public double windowTime;

        /// <summary>
        /// The formatter skips the NonSerialized fields below; SerializeSegments and
        /// DeserializeSegments carry them instead, except binsForFftTimeInterp, which neither
        /// method writes or reads.
        /// </summary>
        [NonSerialized]
        public float[] freqDomainWindow;
        [NonSerialized]
        public ArraySegmentEx<float> bins;
        [NonSerialized]
        public ArraySegmentEx<float> bins2;
        [NonSerialized]
        public ArraySegmentEx<float> binsWorking;
        [NonSerialized]
        public ArraySegmentEx<float> binsForFftTimeInterp;

        /// <summary>
        /// Minimum number of FFTs needed for time interpolation.
        /// </summary>
        public const int minNumFftsForTimeInterp = 4;

        public bool useNewMath;
        public bool doWindowedIqCopy;
        public int videoDec = 1;
        /// <summary>
        /// Scaled by π to form the Kaiser parameter in ApplyRbwWindow, so the default 3.5 gives
        /// about 11.0.
        /// </summary>
        public double windowAlphaGauss = 3.5;
        public bool doREBleedthru = true;
        public bool doLEBleedthru = true;
        public bool doPeakOverwrite = true;

        /// <summary>
        /// Constructor.
        /// </summary>
        public FftSweepSpec()
        {
            // Starts as an empty array rather than null, so the field is never null before
            // DeserializeSegments replaces or fills it.
            freqDomainWindow = new float[0];
        }

        /// <summary>
        /// Assign the working buffers.
        /// </summary>
        public void SetBuffers(ArraySegmentEx<float> b, ArraySegmentEx<float> b2, ArraySegmentEx<float> bw, ArraySegmentEx<float> bFftTimeInterp)
        {
            bins = b;
            bins2 = b2;
            binsWorking = bw;
            binsForFftTimeInterp = bFftTimeInterp;
        }

        /// <summary>
        /// Window gain at a fractional bin offset, interpolated in dB.
        /// </summary>
        /// <param name="offset">Offset in bins.</param>
        public double WindowGainAtOffset(double offset)
        {
            // Negative offsets are clamped to 0, so they return the gain of the first window
            // entry.
            if (offset < 0.0)
                offset = 0.0;

            int lower = (int)Math.Floor(offset);
            int upper = lower + 1;
            int length = freqDomainWindowLength;
            // At or past the last valid entry there is no upper neighbour, so the last entry's
            // gain in dB is returned without interpolation.
            if (lower >= length - 1)
                return 10.0 * Math.Log10(freqDomainWindow[length - 1]);

            double lowerDb = 10.0 * Math.Log10(freqDomainWindow[lower]);
            double upperDb = 10.0 * Math.Log10(freqDomainWindow[upper]);
            // Linear interpolation between neighbouring dB values: for offset 2.25 with entries
            // 0.5 (-3.01 dB) and 0.25 (-6.02 dB), the result is 0.25 × (-3.01) + (-3.01) = -3.76
            // dB. A zero entry gives -Infinity from Log10.
            double gain = (offset - lower) * (upperDb - lowerDb) + lowerDb;
            return gain;
        }

        /// <summary>
        /// Apply the RBW window to the data in place.
        /// </summary>
        /// <param name="existingData">Data to window.</param>
        /// <param name="noswap">True if the data halves are not swapped.</param>
        public void ApplyRbwWindow(DspVector existingData, bool noswap)
        {
            // The noswap argument selects the NoSwap or Swap correction flag, and both window
            // branches below use that flag.
            WindowCorrType corrType = noswap ? WindowCorrType.NoSwap : WindowCorrType.Swap;
            corrType |= WindowCorrType.None;

            // Only the Flattop shape uses the flattop window. Every other RbwShape falls through
            // to a Kaiser window.
            if (rbwShape == RbwShape.Flattop)
            {
                existingData.Inplace_Window(WindowType.Flattop, corrType);
                return;
            }

            RathDspVector rathData = existingData as RathDspVector;
            if (rathData != null)
            {
                rathData.Inplace_WindowKaiser(windowAlphaGauss * Math.PI, corrType);
                return;
            }

            existingData.Inplace_WindowKaiser(windowAlphaGauss * Math.PI, corrType);
        }

        /// <summary>
        /// Serialize the window and the working buffers.
        /// </summary>
        public void SerializeSegments(IFormatter f, Stream s)
        {
            f.Serialize(s, freqDomainWindow);
            f.Serialize(s, bins.StdArray);
            f.Serialize(s, bins2.StdArray);
            f.Serialize(s, binsWorking.StdArray);
        }

        /// <summary>
        /// Deserialize the window and the working buffers.
        /// </summary>
        public void DeserializeSegments(IFormatter f, Stream s)
        {
            // Reads must follow the order used by SerializeSegments: window, bins, bins2,
            // binsWorking.
            float[] window = (float[])f.Deserialize(s);
            // The existing array is kept when it is large enough. When the existing array is
            // longer, entries past the copied length keep their earlier values.
            if (freqDomainWindow == null || freqDomainWindow.Length < window.Length)
            {
                freqDomainWindow = new float[window.Length];
            }
            window.CopyTo(freqDomainWindow, 0);
            bins.CopyFrom((float[])f.Deserialize(s));
            bins2.CopyFrom((float[])f.Deserialize(s));
            binsWorking.CopyFrom((float[])f.Deserialize(s));
        }
    }
}
