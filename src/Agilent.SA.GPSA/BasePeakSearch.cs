/*
 * Searches a trace held in m_traceData for its absolute minimum and maximum, and moves from a
 * current position (m_currentX, m_currentY, m_currentZIndex) to the next peak or minimum to the
 * left, to the right, higher or lower. Every search writes into the one shared m_pkResult and
 * returns its Valid flag, which Results then exposes. The navigation methods first check that the
 * current X lies within the trace's X range. They then call the overridable BuildPeakList or
 * BuildMinPeakList and filter the first m_peaksLength indexes of m_peaks. Callers set TargetTrace
 * and the current position before calling a Calc method. CalcMax and CalcMaxAll also skip points
 * at or below LOFreq and, when HasLimit is set, indexes outside StartIndex..StopIndex.
 */
namespace Agilent.SA.GPSA
{
    using Agilent.SA.Dsp;
    using Agilent.SAPhysics;
    using Agilent.SAPhysics.Interfaces3;
    using Keysight.NativeMemory.Arrays;
    using System;
    using System.Collections.Generic;
    using System.IO;

    public abstract class BasePeakSearch : IPeakSearch
    {
        /// <summary>
        /// Defaults to true, so LOFreq returns a nonzero exclusion bound from the start unless a
        /// caller disables it.
        /// </summary>
        private bool m_bEnableLoExclude = true;
        private double m_excursion;
        private double m_extGain;
        private int m_peaksLength;
        /// <summary>
        /// The single result reused by every search: each call overwrites X, Y and Valid, and the
        /// All variants also set Z. Results therefore reflects only the most recent call.
        /// </summary>
        private XYPair m_pkResult;
        /// <summary>
        /// StartIndex and StopIndex bound an inclusive index window, read only while HasLimit is
        /// true.
        /// </summary>
        private int m_startIndex;
        private int m_stopIndex;
        private bool m_hasLimit;
        private double m_rlOffset;
        /// <summary>
        /// TargetTrace sets this trace, and every search reads it. CalcMin, CalcMax and CalcMaxAll
        /// lock on it while scanning.
        /// </summary>
        protected IXYZData m_traceData;
        protected double m_currentX;
        protected double m_currentY;
        protected int m_currentZIndex;
        /// <summary>
        /// Holds indexes into the trace's X and Y arrays. Only the first m_peaksLength entries are
        /// read, so the array may be longer than the live list.
        /// </summary>
        protected int[] m_peaks;
        protected bool m_dumpTrace;
        private double m_threshold;
        private bool m_useThreshold = true;
        private bool m_useExcursion = true;

        /// <summary>
        /// Starts with an empty peak list, an invalid result and the index window off. The -1
        /// bounds only matter if HasLimit is later set without also setting StartIndex and
        /// StopIndex.
        /// </summary>
        public BasePeakSearch()
        {
            m_peaks = new int[0];
            m_pkResult = new XYPair();
            m_dumpTrace = false;
            m_startIndex = -1;
            m_stopIndex = -1;
            m_hasLimit = false;
        }

        public bool UseExcursion
        {
            get
            {
                return m_useExcursion;
            }
            set
            {
                m_useExcursion = value;
            }
        }

        public bool UseThreshold
        {
            get
            {
                return m_useThreshold;
            }
            set
            {
                m_useThreshold = value;
            }
        }

        /// <summary>
        /// Finds the lowest point of the current trace.
        /// </summary>
        public bool CalcMin()
        {
            // Every search except CalcMaxPeak and CalcMaxPeakAll starts with this null check and
            // throws rather than returning false.
            if (m_traceData == null)
            {
                throw new System.ApplicationException(this.ToString() + " - no trace data");
            }

            // Starting at MaxValue lets any finite point replace it. The strict < keeps the first
            // of equal lows, so for Y = [-50, -70, -70] the result is X[1].
            m_pkResult.Y = Double.MaxValue;
            m_pkResult.Valid = false;

            lock (m_traceData)
            {
                // Reads the Y array of the slot selected by m_currentZIndex, not slot 0.
                DoubleArray pYArray = m_traceData.FindYArrayFromZIndex(m_currentZIndex);
                int maxBucket = m_traceData.NumPoints;
                for (int i = 0; i < maxBucket; i++)
                {
                    // The window is inclusive: with StartIndex 2 and StopIndex 5, only indexes 2
                    // through 5 are compared.
                    if (HasLimit && (i < StartIndex || i > StopIndex))
                    {
                        continue;
                    }
                    
                    if (pYArray[i] < m_pkResult.Y)
                    {
                        m_pkResult.Y = pYArray[i];
                        m_pkResult.X = m_traceData.X[i];
                        m_pkResult.Valid = true;
                    }
                }
            }
            return m_pkResult.Valid;
        }

