/*
 * Writes columns of hit counts into the histogram's density and brightness maps. It either maps
 * one source column to each map column, or, when BinsPerBucket is not 1, sums several possibly
 * fractional source columns into one output column. A written cell's density is its hit count
 * times a rescale factor, capped at maxDensity. Its brightness follows the persistence mode chosen
 * from persistTime: infinite keeps the highest density, zero overwrites on every update, and any
 * other value counts brightness down by elapsed time. Setup must come before Merge or Reset, and
 * the working state carries an open output column across Merge calls.
 */
using System;
using System.Diagnostics;
using Agilent.Common.MemoryManager;
using Agilent.SA.Utils;

namespace Agilent.SA.GPSA
{
    public class RtsaDensityMerge
    {
        private RtsaHistogram m_map;
        /// <summary>
        /// Per-row weighted hit sum for the output column being built, sized to the histogram
        /// height.
        /// </summary>
        private double[] m_workingBucket;
        private Int32[] m_workingBucketHits;
        /// <summary>
        /// Total weight times maxHits accumulated in the open column; it is the denominator for
        /// that column's rescale.
        /// </summary>
        private double m_workingHits;
        private double m_remainingBins;
        private int m_lastFullBucket = -1;
        /// <summary>
        /// Snapshot of the working state, taken and restored by Merge when retainState is set.
        /// </summary>
        private double[] m_workingBucketSaved;
        private Int32[] m_workingBucketHitsSaved;
        private int m_lastFullBucketSaved;
        private double m_workingHitsSaved;
        private double m_remainingBinsSaved;
        private RtsaSweptDensitySetup m_spec;
        private TraceSwitch m_debug;

        public RtsaDensityMerge()
        {
            m_workingBucket = new double[0];
            m_workingBucketHits = new Int32[0];
            m_debug = new TraceSwitch("RtsaDensityMerge", "RTSA data merger");
            m_debug.Level = TraceLevel.Verbose;
        }

        public void Setup(RtsaResults results, RtsaSweptDensitySetup spec)
        {
            m_map = results.Histogram;
            m_spec = spec;

            // The arrays only grow. The saved copies are allocated alongside them, so the CopyTo
            // calls in Merge see the same lengths on both sides.
            if (m_workingBucket.Length < m_map.Height)
            {
                m_workingBucket = new double[m_map.Height];
                m_workingBucketSaved = new double[m_map.Height];
                m_workingBucketHits = new Int32[m_map.Height];
                m_workingBucketHitsSaved = new Int32[m_map.Height];
            }

            Reset();
        }

        public void Reset()
        {
            // Clears only the sums; the integer hit array is rewritten from the sums before each
            // use.
            for (int i = 0; i < m_workingBucket.Length; i++)
            {
                m_workingBucket[i] = 0;
            }

            m_workingHits = 0;
            m_lastFullBucket = -1;
            m_remainingBins = m_spec.BinsPerBucket;
        }

