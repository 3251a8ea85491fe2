using System;
using Agilent.Common.MemoryManager;
using Agilent.SA.MAC;
using Agilent.SA.Utils;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using System.IO;
using System.IO.Compression;
using Agilent.SA.Instrument.Shared;

namespace Agilent.SA.GPSA
{
    /// <summary>
    /// Holds the real-time results: the histogram, four spectrogram buffers, the trace, the white
    /// indexes and edition counters that let readers detect new updates. Readers and writers share
    /// the lock object passed in at construction, which Syncroot exposes.
    /// </summary>
    public class RtsaResults
    {
        public const string ResultsVersion = "1.00";
        private RtsaHistogram m_histogram;
        private RtsaSpectrogram m_spectrogram;
        private RtsaSpectrogram m_powergram;
        private RtsaSpectrogram m_rtSpectrogram;
        private RtsaSpectrogram m_rtPowergram;
        private RtsaSpectrogram[] m_storedGrams;
        private RtSpectrum _rtSpectrum;
        private RtPvT _rtPvT;
        private Spectrum[] m_trace;
        private int m_streamingMarks;
        private int[] m_whiteIndexes;
        private long m_edition;
        private UInt64 m_editionUncleared;
        private long m_resultCounter;
        protected int m_maxWidth;
        protected int m_maxHeight;
        protected int m_fftCount;
        public const Int64 RollWrap = 1073741822;
        private object m_sync;

        public RtsaHistogram Histogram
        {
            get
            {
                return m_histogram;
            }
        }

        public Spectrum[] Trace
        {
            get { return m_trace; }
            internal set { m_trace = value; }
        }

        public int[] WhiteIndexes
        {
            get { return m_whiteIndexes; }
            internal set { m_whiteIndexes = value; }
        }

        public RtsaSpectrogram Spectrogram
        {
            get { return m_spectrogram; }
        }

        public int StreamingMarks
        {
            get { return m_streamingMarks; }
            internal set { m_streamingMarks = value; }
        }

        public RtsaSpectrogram Powergram
        {
            get { return m_powergram; }
        }

        public RtsaSpectrogram RtPowergram
        {
            get { return m_rtPowergram; }
        }

        public RtsaSpectrogram RtSpectrogram
        {
            get { return m_rtSpectrogram; }
        }

        public RtsaSpectrogram[] StoredGrams
        {
            get
            {
                return m_storedGrams;
            }
        }
        
        internal RtsaResults(int maxWidth, int maxHeight, object syncRoot)
        {
            m_maxWidth = maxWidth;
            m_maxHeight = maxHeight;
            m_sync = syncRoot;

            m_histogram = new RtsaHistogram(maxWidth, maxHeight);
            m_spectrogram = new RtsaSpectrogram(maxWidth, 900);
            m_powergram = new RtsaSpectrogram(maxWidth, 900);
            m_rtSpectrogram  = new RtsaSpectrogram(maxWidth, 900);
            m_rtPowergram = new RtsaSpectrogram(maxWidth, 900);
            // The stored-grams array holds the same instances as the four named properties, so a
            // change made through either path shows in both. Every gram is built with 900 rows.
            m_storedGrams = new RtsaSpectrogram[4];
            m_storedGrams[0] = m_spectrogram;
            m_storedGrams[1] = m_powergram;
            m_storedGrams[2] = m_rtSpectrogram;
            m_storedGrams[3] = m_rtPowergram;

            _rtSpectrum = new RtSpectrum();
            _rtPvT = new RtPvT();
        }

        public RtSpectrum RealTimeSpectrum
        {
            get
            {
                return _rtSpectrum;
            }
        }

        public RtPvT RealTimePvT
        {
            get
            {
                return _rtPvT;
            }
        }

        public int Width
        {
            get
            {
                return m_histogram.Width;
            }
        }
        public int Height
        {
            get
            {
                return m_histogram.Height;
            }
        }

        public long Edition
        {
            get
            {
                return m_edition;
            }
            internal set
            {
                m_edition = value;
            }
        }

        public UInt64 EditionUncleared
        {
            get
            {
                return m_editionUncleared;
            }
            internal set
            {
                m_editionUncleared = value;
            }
        }

        internal void Setup(SweepParms p)
        {
            // The histogram width follows DataAmount, while its height stays at the maximum given
            // at construction.
            m_histogram.Resize(p.DataAmount, m_maxHeight);
            // White indexes are only reallocated when too short. After a narrower setup the array
            // can be longer than DataAmount, and its tail keeps old values.
            if (WhiteIndexes == null || WhiteIndexes.Length < p.DataAmount)
            {
                WhiteIndexes = new int[p.DataAmount];
            }
            m_spectrogram.Reset(p.DataAmount);
            // The powergrams are sized by the time-domain data amount; the spectrograms by the
            // frequency-domain amount.
            m_powergram.Reset(p.DataAmountTimeDomain);
            m_rtSpectrogram.Reset(p.DataAmount);
            m_rtPowergram.Reset(p.DataAmountTimeDomain);
            // Reset an internal counter so we know how many times we've gotten results
            m_resultCounter = 0;
            // reset results edition.  This is an increasing count of updates to the result.  
            // This is commonly used to determine if there has been an update to the result.
            // If the caller has an older copy of the edition, then any difference means there has 
            // been an update.
            m_edition = 0;
        }

