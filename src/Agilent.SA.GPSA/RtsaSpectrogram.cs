/*
 * Keeps the most recent scans in a circular buffer of up to MaxScans slots, each holding one scan
 * of Width doubles plus its timestamp. AddScans writes after the newest slot and wraps around, and
 * GetScan reads back by age, with scan 0 the newest. RollingCount is a wrapped all-time total,
 * which NewScanCount turns into the number of scans added since an earlier reading.
 * AllocateSegments must run before Reset, because Reset caches the backing array and start offset
 * used by AddScans, GetScan and raw access. The remaining properties are plain stored values.
 */
using Agilent.Common.MemoryManager;
using Agilent.SA.MAC;
using Agilent.SA.Utils;
using System;
using System.Linq;

namespace Agilent.SA.GPSA
{
    public class RtsaSpectrogram
    {
        /// <summary>
        /// Backing store sized for maxWidth * maxScans, so any width up to the maximum fits; slots
        /// are packed at the current width.
        /// </summary>
        private ArraySegmentEx<double> m_raw;

        /// <summary>
        /// One timestamp per slot, indexed like the scan slots; empty until AllocateSegments runs.
        /// </summary>
        private long[] m_times;

        private int m_width;

        private int m_maxScans;

        private int m_maxWidth;

        public const int RollWrap = 1073741822;

        /// <summary>
        /// Cached offset and array taken from m_raw, refreshed by Reset.
        /// </summary>
        private int m_rawArrayStartIndex;

        private double[] m_rawArray;

        // Where does the 0'th almost continuous slice go
        private int m_zeroTimeIndex;

        // How many slices are there in the circular buffer.
        private int m_scanCount;

        // How many ALL TIME slices have there been.
        private int m_rollingCount;

        // Last computed spectrogram slice
        private Int64 _lastspectroAdded;

        private Int64 _scanNumRequested;

        private int _scansRequested;

        private Int64 _spectroHwMax;

        private Int64 _spectroHwMin;

        private Int64 _resultCounter;

        private Int64 _pausedIndex;

        private double _lastTimeRecord;

        private double _firstTimeRecord;

        private double _timeStartReference;

        public int Width
        {
            get
            {
                return m_width;
            }
        }

        public RtsaSpectrogram(int maxWidth, int maxScanDepth)
        {
            m_raw = new ArraySegmentEx<double>();
            m_times = new Int64[0];
            m_maxScans = maxScanDepth;
            m_maxWidth = maxWidth;
            LastTimeRecord = Double.NaN;
        }

        /// <summary>
        /// A width of 0 or less keeps the previous width; otherwise the debug check requires it to
        /// be below maxWidth. Marks the buffer empty (newest slot -1) and re-reads the backing
        /// array, so it must follow any reallocation of m_raw.
        /// </summary>
        public void Reset(int width = -1)
        {
            if (width > 0)
            {
                AssertUtil.DebugAssert("width within bounds", width<m_maxWidth);
                                
                m_width = width;
            }
            m_zeroTimeIndex = -1;
            m_scanCount = 0;
            m_rollingCount = 0;
            m_rawArray = m_raw.InnerArray();
            m_rawArrayStartIndex = m_raw.InnerLowerBound;
            LastTimeRecord = double.NaN;
        }

        /// <summary>
        /// Fills every slot up to capacity with slot * 1000 + column, so slot 3, column 7 holds
        /// 3007. Counts and times are not touched.
        /// </summary>
        public void FillWithInvalidData()
        {
            int loc = m_rawArrayStartIndex;
            for (int i = 0; i < m_maxScans; i++)
            {
                for (int j = 0; j < m_width; j++)
                {
                    m_rawArray[loc] = i * 1000 + j;
                    loc++;
                }
            }
        }

        /// <summary>
        /// incoming holds numberScans consecutive scans of Width values each, starting at
        /// incomingOffset; sliceTimes supplies one time per scan.
        /// </summary>
        public void AddScans(double[] incoming, int incomingOffset, long[] sliceTimes, int sliceTimeOffset, int numberScans)
        {
            // Slot after the newest; an empty buffer (-1) starts at slot 0.
            int si = (m_zeroTimeIndex + 1) % m_maxScans;
            int di = m_rawArrayStartIndex + si * m_width;
            // Element count per scan, not bytes.
            int bytes = m_width;
            int offset = incomingOffset;
            for (int i = 0; i < numberScans; i++)
            {
                m_times[si] = sliceTimes[sliceTimeOffset + i];
                Array.Copy(incoming, offset, m_rawArray, di, bytes);
                // on to next slice;
                si++;
                if (si >= m_maxScans)
                {
                    si = 0;
                    di = m_rawArrayStartIndex;
                }
                else
                {
                    di += m_width;
                }
                offset += m_width;
            }

            // With 900 slots, newest slot 898 and 3 new scans, the newest becomes slot 1. More
            // scans than slots simply overwrite the oldest.
            m_zeroTimeIndex = (m_zeroTimeIndex + numberScans) % m_maxScans;
            m_scanCount += numberScans;
            // ScanCount saturates at capacity, while RollingCount keeps counting modulo RollWrap.
            m_scanCount = Math.Min(m_maxScans, m_scanCount);
            m_rollingCount += numberScans;
            m_rollingCount = m_rollingCount % RollWrap;
        }

