/*
 * Finds peaks in a float bin array over the range the FftSweepSpec gives and reports each as a
 * (fractional bin position, amplitude) pair. GenerateSiglocks splits the range into contiguous
 * slices, one per TaskSpec, and runs HandleSegment on them in parallel. Each slice tests bins for
 * a local maximum and refines its position and amplitude with a cubic and a quadratic correction.
 * It then keeps only peaks whose neighbours match a fitted shape, compared after FastDelogAppx
 * converts them. Results go to a per-task list that is flushed under a lock into the shared
 * destination.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Agilent.Common.MemoryManager;

namespace Agilent.SA.GPSA
{
    public class SiglockFactory : ISiglockFactory
    {
        private const int CacheSize = 200;

        private static readonly long Double10CastToLong = BitConverter.DoubleToInt64Bits(10.0);

        /// <summary>
        /// Set so that FastDelogAppx(10.0) adds back PowApproxMagic and yields the bit pattern of
        /// 10.0, returning about 10.0.
        /// </summary>
        private static readonly long Pow10Presubtract = (Double10CastToLong - 4606921280493453312);

        private readonly int _threads;
        private TaskSpec[] _tasks;

        public SiglockFactory()
            : this(Environment.ProcessorCount)
        {
        }

        /// <summary>
        /// Each thread gets its own reusable TaskSpec and working list. numThreads must be at least
        /// 1, because GenerateSiglocks divides the bin count by it.
        /// </summary>
        public SiglockFactory(int numThreads)
        {
            _threads = numThreads;
            _tasks = new TaskSpec[numThreads];
            for(int i = 0;i < _tasks.Length;i++)
            {
                _tasks[i] = new TaskSpec()
                                {
                                    WorkingList = new List<Tuple<float, float>>(CacheSize)
                                };
            }
        }

        public void GenerateSiglocks(ArraySegmentEx<float> bins, FftSweepSpec spec, List<Tuple<float, float>> dest)
        {
            GenerateSiglocks(bins.InnerArray(), bins.InnerLowerBound, spec, dest);
        }

        public void GenerateSiglocks(float[] bins, int offset, FftSweepSpec spec, List<Tuple<float, float>> dest)
        {
            // The range runs from the truncated lower index to the rounded-up upper index, both
            // inclusive. For example, ilower 10 and iupper 20.3 give bins 10..21, 12 bins. With 4
            // threads that is 3 bins each: 10-12, 13-15, 16-18 and 19-21. If there are fewer bins
            // than threads, binsPerTask is 0, the earlier tasks get empty ranges, and the last
            // task takes the whole span.
            int lowerInc = (int)spec.ilower;
            int upperInc = (int)Math.Ceiling(spec.iupper);
            int totalCount = (upperInc - lowerInc) + 1;

            dest.Clear();
            int binsPerTask = totalCount/_threads;
            int curBin = lowerInc;
            for(int i = 0;i < _threads;i++)
            {
                var task = _tasks[i];
                task.Bins = bins;
                task.Spec = spec;
                task.BinOffset = offset;
                task.FirstBin = curBin;
                if(i == _threads - 1) //last
                {
                    task.LastBin = upperInc;
                }
                else
                {
                    task.LastBin = curBin + binsPerTask - 1;
                }
                task.DestinationList = dest;
                curBin = task.LastBin + 1;
            }
            // The TaskSpec objects are reused on every call, so calls on one instance must not
            // overlap. Tasks append to dest as they finish, so dest is not sorted by position.
            Parallel.ForEach(_tasks, HandleSegment);
        }

        protected unsafe static void HandleSegment(TaskSpec task)
        {
            FftSweepSpec spec = task.Spec;
            // The cast comes before the division so it is not integer division. For example,
            // inpLength 512 and fftLength 1024 give 0.5.
            float binWidth = ((float) spec.inpLength/spec.fftLength);
            int first = task.FirstBin;
            int last = task.LastBin;
            List<Tuple<float, float>> cache = task.WorkingList;
            float[] data = task.Bins;
            int offset = task.BinOffset;
            int upperBound = task.Bins.Length;
            fixed (float* realBins = data)
            {
                float constOne = binWidth*binWidth*-3.58f;
                int segStart = ((int) first) + offset;
                int segEnd = ((int) last) + offset;
                // With windowAlphaGauss 3.5 the bracket is 1 and the factor equals binWidth.
                // Larger alpha shrinks it by 0.132 per unit.
                float windowBWFactor = binWidth*
                     (1.0f - 0.132f*(((float) spec.windowAlphaGauss) - 3.5f));
                float sweepOverlapBwNorm32Sq = windowBWFactor*windowBWFactor;
                for(int i = segStart; i <= segEnd; i++)
                {
                    float pm1, p0, pp1;

                    if (i - 1 < 0 || i + 1 >= upperBound)
                        continue; // neighbours outside the array

                    pm1 = realBins[i - 1];
                    p0 = realBins[i];
                    pp1 = realBins[i + 1];

					// Ties are rejected on the left but allowed on the right, so on a flat top of
					// two equal bins only the left one counts. The wider checks below compare
					// against the inner neighbours, not p0.
					if (pm1 >= p0 || pp1 > p0)
						continue; // not a local max

                    float pm2, p1, pm3, p2;
                    pm2 = i - 2 >= 0 ? realBins[i - 2] : float.NegativeInfinity;
                    p1 = i + 2 < upperBound ? realBins[i + 2] : float.NegativeInfinity;
                    if (pm2 > pm1 || p1 > pp1)
                        continue; // not a local max

                    pm3 = i - 3 >= 0 ? realBins[i - 3] : float.NegativeInfinity;
                    p2 = i + 3 < upperBound ? realBins[i + 3] : float.NegativeInfinity;
                    if (pm3 > pm1 || p2 > pp1)
                        continue; // not a local max

                    //  peak found, now compute X offset

                    float denom = pp1 - pm1;
                    // The neighbour difference, scaled by the squared window factor, feeds a cubic
                    // for the sub-bin shift. The amplitude is then raised by a term in delta
                    // squared.
                    float xDelta = denom/sweepOverlapBwNorm32Sq;
                    float xDeltaCubed = xDelta*xDelta*xDelta;

                    float delta = (9.226e-08f - 1.336e-05f*sweepOverlapBwNorm32Sq)*xDeltaCubed
                                  + (0.0706f + -0.0027f*sweepOverlapBwNorm32Sq)*xDelta;

                    float amplitude = p0 + 3.553f*sweepOverlapBwNorm32Sq*(delta*delta);

                    // A shift of a whole bin or more is treated as no valid peak.
                    if (Math.Abs(delta) >= 1f)
                        continue;

                    // This is the tolerance. The summed absolute differences between the fitted
                    // curve and the actual neighbours, after both pass through FastDelogAppx, must
                    // stay below 0.408 times the converted amplitude.
                    float xDeltaAbs = 0.40800002f *FastDelogAppx(amplitude);

                    float tempPw = 0;
                    float m3 = -3.0f - delta;
                    float m2 = -2.0f - delta;
                    float m1 = -1.0f - delta;
                    float rPeakMinusEqn = p0 + constOne * m3 * m3;
                    float lPeakMinusEqn = p0 + constOne * m2 * m2;
                    float powCenterEqn = p0 + constOne * m1 * m1;
                    // The left neighbours count only when they lie at or beyond offset, so bins
                    // before the segment start add nothing to the error.
                    if (i - 3 >= offset) tempPw += Math.Abs(FastDelogAppx(rPeakMinusEqn) - FastDelogAppx(pm3));
                    if (i - 2 >= offset) tempPw += Math.Abs(FastDelogAppx(lPeakMinusEqn) - FastDelogAppx(pm2));
                    if (i - 1 >= offset) tempPw += Math.Abs(FastDelogAppx(powCenterEqn) - FastDelogAppx(pm1));
                    if (tempPw >= xDeltaAbs)
                        continue;


                    float lPeak0Eqn = 1 - delta;
                    float rPeak0Eqn = 2 - delta;
                    float tPeak0Eqn = 3 - delta;

                    float lPeak0MinusEqn = p0 + constOne * lPeak0Eqn * lPeak0Eqn;
                    float rPeak0MinusEqn = p0 + constOne * rPeak0Eqn * rPeak0Eqn;
                    float tPeak0MinusEqn = p0 + constOne * tPeak0Eqn * tPeak0Eqn;

                    int arrayIndex = i + 1;
                    if (arrayIndex < upperBound)
                        tempPw += Math.Abs(FastDelogAppx(lPeak0MinusEqn) - FastDelogAppx(pp1));

                    arrayIndex++;
                    if (arrayIndex < upperBound)
                        tempPw += Math.Abs(FastDelogAppx(rPeak0MinusEqn) - FastDelogAppx(p1));

                    arrayIndex++;
                    if (arrayIndex < upperBound)
                        tempPw += Math.Abs(FastDelogAppx(tPeak0MinusEqn) - FastDelogAppx(p2));
                    if (tempPw >= xDeltaAbs)
                        continue;

                    // The reported position is relative to offset, so bin offset+5 with delta 0.2
                    // is stored as 5.2.
                    cache.Add(new Tuple<float, float>(delta + (i - offset), amplitude));
                    if (cache.Count == CacheSize)
                    {
                        FlushCache(task, cache);
                    }
                }
            }
            FlushCache(task, cache);
        }

        /// <summary>
        /// Locking the shared list keeps parallel AddRange calls from interleaving. Clearing
        /// afterwards lets the task keep reusing its list.
        /// </summary>
        private static void FlushCache(TaskSpec task, List<Tuple<float, float>> cache)
        {
            lock (task.DestinationList)
            {
                task.DestinationList.AddRange(cache);
            }
            cache.Clear();
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        protected static double FastDelogAppx(double val)
        {
            long tmp;

            // The scaled value plus PowApproxMagic is reinterpreted as the bits of a double. For
            // example, val 0 returns the double whose bits are PowApproxMagic.
            tmp = (long)(val / 10.0 * Pow10Presubtract) + PowApproxMagic;

            return BitConverter.Int64BitsToDouble(tmp);
        }

        private const long PowApproxMagic = 4606921280493453312;

        private const int TenFactorSubMagicFloat = 27308775;

        private const int FloatMagic = 1065307417;

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        protected unsafe static float FastDelogAppx(float val)
        {
            int tmp;

            // Float counterpart of the same trick: a linear function of val/10, truncated to int
            // and reinterpreted as float bits.
            tmp = (int) ((val/10.0f)*TenFactorSubMagicFloat + FloatMagic);

            return *(float*) (&tmp);
        }

        /// <summary>
        /// One slice of work with an inclusive FirstBin..LastBin range. Bins, Spec and
        /// DestinationList are shared across tasks, while WorkingList belongs to this task.
        /// </summary>
        protected class TaskSpec
        {
            public FftSweepSpec Spec;
            public float[] Bins;
            public int BinOffset;
            public int FirstBin;
            public int LastBin;
            public List<Tuple<float, float>> WorkingList;
            public List<Tuple<float, float>> DestinationList;
        }
    }
}