        /// <summary>
        /// Finds the next highest min after the current min
        /// </summary>
        public bool CalcMinNextMin()
        {
            if (m_traceData == null)
            {
                throw new System.ApplicationException(this.ToString() + " - no trace data");
            }

            m_pkResult.Valid = false;
            // If the current X lies below the first X value or above the last, the search fails at
            // once with Valid false. This check assumes X is ascending.
            if (m_currentX < m_traceData.X[0] || m_currentX > m_traceData.X[m_traceData.NumPoints - 1])
            {
                return m_pkResult.Valid;
            }

            // The minima list is rebuilt around m_currentX on every call, so a stale m_peaks from
            // an earlier position is never reused.
            if (BuildMinPeakList() == false)
            {
                return m_pkResult.Valid;
            }

            m_pkResult.Y = double.MaxValue;
            // Picks the smallest listed Y that is strictly above m_currentY, skipping the point at
            // exactly m_currentX. With m_currentY -60 and list values -70, -55 and -40, the result
            // is -55. The <= gives equal values to the later list entry. These min methods compare
            // against m_traceData.Y rather than the slot array.
            for (int i = 0; i < m_peaksLength; i++)
            {
                int eachPkIdx = m_peaks[i];
                if (m_traceData.Y[eachPkIdx] > m_currentY &&
                    m_traceData.Y[eachPkIdx] <= m_pkResult.Y &&
                    m_traceData.X[eachPkIdx] != m_currentX)
                {
                    m_pkResult.Y = m_traceData.Y[eachPkIdx];
                    m_pkResult.X = m_traceData.X[eachPkIdx];
                    m_pkResult.Valid = true;
                }
            }
            return m_pkResult.Valid;
        }

        /// <summary>
        /// Finds the next highest min to the left (smaller measurement) of the current min
        /// </summary>
        public bool CalcMinNextLeftHigher()
        {
            if (m_traceData == null)
            {
                throw new System.ApplicationException(this.ToString() + " - no trace data");
            }

            m_pkResult.Valid = false;
            if (m_currentX < m_traceData.X[0] || m_currentX > m_traceData.X[m_traceData.NumPoints - 1])
            {
                return m_pkResult.Valid; // false
            }

            if (BuildMinPeakList() == false)
            {
                return m_pkResult.Valid; // false
            }

            // Presetting X to the current position means that a failed search leaves Results.X at
            // the marker.
            m_pkResult.X = m_currentX;
            m_pkResult.Y = double.MaxValue;

            // The scan runs backwards with <=, so among equal qualifying values the entry earliest
            // in the list wins. Only points with X below m_currentX are considered.
            for (int i = m_peaksLength - 1; i >= 0; i--)
            {
                int eachPkIdx = m_peaks[i];
                if (m_traceData.X[eachPkIdx] < m_currentX &&
                    m_traceData.Y[eachPkIdx] > m_currentY &&
                    m_traceData.Y[eachPkIdx] <= m_pkResult.Y &&
                    m_traceData.X[eachPkIdx] != m_currentX)
                {
                    m_pkResult.Y = m_traceData.Y[eachPkIdx];
                    m_pkResult.X = m_traceData.X[eachPkIdx];
                    m_pkResult.Valid = true;
                }
            }
            return m_pkResult.Valid;
        }

        /// <summary>
        /// Finds the next highest min to the right (greater measurement) of the current min
        /// </summary>
        public bool CalcMinNextRightHigher()
        {
            if (m_traceData == null)
            {
                throw new System.ApplicationException(this.ToString() + " - no trace data");
            }

            m_pkResult.Valid = false;
            if (m_currentX < m_traceData.X[0] || m_currentX > m_traceData.X[m_traceData.NumPoints - 1])
            {
                return m_pkResult.Valid; // false
            }

            if (BuildMinPeakList() == false)
            {
                return m_pkResult.Valid; // false
            }

            m_pkResult.X = m_currentX;
            m_pkResult.Y = double.MaxValue;
            // Same selection as the left variant, restricted to X above m_currentX. Because this
            // scan runs forwards, a tie goes to the entry latest in the list.
            for (int i = 0; i < m_peaksLength; i++)
            {
                int eachPkIdx = m_peaks[i];
                if (m_traceData.X[eachPkIdx] > m_currentX &&
                    m_traceData.Y[eachPkIdx] > m_currentY &&
                    m_traceData.Y[eachPkIdx] <= m_pkResult.Y &&
                    m_traceData.X[eachPkIdx] != m_currentX)
                {
                    m_pkResult.Y = m_traceData.Y[eachPkIdx];
                    m_pkResult.X = m_traceData.X[eachPkIdx];
                    m_pkResult.Valid = true;
                }
            }
            return m_pkResult.Valid;
        }

