/*
 * Folds a stream of input bins into a fixed-length trace buffer. Each output bucket combines
 * BinsPerBucket input bins, possibly a fractional number, using the detector from the setup:
 * maximum, minimum, a power-domain average or the last sample. Setup must run first, because
 * Reset, Merge and the bucket seeding all read the stored setup. Merge is called once per chunk of
 * input. A partial bucket and its remaining bin budget carry over between calls, and UpdatedStart
 * and UpdatedEnd report the range just written. Repeated chunks rewind to their starting bucket
 * and reseed buckets from values already in the trace.
 */
using System;
using Agilent.SA.Types;

namespace Agilent.SA.GPSA
{
    public class RtsaBucketMerge
    {
        /// <summary>
        /// Bin budget still owed to the bucket being filled; it counts down from BinsPerBucket, and
        /// the bucket is output once it reaches zero or below.
        /// </summary>
        private double m_remainingBins;
        /// <summary>
        /// Budget saved at the start of the last non-repeated Merge, and restored when a repeated
        /// chunk replays from that point.
        /// </summary>
        private double m_remainingLastStart;
        private RtsaSweptDensitySetup m_spec;
        private int m_firstBucket;
        private int m_lastFullBucket;
        /// <summary>
        /// Accumulator for the open bucket: a running max or min in trace units, or a weighted
        /// linear sum for Average.
        /// </summary>
        private double m_workingBucket = 0;
        private double[] m_traceBuf;


        public void Setup(RtsaSweptDensitySetup spec)
        {
            m_spec = spec;
            m_remainingBins = spec.BinsPerBucket;
            m_firstBucket = -1;
            m_lastFullBucket = -1;
            // The buffer only grows, so a smaller DataAmount reuses the old array and leaves
            // earlier values past the new length.
            if (m_traceBuf == null || m_traceBuf.Length < spec.Config.DataAmount)
            {
                m_traceBuf = new double[spec.Config.DataAmount];
            }
        }

        public int UpdatedStart
        {
            get
            {
                return m_firstBucket;
            }
        }

        /// <summary>
        /// This is the index of the last bin which is full; usefull for repeated partial sweeps in which
        /// part of the data vector is to be replaced.
        /// </summary>
        public int UpdatedEnd
        {
            get
            {
                return m_lastFullBucket;
            }
        }

        public double[] Trace
        {
            get { return m_traceBuf; }
        }

        public void Reset()
        {
            m_lastFullBucket = -1;
            m_firstBucket = -1;
            m_remainingBins = m_spec.BinsPerBucket;
        }

        public int Merge(double[] inBins, int inStart, int inAmount, int currentX, bool repeatedChunk)
        {
            // Decided before the repeated-chunk rewind below. When true, the open-bucket state is
            // put back after the loop, so this call leaves no partial carry-over.
            bool repeatedBucket = currentX <= m_lastFullBucket;
            double savemRemainingBins = m_remainingBins;
            double saveWorkingBucket = m_workingBucket;
            int inEnd = inStart + inAmount;
            Detector curDet = m_spec.Config.Detector1;
            // A repeated chunk restarts right after bucket currentX-1, with the budget it had when
            // that chunk was first merged.
            if (repeatedChunk)
            {
                m_lastFullBucket = currentX - 1;
                m_remainingBins = m_remainingLastStart;
            }
            else
            {
                m_remainingLastStart = m_remainingBins;
            }
            // Only the first chunk seeds the accumulator; later chunks continue the bucket left
            // open by the previous call.
            if (currentX == 0)
            {
                InitWorkingBucket(repeatedChunk, curDet);
            }
            for (int i = inStart; i < inEnd; i++)
            {
                // Weight of this bin: 1 while at least a full bin is owed, otherwise the leftover
                // fraction. With BinsPerBucket 2.5 the weights run 1, 1, 0.5, and then the bucket
                // closes.
                double scaleFactor = Math.Min(1, m_remainingBins);
                double v = inBins[i];
                switch (curDet)
                {
                    case Detector.PosPeak:
                        m_workingBucket = Math.Max(m_workingBucket, v);
                        break;
                    case Detector.NegPeak:
                        m_workingBucket = Math.Min(m_workingBucket, v);
                        break;
                    case Detector.Average:
                        // Average sums linear amplitudes, 10^(v/20), so a value of 20 contributes
                        // 10 times its weight.
                        m_workingBucket += scaleFactor * Math.Pow(10, v/20);
                        break;
                    default:
                        m_workingBucket = v;
                        break;
                }
                m_remainingBins -= scaleFactor;
                if (m_remainingBins <= 0)
                {
                    if (curDet == Detector.Average)
                    {
                        // Converts back to dB after dividing the weighted sum by BinsPerBucket,
                        // which equals the total weight of a completed bucket.
                        m_workingBucket = 20 * Math.Log10(m_workingBucket/m_spec.BinsPerBucket);
                    }
                    m_lastFullBucket += 1;
                    m_traceBuf[m_lastFullBucket] = m_workingBucket;
                    m_remainingBins = m_spec.BinsPerBucket;
                    InitWorkingBucket(repeatedChunk, curDet);
                }
            }

            if (repeatedBucket)
            {
                m_workingBucket = saveWorkingBucket;
                m_remainingBins = savemRemainingBins;
            }

            m_firstBucket = currentX;
            return m_lastFullBucket;
        }

        /// <summary>
        /// Seeds the accumulator for the next bucket. For a repeated chunk it takes the value
        /// already stored in the trace, converted to linear for Average, and leaves the accumulator
        /// unchanged past the last trace slot. Otherwise it starts at -1000 for PosPeak, 1000 for
        /// NegPeak and 0 for the rest.
        /// </summary>
        private void InitWorkingBucket(bool repeatedChunk, Detector det)
        {
            if (repeatedChunk)
            {
                if (m_lastFullBucket < m_spec.Config.DataAmount - 1)
                {
                    m_workingBucket = m_traceBuf[m_lastFullBucket + 1];
                    if (det == Detector.Average)
                    {
                        m_workingBucket = Math.Pow(10, m_workingBucket / 20);
                    }
                }                
            }
            else
            {
                if (det == Detector.PosPeak)
                {
                    m_workingBucket = -1000;
                }
                else if (det == Detector.NegPeak)
                {
                    m_workingBucket = 1000;
                }
                else
                {
                    m_workingBucket = 0;
                }
            }
        }
    }
}