        public int Merge(Int32[] src, int srcStart, int srcWidth, Int32 maxHits, Int32 maxDensity, float persistTime, 
            float elapsed, bool retainState)
        {
            // Single-bin buckets skip accumulation: each map column comes straight from the
            // source, and the whole width is reported as written.
            if (m_spec.BinsPerBucket == 1)
            {
                SimpleMerge(src, srcStart, srcWidth, maxHits, maxDensity, persistTime, elapsed);
                return m_map.Width;
            }

            int h = m_map.Height;
            int w = m_map.Width;

            ArraySegmentEx<float> densMapEx = m_map.DensityMap;
            ArraySegmentEx<float> brightMapEx = m_map.BrightMap;

            float[] densArr = densMapEx.InnerArray();
            int densOffs = densMapEx.InnerLowerBound;
            float[] brightArr = brightMapEx.InnerArray();
            int brightOffs = brightMapEx.InnerLowerBound;

            // Picks the persistence routine once per call; all three share the MergeRun signature.
            MergeRun merger;
            if (float.IsInfinity(persistTime))
            {
                merger = MergeRunInfinite;
            }
            else if (persistTime == 0)
            {
                merger = MergeRunZero;
            }
            else
            {
                merger = MergeRunGeneral;
            }

            // With retainState the call still writes every completed column to the map, but its
            // accumulation state is rolled back afterward. The next call therefore resumes as if
            // this one had not run.
            if (retainState)
            {
                m_workingBucketHits.CopyTo(m_workingBucketHitsSaved, 0);
                m_workingBucket.CopyTo(m_workingBucketSaved, 0);
                m_lastFullBucketSaved = m_lastFullBucket;
                m_workingHitsSaved = m_workingHits;
                m_remainingBinsSaved = m_remainingBins;
            }

            for (int i = 0; i < srcWidth; i++)
            {
                // Fractional weighting: with BinsPerBucket 2, two columns each weigh 1 and the
                // column closes after the second one.
                double scaleFactor = Math.Min(1.0, m_remainingBins);
                m_workingHits += scaleFactor * maxHits;

                for (int j = 0; j < h; j++)
                {
                    // Source rows are read using the map width as the row stride.
                    int v = src[srcStart + i + j * w];
                    m_workingBucket[j] += scaleFactor * v;
                }

                m_remainingBins -= scaleFactor;

                if (m_remainingBins <= 0)
                {
                    for (int j = 0; j < h; j++)
                    {
                        // Rounds each weighted sum up to a whole hit count, so 79.5 becomes 80.
                        m_workingBucketHits[j] = (Int32)Math.Ceiling(m_workingBucket[j]);
                    }

                    // With maxHits 100 and two full-weight columns, m_workingHits is 200, so 80
                    // hits give a density of 0.4 before the maxDensity cap.
                    float rescaler = (float)(1.0 / m_workingHits);

                    // Passes the accumulated column as a one-wide source (stride 1, offset 0) and
                    // targets the map column after the last completed one.
                    merger(m_workingBucketHits, 0, 1, maxDensity, h, w, 
                        0, m_lastFullBucket + 1, rescaler, 
                        densArr, densOffs, brightArr, brightOffs, elapsed, persistTime);

                    for (int j = 0; j < m_workingBucket.Length; j++)
                    {
                        m_workingBucket[j] = 0;
                    }

                    m_remainingBins = m_spec.BinsPerBucket;
                    m_workingHits = 0;
                    m_lastFullBucket += 1;
                }
            }

            // Captured before any rollback, so the caller still learns the index of the last
            // column completed by this call.
            int nextX = m_lastFullBucket;

            if (retainState)
            {
                m_workingBucketHitsSaved.CopyTo(m_workingBucketHits, 0);
                m_workingBucketSaved.CopyTo(m_workingBucket, 0);
                m_lastFullBucket = m_lastFullBucketSaved;
                m_workingHits = m_workingHitsSaved;
                m_remainingBins = m_remainingBinsSaved;
            }

            return nextX;
        }

        /// <summary>
        /// One-to-one variant: map column i reads source column srcStart + start + i, and srcWidth
        /// is both the row stride and the source width.
        /// </summary>
        public void SimpleMerge(Int32[] src, int srcStart, int srcWidth, Int32 maxHits, Int32 maxDensity, float persistTime, 
            float elapsed)
        {
            // Scales hit counts so that a cell hit on all maxHits acquisitions has density 1.
            float rescale = 1.0f / maxHits;

            ArraySegmentEx<float> densMapEx = m_map.DensityMap;
            ArraySegmentEx<float> brightMapEx = m_map.BrightMap;

            float[] densArr = densMapEx.InnerArray();
            int densOffs = densMapEx.InnerLowerBound;
            float[] brightArr = brightMapEx.InnerArray();
            int brightOffs = brightMapEx.InnerLowerBound;

            int w = m_map.Width;
            int h = m_map.Height;

            // Centres the map in a wider source by skipping equal margins; srcWidth 1001 and width
            // 801 give start 100.
            int start = (srcWidth - w) / 2;
            if (float.IsInfinity(persistTime))
            {
                for (int i = 0; i < w; i++)
                {
                    int destx = i;
                    MergeRunInfinite(src, srcStart + i, srcWidth, maxDensity, 
                        h, w, start, destx, rescale, densArr, densOffs, brightArr, brightOffs);
                }
            }
            else if (persistTime == 0.0f)
            {
                for (int i = 0; i < w; i++)
                {
                    int destx = i;
                    MergeRunZero(src, srcStart + i, srcWidth, maxDensity, h, w, start, destx, rescale, densArr, densOffs, brightArr, brightOffs);
                }
            }
            else
            {
                for (int i = 0; i < w; i++)
                {
                    int destx = i;
                    MergeRunGeneral(src, srcStart + i, srcWidth, maxDensity, h, w, start, destx, rescale, densArr, densOffs,
                        brightArr, brightOffs, elapsed, persistTime);
                }
            }
        }