        /// <summary>
        /// Finds the first min to the left (smaller measurement) of the current min
        /// </summary>
        public bool CalcMinNextLeft()
        {
            if (m_traceData == null)
            {
                throw new System.ApplicationException(this.ToString() + " - no trace data");
            }

            m_pkResult.Valid = false;
            if (m_currentX < m_traceData.X[0] || m_currentX > m_traceData.X[m_traceData.NumPoints - 1])
            {
                return m_pkResult.Valid;
            }

            // make sure the peaks list is correct
            if (BuildMinPeakList() == false)
            {
                return m_pkResult.Valid;
            }

            m_pkResult.X = m_currentX;

            // Scanning from the end makes the first match the last listed entry left of
            // m_currentX. That entry is the nearest one when m_peaks is in ascending index order.
            // The break stops at that entry, with no height test.
            for (int i = m_peaksLength - 1; i >= 0; i--)
            {
                int eachPkIdx = m_peaks[i];
                if (m_traceData.X[eachPkIdx] < m_currentX)
                {
                    m_pkResult.Y = m_traceData.Y[eachPkIdx];
                    m_pkResult.X = m_traceData.X[eachPkIdx];
                    m_pkResult.Valid = true;
                    break;
                }
            }
            return m_pkResult.Valid;
        }

        /// <summary>
        /// Finds the first min to the right (greater measurement) of the current min
        /// </summary>
        public bool CalcMinNextRight()
        {
            if (m_traceData == null)
            {
                throw new System.ApplicationException(this.ToString() + " - no trace data");
            }

            m_pkResult.Valid = false;
            if (m_currentX < m_traceData.X[0] || m_currentX > m_traceData.X[m_traceData.NumPoints - 1])
            {
                return m_pkResult.Valid;
            }

            // make sure the peaks list is correct
            if (BuildMinPeakList() == false)
            {
                return m_pkResult.Valid;
            }

            m_pkResult.X = m_currentX;
            // The forward scan stops at the first listed entry right of m_currentX. That entry is
            // the nearest one when m_peaks is in ascending index order.
            for (int i = 0; i < m_peaksLength; i++)
            {
                int eachPkIdx = m_peaks[i];
                if (m_traceData.X[eachPkIdx] > m_currentX)
                {
                    m_pkResult.Y = m_traceData.Y[eachPkIdx];
                    m_pkResult.X = m_traceData.X[eachPkIdx];
                    m_pkResult.Valid = true;
                    break;
                }
            }
            return m_pkResult.Valid;
        }

        /// <summary>
        /// The default minima list is the same candidate list BuildPeakList produces for
        /// m_traceData, unless a subclass overrides one of these methods.
        /// </summary>
        protected virtual bool BuildMinPeakList()
        {
            return BuildMinPeakList(m_traceData);
        }

        protected virtual bool BuildMinPeakList(IXYData trace)
        {
            return this.BuildPeakList(m_traceData);
        }

        /// <summary>
        /// Gets the results of a previous peak search
        /// </summary>
        public XYPair Results
        {
            get
            {
                return m_pkResult;
            }
        }

        public int PeaksLength
        {
            get
            {
                return m_peaksLength;
            }
            set
            {
                m_peaksLength = value;
            }
        }

        /// <summary>
        /// double.MinValue as the threshold admits every point whose value is above MinValue, so in
        /// practice only LOFreq and the index window filter.
        /// </summary>
        public bool CalcMax()
        {
            double threshold = double.MinValue;

            return CalcMax(threshold);
        }

        public bool CalcMaxAll()
        {
            double threshold = double.MinValue;

            return CalcMaxAll(threshold);
        }

