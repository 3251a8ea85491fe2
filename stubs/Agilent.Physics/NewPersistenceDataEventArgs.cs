// Stand-in for the physics server's persistence (density histogram) result. The real-time request fills
// Histogram: AmplitudeBins rows (row 0 = bottom of the amplitude range) of FrequencyBins counts, the number of
// the FFTCount spectra of one update that fell in each cell. The APD request fills Data/AcquisitionPoints.
using System;
using Keysight.SAPhysics.RealTimeSA;

namespace Agilent.Physics
{
    [Serializable]
    public class NewPersistenceDataEventArgs : MarkBitEventArgs
    {
        /// <summary>Samples acquired for this result.</summary>
        public int AcquisitionPoints { get; set; }

        /// <summary>Float data of the result (APD: AcquisitionPoints pairs).</summary>
        public float[] Data { get; set; }

        public int[] Histogram { get; set; }

        public int HistogramOffset { get; set; }

        public int FrequencyBins { get; set; }

        public int AmplitudeBins { get; set; }

        /// <summary>Number of spectra counted into the histogram.</summary>
        public int FFTCount { get; set; }
    }
}