        /// <summary>
        /// Timed persistence. A hit cell takes the new density and a brightness of persistTime. A
        /// lit cell with no hit loses elapsed from its brightness, and when that drops below zero
        /// both brightness and density are cleared. With persistTime 2 and elapsed 0.75, an idle
        /// cell goes 1.25, 0.5, then cleared. Rows are handled in start-to-end batches, and each
        /// batch writes only its own rows' cells.
        /// </summary>
        private void MergeRunGeneral(Int32[] src, int srcStart, int srcWidth, int maxDensity, int height, int width, int incomingOffset, int destX, 
            float scaling, float[] densArr, int densOffs, float[] brightArr, int brightOffs, float elapsed, float persistTime)
        {
            ParallelBatch.For(0, height, 
                delegate(int start, int end)
                {
                    // incomingOffset shifts the source column. Source row j sits j*srcWidth
                    // further on, and map row j sits j*width further on.
                    int si = srcStart + incomingOffset;
                    int xi = start * width + destX;
                    for (int j = start; j < end; j++)
                    {
                        float value = src[si + j * srcWidth];
                        // A cell with no hit keeps its density while its brightness lasts; cells
                        // already at brightness 0 are skipped.
                        if (value != 0)
                        {
                            float ds = Math.Min(maxDensity, value * scaling);
                            densArr[xi + densOffs] = ds;
                            brightArr[xi + brightOffs] = persistTime;
                        }
                        else
                        {
                            float bright = brightArr[xi + brightOffs];
                            if (bright != 0)
                            {
                                bright -= elapsed;
                                if (bright < 0)
                                {
                                    bright = 0;
                                    densArr[xi + densOffs] = 0;
                                }
                                brightArr[xi + brightOffs] = bright;
                            }
                            
                        }
                        xi += width;
                    }
                }
                );
        }

        /// <summary>
        /// No persistence: every cell in the column is overwritten with the new density, which may
        /// be zero, and brightness 1. The trailing defaults let SimpleMerge call it without elapsed
        /// or persistTime while it still fits MergeRun.
        /// </summary>
        private void MergeRunZero(Int32[] src, int srcStart, int srcWidth, int maxDensity, int height, int width, int incomingOffset, int destX, 
            float scaling, float[] densArr, int densOffs, float[] brightArr, int brightOffs, float elapsed = 0, float persistTime = 0)
        {
            ParallelBatch.For(0, height, 
                delegate(int start, int end)
                {
                    int si = srcStart + incomingOffset;
                    int xi = start * width + destX;
                    for (int j = start; j < end; j++)
                    {
                        float value = src[si + j * srcWidth];
                        float ds = Math.Min(maxDensity, value * scaling);
                        densArr[xi + densOffs] = ds;
                        brightArr[xi + brightOffs] = 1;
                        xi += width;
                    }
                }
                );
        }

        /// <summary>
        /// Infinite persistence: cells with no hit are left untouched, and hit cells keep the
        /// larger of their old and new density.
        /// </summary>
        private void MergeRunInfinite(Int32[] src, int srcStart, int srcWidth, int maxDensity, int height, int width, 
            int incomingOffset, int destX, float scaling, float[] densArr, int densOffs, float[] brightArr, int brightOffs, float elapsed = 0, 
            float persistTime = float.PositiveInfinity)
        {
            ParallelBatch.For(0, height, 
                delegate(int start, int end)
                {
                    int si = srcStart + incomingOffset;
                    int xi = start * width + destX;
                    for (int j = start; j < end; j++)
                    {
                        float value = src[si + j * srcWidth];
                        // xi must still advance before skipping, or later rows would write into
                        // the cell one row above their own.
                        if (value == 0)
                        {
                            xi += width;
                            continue;
                        }
                        float ds = Math.Min(maxDensity, value * scaling);
                        float previousDs = densArr[xi + densOffs];
                        densArr[xi + densOffs] = Math.Max(previousDs, ds);
                        brightArr[xi + brightOffs] = 1;
                        xi += width;
                    }
                }
                );
        }

        /// <summary>
        /// Shared signature, so Merge can choose a persistence routine once and call it for each
        /// completed column.
        /// </summary>
        private delegate void MergeRun(Int32[] src, int srcStart, int srcWidth, int maxDensity, int height, int width, 
            int incomingOffset, int destX, float scaling, 
            float[] densArr, int densOffs, float[] brightArr, int brightOffs, float elapsed, float persistTime);        
    }
}