        public bool CalcMax(double threshold)
        {
            if (m_traceData == null)
            {
                throw new System.ApplicationException(this.ToString() + " - no trace data");
            }

            m_pkResult.Y = double.MinValue;
            m_pkResult.Valid = false;

            lock (m_traceData)
            {
                // Read once per call. With EnableLoExclude off, or a trace of one point or fewer,
                // this is 0.0.
                double lo_freq = LOFreq;

                DoubleArray pYArray = m_traceData.FindYArrayFromZIndex(m_currentZIndex);
                double[] xArray = m_traceData.X;
                // The trace must also implement ISpectrum, or this cast throws
                // InvalidCastException. Freq supplies the values compared against lo_freq.
                double[] freq = ((ISpectrum)m_traceData).Freq;

                int maxBucket = m_traceData.NumPoints;
                for (int i = 0; i < maxBucket; i++)
                {
                    if (HasLimit && (i < StartIndex || i > StopIndex))
                    {
                        continue;
                    }

                    // A point must exceed the LO bound, the threshold and the best value so far,
                    // all strictly. On equal maxima the first index wins.
                    if (freq[i] > lo_freq && pYArray[i] > threshold && pYArray[i] > m_pkResult.Y)
                    {
                        m_pkResult.Y = pYArray[i];
                        m_pkResult.X = xArray[i];
                        m_pkResult.Valid = true;
                    }
                }
            }
            return m_pkResult.Valid;
        }

        public bool CalcMaxAll(double threshold)
        {
            if (m_traceData == null)
            {
                throw new System.ApplicationException(this.ToString() + " - no trace data");
            }

            m_pkResult.Y = double.MinValue;
            m_pkResult.Valid = false;

            lock (m_traceData)
            {
                double lo_freq = LOFreq;
                // load all data
                int slotCount = m_traceData.NumValidSlots;
                // With no valid slots, the block load is skipped and the loop below never runs, so
                // the result stays invalid.
                if (0 < slotCount)
                {
                    ((ITimePlots)m_traceData).LoadBlockOfArrays(0, slotCount - 1);
                }

                // Compares every loaded slot, and Z records which slot held the winner. The bound
                // re-reads NumValidSlots on each pass.
                for (int zIndex = 0; zIndex < m_traceData.NumValidSlots; zIndex++)
                {
                    DoubleArray pYArray = m_traceData.FindYArrayFromZIndex(zIndex);
                    double[] xArray = m_traceData.X;
                    double[] freq = ((ISpectrum)m_traceData).Freq;

                    int maxBucket = m_traceData.NumPoints;
                    for (int i = 0; i < maxBucket; i++)
                    {
                        if (HasLimit && (i < StartIndex || i > StopIndex))
                        {
                            continue;
                        }

                        if (freq[i] > lo_freq && pYArray[i] > threshold && pYArray[i] > m_pkResult.Y)
                        {
                            m_pkResult.Y = pYArray[i];
                            m_pkResult.X = xArray[i];
                            m_pkResult.Valid = true;
                            m_pkResult.Z = zIndex;
                        }
                    }
                }
            }
            return m_pkResult.Valid;
        }

        public bool CalcNextLower()
        {
            // check the trace
            if (m_traceData == null)
            {
                throw new System.ApplicationException(this.ToString() + " - no trace data");
            }

            // The remaining peak searches follow the pattern of the min navigation methods: range
            // check, rebuild the list, then filter with the current slot's Y array.
            m_pkResult.Valid = false;
            if (m_currentX < m_traceData.X[0] || m_currentX > m_traceData.X[m_traceData.NumPoints - 1])
            {
                return m_pkResult.Valid;
            }

            // make sure the peaks list is correct
            if (BuildPeakList() == false)
            {
                return m_pkResult.Valid;
            }

            DoubleArray pYArray = m_traceData.FindYArrayFromZIndex(this.m_currentZIndex);

            // Iterates a copy of the live entries instead of m_peaks itself.
            int[] peaks = new int[m_peaksLength];
            System.Array.Copy(m_peaks, peaks, m_peaksLength);

            // X starts at MaxValue so that the equal-height branch below can keep the smallest
            // qualifying X.
            m_pkResult.Y = double.MinValue;
            m_pkResult.X = double.MaxValue;

            // loop through all the peaks and see if any of them have a lower measurement than
            // the current measurement
            for (int i = 0; i < m_peaksLength; i++)
            {
                int eachPkIdx = peaks[i];
                // The first branch keeps the highest peak strictly below m_currentY. With
                // m_currentY -40 and peaks at -30, -45 and -60, the result is -45.
                if (pYArray[eachPkIdx] > m_pkResult.Y &&
                    pYArray[eachPkIdx] < m_currentY)
                {
                    m_pkResult.Y = pYArray[eachPkIdx];
                    m_pkResult.X = m_traceData.X[eachPkIdx];
                    m_pkResult.Valid = true;
                }
                else if (pYArray[eachPkIdx] == m_currentY &&
                    m_traceData.X[eachPkIdx] > m_currentX &&
                    MathUtilities.Equals(m_traceData.X[eachPkIdx], m_currentX, 0.0001) == false &&
                    m_traceData.X[eachPkIdx] < m_pkResult.X)
                {
                    m_pkResult.Y = pYArray[eachPkIdx];
                    m_pkResult.X = m_traceData.X[eachPkIdx];
                    m_pkResult.Valid = true;
                }
            }
            return m_pkResult.Valid;
        }

