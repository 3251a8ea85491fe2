using System;
using Agilent.SA.Types;
using System.Collections.Generic;
using Agilent.Common.MemoryManager;

namespace Agilent.SA.GPSA
{
    [Serializable]
    public class FftPeakFix
    {
        private double m_binNo;
        private double m_nbuck;
        private double m_npk;
        private double m_siglockAmpl;
        private double m_nl;
        private double m_nr;
        private int m_chunk;
        private int m_firstBuck;
        private int m_lastBuck;

        private Action m_action;
        private ArraySegmentEx<float> m_bins;
        private int m_traceNum;
        private double[] m_buckets;
        private int m_bucketsLen;

        private bool[ /* simultaneaous traces */][/* nbuckets */] m_peakWritten;

        private FftSweepSpec m_spec;

        public FftPeakFix()
        {
            // A placeholder of one trace by 1001 buckets, so the first NewSweepSetup has something
            // to compare.
            m_peakWritten = new bool[1][] { new bool[1001] };
        }

        public void NewSweepSetup(FftSweepSpec spec, int simultaneousTraces)
        {
            m_spec = spec;
            // Arrays are reallocated only when the trace count or the first trace's length
            // differs. They are cleared on every sweep either way.
            if (m_peakWritten.Length != simultaneousTraces || m_peakWritten[0].Length != m_spec.nbuckets)
            {
                m_peakWritten = new bool[simultaneousTraces][];
                for (int i = 0; i < simultaneousTraces; i++)
                {
                    m_peakWritten[i] = new bool[spec.nbuckets];
                }
            }

            for (int t = 0; t < simultaneousTraces; t++)
            {
                for (int b = 0; b < spec.nbuckets; b++)
                {
                    m_peakWritten[t][b] = false;
                }
            }
        }

        public void Execute(ArraySegmentEx<float> bins, double[] destBuckets, int destBucketsLen, Detector det, List<Tuple<float, float>> siglocks, int chunk, int traceNum)
        {
            Detector testDet = det;
            // When a bucket spans less than one bin, Average is handled as Sample.
            if (testDet == Detector.Average)
            {
                if (m_spec.binsPerBucket < 1.0)
                {
                    testDet = Detector.Sample;
                }
            }

            m_action = null;
            switch (testDet)
            {
                case Detector.Sample: m_action = SampleOverwrite; break;
                case Detector.PositivePeak: m_action = PeakOverwrite; break;
                case Detector.Norm: m_action = RosenfellOverwrite; break;
            }
            // Other detectors leave the buckets untouched.
            if (m_action == null)
            {
                return;
            }
            m_bins = bins;
            m_buckets = destBuckets;
            m_bucketsLen = destBucketsLen;
            m_traceNum = traceNum;
            m_chunk = chunk;
            // Locks are applied in list order. Results depend on that order, and the shared fields
            // make this method non-reentrant.
            siglocks.ForEach(Process);
        }

        private void Process(Tuple<float, float> siglock )
        {
            m_binNo = siglock.Item1;

            // Consider only bins that are on screen.
            // 
            double imin = m_spec.ilower - m_binNo;
            double imax = m_binNo - m_spec.iupper;

            // A lock more than one bin beyond [ilower, iupper] is skipped.
            if (imin > 1 || imax > 1)
            {
                return;
            }

            m_nbuck = m_bucketsLen;

            // These formulae must compute exactly what the main algorithm is doing,
            // otherwise there's no point in doing any of this.
            // The main algorithm also does a max(1, ...) on its same c.
            double c = Math.Max(1, m_nbuck - 1);
            double imid = m_spec.imid;
            double cf = m_spec.fftPerSpan;
            double bw = m_spec.binWidth;
            double chunkF = m_chunk - 0.5;
            double scv = m_spec.span;
            // Bucket position of the signal-lock bin: an offset for the chunk plus the bin's
            // distance from imid, scaled by c/span buckets per unit of frequency. m_nl and m_nr
            // apply the same mapping to the neighbour bins that GetParabolicParms uses.
            m_npk = -0.5 + (m_nbuck * chunkF / cf) + (c / scv) * (m_binNo - imid) * bw;
            // The 0.1 offsets keep both neighbours strictly off the peak. For example, binNo 10.0
            // gives bins 9 and 11, and binNo 10.5 gives bins 10 and 11.
            m_nl  = -0.5 + (m_nbuck * chunkF / cf) + (c / scv) * (Math.Floor(m_binNo - 0.1) - imid) * bw;
            m_nr  = -0.5 + (m_nbuck * chunkF / cf) + (c / scv) * (Math.Floor(m_binNo + 1.1) - imid) * bw;

            // Only buckets lying between the two neighbour positions are touched. The int cast
            // truncates toward zero, so an m_nr just below zero still gives bucket 0.
            m_firstBuck = (int)Math.Ceiling(m_nl);
            m_lastBuck = (int)m_nr;

            // && binds tighter than ||, so the last test rejects ranges that lie wholly left of
            // bucket 0.
            if (m_firstBuck >= m_bucketsLen || m_lastBuck < 0 || m_nl < 0 && m_nr < 0)
            {
                return;
            }


            // Clip the bucket range to the trace.
            if (m_lastBuck >= m_bucketsLen)
            {
                m_lastBuck = m_bucketsLen - 1;
            }
            if (m_firstBuck < 0)
            {
                m_firstBuck = 0;
            }

            m_siglockAmpl = siglock.Item2;
            m_action();

        }