        public void GetScan(int scanNumber, out double[] buffer, out int firstIndexOfScan, out Int64 scanTime)
        {
            if (scanNumber >= m_scanCount)
            {
                throw new ArgumentException("scanNumber must be < ScanCount");
            }
            // Counts back from the newest slot: newest 5, scanNumber 7 and 900 slots give slot
            // 898.
            int si = (m_zeroTimeIndex + m_maxScans - scanNumber) % m_maxScans;
            int di = m_rawArrayStartIndex + si * m_width;
            // Returns the shared backing array, not a copy; the scan occupies Width elements
            // starting at firstIndexOfScan.
            buffer = m_rawArray;
            firstIndexOfScan = di;
            scanTime = m_times[si];
        }

        /// <summary>
        /// This mehtod gets the raw buffer access so the caller that knows what they are doing 
        /// can work on improving thruput.  Somewhat of a backdoor.  The buffers may not be completely
        /// full.  The last values used so far are determined by scanCount, as used in GetScan() method.
        /// </summary>
        public int GetRawBufferAccess(out double[] scanData, out int scanDataStart, out Int64[] timeData, out int timeDataStart)
        {
            scanData = m_rawArray;
            timeData = m_times;
            scanDataStart = m_rawArrayStartIndex;
            timeDataStart = 0;
            // Returns capacity, not ScanCount; slots are packed at the current Width starting at
            // scanDataStart.
            return m_maxScans;
        }

        /// <summary>
        /// Sets the buffer to hold fullValidCount scans, with slot fullValidCount-1 as the newest,
        /// to match data written from slot 0 through raw access. A count of 0 keeps the newest
        /// index, and a count above capacity throws.
        /// </summary>
        public void AdjustIndexes(int fullValidCount)
        {
            if (fullValidCount > MaxScans)
                throw new ArgumentException("fullValidCount too large", "fullValidCount");
            m_zeroTimeIndex = fullValidCount < 1 ? m_zeroTimeIndex : fullValidCount - 1;
            m_scanCount = fullValidCount;
            m_rollingCount = fullValidCount;
        }

        /// <summary>
        /// Scans added between two RollingCount readings, allowing for one wrap: old 1073741820 and
        /// new 3 give 3 + 1073741822 - 1073741820 = 5.
        /// </summary>
        public static int NewScanCount(int oldRollingCount, int newRollingCount)
        {
            if (newRollingCount < oldRollingCount)
            {
                newRollingCount = newRollingCount + RollWrap;
            }
            return newRollingCount - oldRollingCount;
        }

        public int NewScanCount(int oldCount)
        {
            return NewScanCount(oldCount, RollingCount);
        }

        /// <summary>
        /// Expands the array sizes.
        /// </summary>
        internal void AllocateSegments(ArrayManagerObserver observer)
        {
            // Allocates at maximum width and depth, so Reset can change the width without
            // reallocating.
            observer.AllocSegment(m_raw, m_maxWidth * m_maxScans);
            m_times = new Int64[m_maxScans];
        }

        public int ScanCount
        {
            get
            {
                return m_scanCount;
            }
        }

        public int MaxWidth
        {
            get
            {
                return m_maxWidth;
            }
        }

        public int MaxScans
        {
            get
            {
                return m_maxScans;
            }
        }

        public int RollingCount
        {
            get
            {
                return m_rollingCount;
            }
        }

        public long LastSpectroAdded
        {
            get
            {
                return _lastspectroAdded;
            }
            set
            {
                _lastspectroAdded = value;
            }
        }

        public long ScanNumRequested
        {
            get
            {
                return _scanNumRequested;
            }
            set
            {
                _scanNumRequested = value;
            }
        }

        public int ScansRequested
        {
            get
            {
                return _scansRequested;
            }
            set
            {
                _scansRequested = value;
            }
        }

        public long SpectroHwMax
        {
            get
            {
                return _spectroHwMax;
            }
            set
            {
                _spectroHwMax = value;
            }
        }

        public long SpectroHwMin
        {
            get
            {
                return _spectroHwMin;
            }
            set
            {
                _spectroHwMin = value;
            }
        }

        public long ResultCounter
        {
            get
            {
                return _resultCounter;
            }
            set
            {
                _resultCounter = value;
            }
        }
 
        public long PausedIndex
        {
            get
            {
                return _pausedIndex;
            }
            set
            {
                _pausedIndex = value;
            }
        }

        public double LastTimeRecord
        {
            get
            {
                return _lastTimeRecord;
            }
            set
            {
                _lastTimeRecord = value;
            }
        }

        public double FirstTimeRecord
        {
            get
            {
                return _firstTimeRecord;
            }
            set
            {
                _firstTimeRecord = value;
            }
        }

        public double TimeStartReference
        {
            get
            {
                return _timeStartReference;
            }
            set
            {
                _timeStartReference = value;
            }
        }
    }
}