        public bool CalcNextHigher()
        {
            // check the trace
            if (null == m_traceData)
            {
                throw new System.ApplicationException(this.ToString() + " - no trace data");
            }

            m_pkResult.Valid = false;
            if (m_currentX < m_traceData.X[0] || m_currentX > m_traceData.X[m_traceData.NumPoints - 1])
            {
                return m_pkResult.Valid;
            }

            // make sure the peaks list is correct
            if (false == BuildPeakList())
            {
                return m_pkResult.Valid;
            }

            int currIndex = 0;

            m_pkResult.Y = Double.MaxValue;
            DoubleArray pYArray = m_traceData.FindYArrayFromZIndex(this.m_currentZIndex);


            // loop through all the peaks and see if any of them have a higher measurement than
            // the current measurement
            for (int i = 0; i < m_peaksLength; i++)
            {
                currIndex = m_peaks[i];
                // Keeps the lowest peak strictly above m_currentY, skipping the point at the
                // current X. With m_currentY -50 and peaks at -45, -20 and -60, the result is -45.
                // The <= gives ties to the later list entry.
                if (pYArray[currIndex] > m_currentY &&
                    pYArray[currIndex] <= m_pkResult.Y &&
                    m_traceData.X[currIndex] != m_currentX)
                {
                    m_pkResult.Y = pYArray[currIndex];
                    m_pkResult.X = m_traceData.X[currIndex];
                    m_pkResult.Valid = true;
                }
            }

            return m_pkResult.Valid;
        }

        /// <summary>
        /// Finds the first peak to the left (smaller measurement) of the current peak
        /// </summary>
        public bool CalcNextLeft()
        {
            if (m_traceData == null)
            {
                throw new System.ApplicationException(this.ToString() + " - no trace data");
            }

            m_pkResult.Valid = false;
            if (m_currentX < m_traceData.X[0] || m_currentX > m_traceData.X[m_traceData.NumPoints - 1])
            {
                return m_pkResult.Valid;
            }

            // make sure the peaks list is correct
            if (!BuildPeakList())
            {
                return m_pkResult.Valid;
            }

            m_pkResult.X = m_currentX;

            DoubleArray pTrace = m_traceData.FindYArrayFromZIndex(m_currentZIndex);

            // Walks backwards and takes the first listed peak left of m_currentX, whatever its
            // height. Y comes from the current slot.
            for (int i = m_peaksLength - 1; i >= 0; i--)
            {
                int eachPkIdx = m_peaks[i];
                if (m_traceData.X[eachPkIdx] < m_currentX)
                {
                    m_pkResult.Y = pTrace[eachPkIdx];
                    m_pkResult.X = m_traceData.X[eachPkIdx];
                    m_pkResult.Valid = true;
                    break;
                }
            }

            return m_pkResult.Valid;
        }