        // "OW" stands for "overwrite". It's a somewhat problematic algorithm
        // that's highly sensitive to differences in relative x coordinates (bins)
        // and/or the deviations in the order the points are considered.
        //
        public void SampleOverwrite()
        {
            // The max point of the signal summit is not also
            // necessarily a bin representing a data point,
            // so use an idealized parabola to represent it.
            double a;
            double b;
            double c;

            bool fine = GetParabolicParms(out a, out b, out c);
            if(!fine)
                return;



            for(int i = m_firstBuck; i <= m_lastBuck; ++i)
            {
                // Unlike PeakOverwrite, this evaluates at the bucket index itself.
                m_buckets[i] = a * i * i + b * i + c;
            }
        }

        /// <summary>
        /// Overwrites the peak bucket and its neighbours with the signal lock amplitude and a fitted parabola.
        /// </summary>
        public void PeakOverwrite()
        {
            // m_firstBuck to m_npk gets ovewritten, but only if the signal maximum
            // is further forward in time than any other signal.
            // m_npk to m_lastBuck gets conditionally overwritten if we know the
            // span is more than an FFT wide.
            //


            double a;
            double b;
            double c;

            bool fine = GetParabolicParms(out a, out b, out c);
            if (!fine)
                return;


            int max_buck = (int)(m_npk + 0.5);

            bool overwriteNeeded = false;


            int tCheck = m_peakWritten[m_traceNum].Length;

            if (max_buck >= 0 && max_buck < tCheck)
            {
                if (!m_peakWritten[m_traceNum][max_buck])
                {
                    // This is an unconditional write, but the max native buck
                    // can still somthing get overwritten. 
                    if (m_siglockAmpl >= m_buckets[max_buck] - 1.0)
                    {
                        m_buckets[max_buck] = m_siglockAmpl;
                        overwriteNeeded = true;
                    }
                    // The flag is set even when nothing was written, so later locks in this bucket
                    // must exceed it strictly.
                    m_peakWritten[m_traceNum][max_buck] = true;
                }
                else if (m_siglockAmpl > m_buckets[max_buck])
                {
                    // Not the first time at the rodeo.
                    m_buckets[max_buck] = m_siglockAmpl;
                    overwriteNeeded = true;
                }
            }

            if (!overwriteNeeded)
            {
                return;
            }

            // This excludes max_buck. For npk 7.3, the peak is bucket 7, the left side ends at 6
            // and the right side starts at 8.
            int lastbp = (int)Math.Floor(m_npk - 0.5);
            if (lastbp >= m_bucketsLen)
            {
                lastbp = m_bucketsLen - 1;
            }

            // Left buckets take the parabola at their right edge and right buckets at their left
            // edge. Each uses the edge nearer the peak.
            for (int j = m_firstBuck; j <= lastbp; ++j)
            {
                double x = j + 0.5;
                double y = a * x * x + b * x + c;
                m_buckets[j] = y;
            }

            int firstbp = (int)(m_npk + 1.5);
            if (firstbp < 0)
            {
                firstbp = 0;
            }
            for (int j = firstbp; j <= m_lastBuck; ++j)
            {
                double x = j - 0.5;
                double y = a * x * x + b * x + c;
                m_buckets[j] = y;
            }
        }

        public void RosenfellOverwrite()
        {
            // The limit is 0.355 of the bucket spacing. With span 1000 and 1001 buckets it is
            // 0.355.
            double rbwLimit = 0.355 * m_spec.span / (m_spec.nbuckets - 1);
            if (m_spec.rbw >= rbwLimit)
            {
                PeakOverwrite();
                return;
            }

            int max_buck = (int)(m_npk + 0.5);

            int firstPeak;
            // Norm alternates bucket parity. When nbuckets % 4 == 3 the parity flips. With 1001
            // buckets firstPeak is 0, so a lock in bucket 5 goes to 6.
            if (m_spec.nbuckets % 4 == 3)
            {
                firstPeak = 1;
            }
            else
            {
                firstPeak = 0;
            }

            bool peak = ((max_buck + firstPeak) & 1) == 1;

            int n = max_buck;
            if (peak)
            {
                n++;
            }
            // This clamps only the top end to the last tracked bucket.
            n = Math.Min(m_peakWritten[m_traceNum].Length - 1, n);

            // A signal lock point could cover a bucket other than the one
            // it's supposed to, relative to other signal in that bucket, but
            // it's adamantly needing to be displayed in a specific bucket.
            //
            if (!m_peakWritten[m_traceNum][n])
            {
                if (m_siglockAmpl >= m_buckets[n] - 1.0)
                {
                    m_buckets[n] = m_siglockAmpl;
                }
                m_peakWritten[m_traceNum][n] = true;
            }
            else
            {
                m_buckets[n] = Math.Max(m_buckets[n], m_siglockAmpl);
            }
        }


        private bool GetParabolicParms(out double a, out double b, out double c)
        {
            int binbelow = (int)Math.Floor(m_binNo - 0.1);
            int binabove = (int)Math.Floor(m_binNo + 1.1);
            // binbelow and binabove must index into m_bins.
            double ib = m_bins[binbelow];
            double ipk = m_siglockAmpl;
            double ia = m_bins[binabove];
            double nbc = m_nl;
            double nac = m_nr;
            double npk = m_npk;

            double nb2 = nbc * nbc;
            double ns2 = npk * npk;
            double na2 = nac * nac;

            double denom = nbc * (ns2 - na2) + npk * (na2 - nb2) + nac * (nb2 - ns2);

            // If some of the bucket positions are equal, the formula above
            // degenerates, so report the fit as unusable.
            if (denom == 0)
            {
                a = b = c = double.PositiveInfinity;
                return false;
            }

            b = (ib * (ns2 - na2) + ipk * (na2 - nb2) + ia * (nb2 - ns2)) / denom;
            a = (ib - ipk + b * (npk - nbc)) / (nb2 - ns2);
            c = ipk - a * ns2 - b * npk;
            return true;
        }
    }
}