        /// <summary>
        /// Called once per update. m_edition wraps to 0 on reaching int.MaxValue and is also zeroed
        /// by Setup. m_editionUncleared is never reset by Setup, so it keeps counting across setups
        /// and only wraps at UInt64.MaxValue.
        /// </summary>
        internal void IncrementEdition()
        {
            // Increment and possibly roll-wrap.
            m_edition++;
            if (m_edition == int.MaxValue)
            {
                m_edition = 0;
            }
            m_editionUncleared++;
            if (m_editionUncleared == UInt64.MaxValue)
            {
                m_editionUncleared = 0;
            }
        }

        public int FftCount
        {
            get
            {
                return m_fftCount;
            }
            internal set
            {
                m_fftCount = value;
            }
        }

        public Int64 ResultCounter
        {
            get
            {
                return m_resultCounter;
            }
            internal set
            {
                m_resultCounter = value;
            }
        }

        public object Syncroot
        {
            get
            {
                return m_sync;
            }
        }

        /// <summary>
        /// A utility routine that computes the difference in edition between the current value and
        /// a prior edition number, factoring used to account for the value rolling over.
        /// </summary>
        public Int64 NumberOfUpdates(Int64 oldEdition)
        {
            return NumberOfUpdates(oldEdition, m_edition);
        }

        /// <summary>
        /// A new edition smaller than the old one is treated as a wrap, so RollWrap is added before
        /// subtracting. Example: old 1073741820 and new 3 give 3 + 1073741822 - 1073741820 = 5
        /// updates. Equal editions give 0.
        /// </summary>
        public static Int64 NumberOfUpdates(Int64 oldEdition, Int64 newEdition)
        {
            if (newEdition < oldEdition)
            {
                newEdition = newEdition + RollWrap;
            }
            return newEdition - oldEdition;
        }
        /// <summary>
        /// Allows the caller to save newly acquired data to a file.  Only a portion of the results information is saved.
        /// Note that this Result object does not include DSP of any form; if the caller changes the resolution and 
        /// reposts the results, these values will not be refreshed.  The information in this file is intended for reposting 
        /// to the same resolution differed over and over; for example to avoid a repeated processing for Peak values.
        /// 
        /// Version number helps to guard against expanded format in the future.
        /// </summary>

        public void Store(string fileName)
        {
            // The write order (version label, histogram, white indexes, first trace Y) must match
            // the read order in Load exactly. The file is GZip-compressed and replaces any
            // existing file of that name. m_trace must hold at least one spectrum.
            IFormatter formatter = new BinaryFormatter();
            using (Stream stream = new GZipStream(File.Open(fileName, FileMode.Create), CompressionMode.Compress))
            {
                formatter.Serialize(stream, ResultsVersion);
                m_histogram.Store(stream, formatter);
                formatter.Serialize(stream, m_whiteIndexes);
                formatter.Serialize(stream,m_trace[0].Y);
                stream.Close();
            }            
        }

        public void Load(string fileName)
        {
            try
            {
                IFormatter formatter = new BinaryFormatter();
                // The binder limits which types the stream may name. Anything else throws, and the
                // catch below then ignores the file.
                formatter.Binder = new ResultsTypeBinder();
                using (Stream stream = new GZipStream(File.Open(fileName, FileMode.Open), CompressionMode.Decompress))
                {
                    // A label other than ResultsVersion ends the load before any result data is
                    // touched.
                    string versionLabel = (string)formatter.Deserialize(stream);
                    if (!versionLabel.Equals(ResultsVersion))
                    {
                        return;
                    }
                    m_histogram.Load(stream, formatter);
                    int[] tmpArray = (int[])formatter.Deserialize(stream);
                    // Copies into the existing arrays rather than replacing them. A stored array
                    // longer than the current one throws, and the rest of the file is skipped. A
                    // shorter one leaves the remaining entries unchanged.
                    tmpArray.CopyTo(m_whiteIndexes, 0);
                    double[] yValTmp = (double[])formatter.Deserialize(stream);
                    yValTmp.CopyTo(m_trace[0].Y, 0);
                    stream.Close();
                }
            }
            catch (Exception)
            {
                // our data is corrupt, so just disregard the file
            }
        }

        /// <summary>
        /// Only lets the plain values a results file holds be read back.
        /// </summary>
        private sealed class ResultsTypeBinder : SerializationBinder
        {
            private static readonly Type[] AllowedTypes =
            {
                typeof(string), typeof(int), typeof(int[]), typeof(float[]), typeof(double[])
            };

            /// <summary>
            /// Matches on the full type name only and ignores the assembly name. Custom types, and
            /// arrays of any other element type, are refused.
            /// </summary>
            public override Type BindToType(string assemblyName, string typeName)
            {
                foreach (Type allowed in AllowedTypes)
                {
                    if (allowed.FullName == typeName)
                    {
                        return allowed;
                    }
                }
                throw new SerializationException("Unexpected type in results file");
            }
        }
    }
}