        public bool CalcNextLeftLower()
        {
            // check the trace
            if (null == m_traceData)
            {
                throw new System.ApplicationException(this.ToString() + " - no trace data");
            }

            m_pkResult.Valid = false;
            if (m_currentX < m_traceData.X[0] || m_currentX > m_traceData.X[m_traceData.NumPoints - 1])
            {
                return m_pkResult.Valid;
            }

            // make sure the peaks list is correct
            if (false == BuildPeakList())
            {
                return m_pkResult.Valid; // false
            }

            m_pkResult.X = m_currentX;

            DoubleArray pTrace = m_traceData.FindYArrayFromZIndex(m_currentZIndex);
            m_pkResult.Y = Double.MinValue;

            // Keeps the highest peak left of m_currentX that is below m_currentY. The backward
            // scan with >= lets the entry earliest in the list, the farthest left, win among equal
            // heights.
            for (int i = m_peaksLength - 1; i >= 0; i--)
            {
                int eachPkIdx = m_peaks[i];

                if (m_traceData.X[eachPkIdx] < m_currentX &&
                    pTrace[eachPkIdx] < m_currentY &&
                    pTrace[eachPkIdx] >= m_pkResult.Y &&
                    m_traceData.X[eachPkIdx] != m_currentX)
                {
                    m_pkResult.Y = pTrace[eachPkIdx];
                    m_pkResult.X = m_traceData.X[eachPkIdx];
                    m_pkResult.Valid = true;
                }
            }

            return m_pkResult.Valid;
        }

        /// <summary>
        /// Finds the first peak to the right (greater measurement) of the current peak
        /// </summary>
        public bool CalcNextRight()
        {
            if (null == m_traceData)
            {
                throw new System.ApplicationException(this.ToString() + " - no trace data");
            }

            m_pkResult.Valid = false;
            if (m_currentX < m_traceData.X[0] || m_currentX > m_traceData.X[m_traceData.NumPoints - 1])
            {
                return m_pkResult.Valid;
            }

            // make sure the peaks list is correct
            if (false == BuildPeakList())
            {
                return m_pkResult.Valid;
            }

            m_pkResult.X = m_currentX;

            DoubleArray pTrace = m_traceData.FindYArrayFromZIndex(m_currentZIndex);

            // Walks forwards and takes the first listed peak right of m_currentX, whatever its
            // height.
            for (int i = 0; i < m_peaksLength; i++)
            {
                int eachPkIdx = m_peaks[i];
                if (m_traceData.X[eachPkIdx] > m_currentX)
                {
                    m_pkResult.Y = pTrace[eachPkIdx];
                    m_pkResult.X = m_traceData.X[eachPkIdx];
                    m_pkResult.Valid = true;
                    break;
                }
            }

            return m_pkResult.Valid;
        }

        public bool CalcNextRightLower()
        {
            if (m_traceData == null)
            {
                throw new System.ApplicationException(this.ToString() + " - no trace data");
            }

            m_pkResult.Valid = false;
            if (m_currentX < m_traceData.X[0] || m_currentX > m_traceData.X[m_traceData.NumPoints - 1])
            {
                return m_pkResult.Valid;
            }

            // make sure the peaks list is correct
            if (BuildPeakList() == false)
            {
                return m_pkResult.Valid;
            }

            m_pkResult.X = m_currentX;
            m_pkResult.Y = Double.MinValue;

            DoubleArray pTrace = m_traceData.FindYArrayFromZIndex(m_currentZIndex);

            // Mirrors CalcNextLeftLower on the right side. Because the scan runs forwards with >=,
            // the entry latest in the list, the farthest right, wins among equal heights.
            for (int i = 0; i < m_peaksLength; i++)
            {
                int eachPkIdx = m_peaks[i];

                if (m_traceData.X[eachPkIdx] > m_currentX &&
                    pTrace[eachPkIdx] < m_currentY &&
                    pTrace[eachPkIdx] >= m_pkResult.Y &&
                    m_traceData.X[eachPkIdx] != m_currentX)
                {
                    m_pkResult.Y = pTrace[eachPkIdx];
                    m_pkResult.X = m_traceData.X[eachPkIdx];
                    m_pkResult.Valid = true;
                }
            }

            return m_pkResult.Valid;
        }

        public int[] Peaks
        {
            get
            {
                return m_peaks;
            }
        }

        public bool CalcMaxPeak()
        {
            return CalcMaxPeak(m_traceData);
        }

        public bool CalcMaxPeakAll()
        {
            return CalcMaxPeakAll(m_traceData);
        }

        /// <summary>
        /// There is no null check here, and no threshold, LOFreq or index-window filter: only the
        /// listed peaks are compared.
        /// </summary>
        public bool CalcMaxPeak(IXYZData trace)
        {
            DoubleArray pYArray = trace.FindYArrayFromZIndex(m_currentZIndex);
            // Moves the current position to the first point of the slot before building the list,
            // because BuildPeakList centres on m_currentX. This changes the position seen by later
            // navigation calls.
            m_currentX = trace.X[0];
            m_currentY = pYArray[0];

            // The return value is not checked. In the base version a false return also sets
            // m_peaksLength to 0, leaving the result invalid.
            BuildPeakList(trace);

            m_pkResult.Y = double.MinValue;
            m_pkResult.Valid = false;

            for (int i = 0; i < m_peaksLength; i++)
            {
                int eachPkIdx = m_peaks[i];
                // The strict > keeps the first listed peak among equal maxima.
                if (pYArray[eachPkIdx] > m_pkResult.Y)
                {
                    m_pkResult.Y = pYArray[eachPkIdx];
                    m_pkResult.X = trace.X[eachPkIdx];
                    m_pkResult.Valid = true;
                }
            }

            return m_pkResult.Valid;
        }

        public bool CalcMaxPeakAll(IXYZData trace)
        {
            m_pkResult.Y = double.MinValue;
            m_pkResult.Valid = false;

            // Each slot becomes the current one in turn, and its list is rebuilt from its first
            // point. After the call, m_currentZIndex and m_currentX/Y refer to the last slot, not
            // to the winner's slot.
            for (int i = 0; i < trace.NumValidSlots; i++)
            {
                m_currentZIndex = i;
                DoubleArray pYArray = trace.FindYArrayFromZIndex(m_currentZIndex);
                m_currentX = trace.X[0];
                m_currentY = pYArray[0];

                BuildPeakList(trace);

                for (int j = 0; j < m_peaksLength; j++)
                {
                    int eachPkIdx = m_peaks[j];
                    if (pYArray[eachPkIdx] > m_pkResult.Y)
                    {
                        m_pkResult.Y = pYArray[eachPkIdx];
                        m_pkResult.X = trace.X[eachPkIdx];
                        m_pkResult.Valid = true;
                        // Z records which slot held the highest peak. With no valid slots, the
                        // result stays invalid.
                        m_pkResult.Z = i;
                    }
                }
            }

            return m_pkResult.Valid;
        }

        public bool PkToPk(out double minX, out double minY, out double maxX, out double maxY, IXYZData refTrace)
        {
            minX = maxX = minY = maxY = Double.NaN;

            // The minimum comes from m_traceData's current slot, while the maximum peak comes from
            // refTrace. Both calls write m_pkResult, so Results afterwards holds the maximum.
            CalcMin();
            if (!m_pkResult.Valid)
            {
                // On failure the outputs not yet filled stay NaN. If only the max search fails,
                // minX and minY keep the minimum already found.
                return false;
            }
            minX = m_pkResult.X;
            minY = m_pkResult.Y;

            // CalcMaxPeak moves the current position to refTrace's first point as a side effect.
            CalcMaxPeak(refTrace);
            if (!m_pkResult.Valid)
            {
                return false;
            }
            maxX = m_pkResult.X;
            maxY = m_pkResult.Y;

            return true;
        }

        public void DumpTraceContents()
        {
            // Writes a file named TraceDump.txt in the process's current directory. StreamWriter
            // replaces any existing file with that name. The file has one line per point of the
            // current slot.
            using (StreamWriter sw = new StreamWriter("TraceDump.txt"))
            {
                DoubleArray pYArray = m_traceData.FindYArrayFromZIndex(this.CurrentPosZIndex);

                sw.WriteLine("Trace buffer contents ");
                sw.WriteLine("---------------------");
                for (int i = 0; i < m_traceData.NumPoints; i++)
                {
                    string result = "Bkt " + i + "   Y = " + pYArray[i];
                    sw.WriteLine(result);
                }
            }
        }

        /// <summary>
        /// The base version leaves the list untouched, and the delta variant below does the same.
        /// </summary>
        public virtual void GetPeaksXYList(List<XYPair> peaks)
        {

        }

        public virtual void GetPeaksXYDeltaList(List<XYPair> peaks, List<XYPair> deltas, Limit limit)
        {

        }

        public IXYZData TargetTrace
        {
            get
            {
                return m_traceData;
            }
            set
            {
                m_traceData = value;
            }
        }

        /// <summary>
        /// The current X, Y and slot index together form the anchor for every navigation search.
        /// CalcMaxPeak and CalcMaxPeakAll overwrite them.
        /// </summary>
        public double CurrentPosX
        {
            get
            {
                return m_currentX;
            }
            set
            {
                if (value != m_currentX)
                {
                    m_currentX = value;
                }
            }
        }

        public double CurrentPosY
        {
            get
            {
                return m_currentY;
            }
            set
            {
                if (m_currentY != value)
                {
                    m_currentY = value;
                }
            }
        }

        public int CurrentPosZIndex
        {
            get
            {
                return m_currentZIndex;
            }
            set
            {
                if (m_currentZIndex != value)
                {
                    m_currentZIndex = value;
                }
            }
        }

        public virtual bool BuildPeakList()
        {
            return BuildPeakList(m_traceData);
        }

        /// <summary>
        /// FindIFromVal maps m_currentX to a trace index, and a negative result means the trace has
        /// no index for it. In that case the list is cleared and false is returned. Otherwise the
        /// base version returns true and leaves m_peaks and m_peaksLength as they were.
        /// </summary>
        protected virtual bool BuildPeakList(IXYZData trace)
        {
            // find center of the peaks search range
            int centerIdx = trace.FindIFromVal(m_currentX);
            if (centerIdx < 0)
            {
                m_peaks = new int[0];
                m_peaksLength = 0;
                return false;
            }

            return true;
        }

        public double Threshold
        {
            get
            {
                // When disabled, returns double.MinValue, so a > comparison against it admits
                // every finite value. This class's own searches do not read Threshold:
                // CalcMax(double) takes its threshold as an argument.
                if (UseThreshold)
                {
                    return m_threshold;
                }
                return double.MinValue;
            }
            set
            {
                m_threshold = value;
            }
        }

        /// <summary>
        /// This will be set to zero if Excursion Use = 0
        /// </summary>
        public double Excursion
        {
            get
            {
                // Returns 0 when UseExcursion is false. Nothing in this class reads Excursion,
                // RLOffset or ExtGain.
                if (UseExcursion)
                {
                    return m_excursion;
                }
                return 0;
            }
            set
            {
                m_excursion = value;
            }
        }

        public double RLOffset
        {
            get
            {
                return m_rlOffset;
            }
            set
            {
                m_rlOffset = value;
            }
        }

        public double ExtGain
        {
            get
            {
                return m_extGain;
            }
            set
            {
                m_extGain = value;
            }
        }

        public bool EnableLoExclude
        {
            get
            {
                return m_bEnableLoExclude;
            }
            set
            {
                m_bEnableLoExclude = value;
            }
        }

        /// <summary>
        /// The code for LO Exclusion is here.
        /// </summary>
        public double LOFreq
        {
            get
            {
                // A missing trace or one with a single point gives 0.0, so no point is excluded
                // and the divisor below never sees zero points.
                if (m_traceData == null)
                {
                    return 0.0;
                }
                if (m_traceData.NumPoints <= 1)
                {
                    return 0.0;
                }

                if (EnableLoExclude == true)
                {
                    ISpectrum spectrum = (ISpectrum)m_traceData;
                    // The bound is 2.5 × Rbw + 0.1% of Span + two point spacings. With Rbw 1000,
                    // Span 1e6 and 1001 points, the result is 2500 + 1000 + 2 × 1000 = 5500, and
                    // CalcMax ignores every point whose Freq is at or below that value.
                    return (2.5 * spectrum.Rbw) +
                            (0.001 * spectrum.Span) +
                            (2 * (spectrum.Span / Math.Max(1.0, m_traceData.NumPoints - 1)));
                }
                else
                {
                    return 0.0;
                }
            }
        }

        public int StartIndex
        {
            get
            {
                return m_startIndex;
            }
            set
            {
                m_startIndex = value;
            }
        }

        public int StopIndex
        {
            get
            {
                return m_stopIndex;
            }
            set
            {
                m_stopIndex = value;
            }
        }

        /// <summary>
        /// True if the peak search should ignore indexes before StartIndex and after StopIndex
        /// </summary>
        public bool HasLimit
        {
            // Only CalcMin, CalcMax and CalcMaxAll consult this flag. Peak-list navigation ignores
            // the index window.
            get
            {
                return m_hasLimit;
            }
            set
            {
                m_hasLimit = value;
            }
        }

        /// <summary>
        /// FindSignal is for the MDS Find Signal and the Fine Tune features. 
        /// </summary>
        public virtual int FindSignal(double xTol, double yTol, double xRef, double yRef)
        {
            return -1;
        }

        public virtual int FindSignal(double xRef, double yRef)
        {
            return -1;
        }
    }
}
