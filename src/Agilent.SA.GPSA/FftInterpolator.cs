using Agilent.Common.MemoryManager;
using Agilent.SA.MAC;
using Agilent.SA.Types;
using System;
using System.Diagnostics;

namespace Agilent.SA.GPSA
{
    #region Sweeping Interpolator
    /// <summary>
    /// Sweeping Interpolator
    /// </summary>
    [Serializable]
    public class FftInterpolator : IArrayManager
    {
        public static readonly string m_name = "FftInterpolator";

        #region Support Code

        private int m_chunkM = 1;
        private FftSweepSpec m_spec = null;

        // Array "manager" and observer.
        //
        private IArrayManagerObserverImpl m_arrManObserver;

        // State variables internal to algorithm.
        //
        private double m_chunkCenterBucketIndex = 0;
        private double m_chunkRightBucketIndex = 0;

        private int m_workingIndex = 0; // bucket index of left edge of most pending bucket
        private int m_lastBucketGenerated = 0;
        private double m_runningAvg = 0;
        private double m_weightCounter = 0;
        private double m_partialPeak = 0;
        private double m_partialPit = 0;
        private bool m_previousDone;

        /// <summary>
        /// Sentinel compared with exact equality for "no carried-over extreme"; SingleValuePeak
        /// skips the merge only for this value.
        /// </summary>
        private const double NoPartialPeak = -200000.0;

        [NonSerialized]
        private TraceSwitch m_debug;

        /// <summary>
        /// Not serialized; NewSweepSetup assigns it again for each sweep.
        /// </summary>
        [NonSerialized]
        private ArraySegmentEx<float> m_linBins;

        /// <summary>
        /// Main constructor
        /// </summary>
        public FftInterpolator(IArrayManagerObserverImpl parentArrManObserver)
        {
            m_debug = new TraceSwitch(m_name, m_name);
            // Level is raised to at least Error, so a switch set to Off still traces errors.
            if ((int)m_debug.Level < (int)TraceLevel.Error)
            {
                m_debug.Level = TraceLevel.Error;
            }

            m_arrManObserver = new ArrayManagerObserver();
            m_arrManObserver.AllocateArraySegments += OnAllocateArraySegments;
            m_arrManObserver.AddParentArrayManagerObserver(parentArrManObserver);
        }

        /// <summary>
        /// Configure this object for a new sweep. Call once at the beginning.
        /// </summary>
        public void NewSweepSetup(FftSweepSpec spec)
        {
            m_spec = spec;
            m_workingIndex = 0;
            // -1 makes the first nstart 0 and makes Interpolate return 0 until a bucket is
            // produced.
            m_lastBucketGenerated = -1;
            m_partialPeak = 0;
            m_runningAvg = 0;
            m_partialPeak = NoPartialPeak;
            // 999 is not NoPartialPeak, so it is merged; as a minimum seed it loses to any pit
            // below 999.
            m_partialPit = 999.0;
            m_previousDone = true;
            m_linBins = spec.binsWorking;          
        }

        private void OnAllocateArraySegments(object sender, EventArgs args)
        {
        }
        #endregion



        /// <summary>
        /// Main algorithm. Call once per FFT
        /// </summary>
        /// <param name="inBins">input bins array from the FFT, of length at least fftLength</param>
        /// <param name="dest">output buckets array, of length at least nbuckets</param>
        /// <param name="destLength">length of the output array</param>
        /// <param name="detector">detector to apply</param>
        /// <param name="chunkM">index of the current FFT chunk in the sweep</param>
        /// <param name="averageType">average type used by the average detector</param>
        /// <returns>The count (upper one) of how many buckets with valid data are in the array.</returns>
        public int Interpolate(ArraySegmentEx<float> inBins, double[] dest, int destLength, Detector detector, int chunkM, AverageType averageType, int destOffset = 0)
        {
            Validate(inBins.Length >= m_spec.fftLength, "bin array too small");
            Validate(dest.Length >= m_spec.nbuckets, "destination array too small");

            m_chunkM = chunkM;
            // chunkM is 1-based. Example: bucketsPerFft = 10 and chunkM = 1 give a center of 4.5
            // and a right edge of 9.5, so buckets 0 to 9 belong to chunk 1.
            m_chunkCenterBucketIndex = m_spec.bucketsPerFft * (m_chunkM - 0.5) - 0.5;
            m_chunkRightBucketIndex = m_spec.bucketsPerFft * m_chunkM - 0.5;

            if (detector == Detector.Average && (averageType == AverageType.Rms || averageType == AverageType.LogPower))
            {
                // Only Rms and LogPower write through m_linBins, which must be at least as long as
                // the input.
                if (m_linBins.Length != inBins.Length)
                {
                    m_linBins.Resize(inBins.Length);
                }
            }

            // Potential sweep chunk boundary between 'nstart' and 'nstop'.
            // Calculate 'nstart' and 'nstop'.
            //
            int nstart = m_lastBucketGenerated + 1;
            // Ceiling(9.5) = 10 includes the bucket that straddles the chunk boundary; the
            // detectors decide whether it is complete. Max keeps nstop from falling below nstart.
            int nstop = Math.Max(nstart, (int)Math.Ceiling(m_chunkRightBucketIndex));
            nstop = Math.Min(nstop, m_spec.nbuckets - 1);

            // The last chunk of the trace emits up to the final bucket regardless of where the
            // chunk edge falls.
            if (m_chunkM == m_spec.fftPerSpan)
            {
                // This means this chunk ends the current trace. Force the
                // last bucket generated to be as far to the right as
                // possible. The real count of actual buckets on the trace
                // will be specified elsewhere. Probably the caller will get
                // this info from the return value.
                //
                nstop = m_spec.nbuckets - 1;
            }

            switch (detector)
            {
                case Detector.Average:
                    DetectorAverage(inBins, dest, nstart, nstop, averageType, destOffset);
                    break;

                case Detector.PositivePeak:
                    DetectorPeak(inBins, dest, nstart, nstop, true, destOffset);
                    break;

                case Detector.NegativePeak:
                    DetectorPeak(inBins, dest, nstart, nstop, false, destOffset);
                    break;

                case Detector.Sample:
                    DetectorSample(inBins, dest, nstart, nstop, destOffset);
                    break;
                case Detector.Norm:
                    DetectorRosenfell(inBins, dest, nstart, nstop, destOffset);
                    break;

                default:
                    Validate(false, "Unknown detector in FFTInterpolator: " + Convert.ToString(detector));
                    break;
            }

            if (m_debug.TraceInfo)
            {
                Trace.WriteLine("Last bucket generated = " + m_lastBucketGenerated, m_name);
            }

            // A count, not an index: one past the last finished bucket.
            return m_lastBucketGenerated + 1;
        }


        /// <summary>
        /// Clamps the index into 0 to size - 1; size must be at least 1.
        /// </summary>
        private static float GuardedGetValue(ArraySegmentEx<float> array, int size, int desiredIndex)
        {
            if (desiredIndex < 0)
            {
                desiredIndex = 0;
            }
            else if(desiredIndex >= size)
            {
                desiredIndex = size - 1;
            }
            return array[desiredIndex];
        }

        private double BucketCenterBinIndex(int N)
        {
            // Example: imid = 512, binsPerBucket = 4 and a chunk center of 4.5 put bucket 4's
            // center at bin 510.
            double fractionalcenter = m_spec.imid + m_spec.binsPerBucket * (N - m_chunkCenterBucketIndex);
            return fractionalcenter;
        }

        private double BucketLeftEdgeBinIndex(int N)
        {
            double fractionalLeftEdge
                = m_spec.imid + m_spec.binsPerBucket * (N - 0.5 - m_chunkCenterBucketIndex);
            return fractionalLeftEdge;
        }

        private double BucketRightEdgeBinIndex(int N)
        {
            double fractionalRightEdge
                = m_spec.imid + m_spec.binsPerBucket * (N + 0.5 - m_chunkCenterBucketIndex);
            return fractionalRightEdge;
        }
        
        /// <summary>
        /// Calculates the bin indexes that the current bucket needs to consider.
        /// </summary>
        private void CalcIminImax(double nbegin, double nend, out int imin, out int imax)
        {
            double imid = m_spec.imid;
            double nl = nbegin;
            double nr = nend;

            // Max(1, ...) avoids dividing by zero when there is only one bucket.
            double perBucketSpan = m_spec.span / (m_spec.binWidth * Math.Max(1, m_spec.nbuckets - 1));
            // fractionalChunkNumber + n equals n - m_chunkCenterBucketIndex - 0.5, so if
            // perBucketSpan equals binsPerBucket, nbegin = n lands on the left edge of bucket n
            // and nend = n + 1 on its right edge.
            double fractionalChunkNumber = (0.5 - m_chunkM) * m_spec.bucketsPerFft;
          
            // Ceiling and truncation keep only whole bins inside the range.
            imin = (int)Math.Ceiling(imid + perBucketSpan * (fractionalChunkNumber + nl));
            imax = (int)(imid + perBucketSpan * (fractionalChunkNumber + nr));
            // If no whole bin falls inside the range, it collapses to the single bin imax.
            if (imin > imax)
            {
                // We might never have an FFT that has bins inside the fractional buckets where
                // we are.
                imin = imax;
            }


            // This can happen if a signal approaches closely to span edge or a bit beyond. Should work
            // out ok as long as it is explicit clipped.
            if (imin >= m_spec.fftLength)
            {
                imin = m_spec.fftLength - 1;
            }
            if (imin < 0)
            {
                imin = 0;
            }
            if(imax >= m_spec.fftLength)
            {
                imax = m_spec.fftLength - 1;
            }
        }

        /// <summary>
        /// Ties keep the lowest index. The returned index is relative to the segment, not the inner
        /// array.
        /// </summary>
        private int FindPeakInBins(ArraySegmentEx<float> bins, int imin, int imax, bool posPeak)
        {
            if (imin < 0)
            {
                imin = 0;
            }
            if (imax >= m_spec.fftLength)
            {
                imax = m_spec.fftLength - 1;
            }
            double peak = bins[imin];
            float[] binPtr = bins.InnerArray();
            int lowerBound = bins.InnerLowerBound;
            imin += lowerBound;
            imax += lowerBound;
            int peakIndex = imin;
            if (posPeak)
            {
                for (int i = imin + 1; i <= imax; ++i)
                {
                    if(binPtr[i] > peak)
                    {
                        peakIndex = i;
                        peak = binPtr[i];
                    }
                }
            }
            else
            {
                for (int i = imin + 1; i <= imax; ++i)
                {
                    if (binPtr[i] < peak)
                    {
                        peakIndex = i;
                        peak = binPtr[i];
                    }
                }                
            }
            return  peakIndex - lowerBound;
        }

        private void DetectorSample(ArraySegmentEx<float> bins, double[] dest, int nstart, int nstop, int destOffset = 0)
        {
            float[] binPtr = bins.InnerArray();
            int lowerBound = bins.InnerLowerBound;
            // Exclusive upper bound in inner-array coordinates.
            int fftLenPlusLower = m_spec.fftLength + bins.InnerLowerBound;

            for (int n = nstart; n <= nstop; ++n)
            {
                double x0 = BucketCenterBinIndex(n);
                // Returning leaves m_lastBucketGenerated at the previous bucket, so the next call
                // resumes here.
                if (x0 > m_spec.iupper)
                    return;
                int start = (int)x0 + lowerBound;
                if (start >= fftLenPlusLower)
                {
                    start = fftLenPlusLower - 1;
                }
                else if (start < lowerBound)
                {
                    start = lowerBound;
                }
                float tau = (float)(x0 - Math.Floor(x0));
                int previous = start  - 1;
                int next = start + 1;
                int next2 = start + 2;
                if (previous < lowerBound)
                {
                    previous = lowerBound;
                }
                if (next >= fftLenPlusLower)
                    next = fftLenPlusLower - 1;
                if (next2 >= fftLenPlusLower)
                    next2 = fftLenPlusLower - 1;

                float y0 = binPtr[start];
                float d0 = (binPtr[next] - binPtr[previous]) / 2.0f;
                // d0 and d1 are the central-difference slopes at start and next, so the cubic
                // passes through binPtr[start] at tau = 0 and binPtr[next] at tau = 1.
                float d1 = d0 + 2.0f * y0 + (binPtr[next2] - binPtr[start]) / 2.0f - 2.0f * binPtr[next];
                float d2 = binPtr[next] - d1 - d0 - y0;

                float tau2 = tau * tau;
                float tau3 = tau2 * tau;
                float y = d1 * tau3 + d2 * tau2 + d0 * tau + y0;
                dest[destOffset + n] = y;

                m_lastBucketGenerated = n;
            }
        }


        private void DetectorPeak(ArraySegmentEx<float> bins, double[] dest, int nstart, int nstop, bool posPeak, int destOffset = 0)
        {
            int len = m_spec.fftLength;

            // With more than 3 bins per bucket, each bucket takes the extreme bin in its range,
            // carrying partial buckets across chunks.
            if (m_spec.binsPerBucket > 3)
            {
                for (int n = nstart; n <= nstop; ++n)
                {
                    int imin;
                    int imax;
                    CalcIminImax(n, n + 1, out imin, out imax);
                    bool completed = SingleValuePeak(bins, imin, imax, posPeak, out dest[destOffset + n], ref m_partialPeak);
                    if (!completed)
                    {
                        // it must mean the bucket is not finished yet
                        return;
                    }
                    m_lastBucketGenerated = n;
                    if (posPeak)
                    {
                        // Neutral seed that loses every comparison against a real level. Unlike
                        // NoPartialPeak, SingleValuePeak still merges it.
                        m_partialPeak = -99999;
                    }
                    else
                    {
                        m_partialPeak = 99999;
                    }
                }
                return;
            }

            // This means one fft can contribute at least one experimental point per bucket, but sometimes
            // there actually are single fft's where we lack data so they need to be a sample.

            DetectorSample(bins, dest, nstart, nstop, destOffset);

            // Below here the sample values are overlaid with local extrema, each refined by
            // FindZpeak and placed in the bucket that holds its refined position.
            if (m_spec.binsPerBucket <= 1.0 / 7.0)
                return;

            if (m_spec.iupper - m_spec.ilower < 2.0)
                return;
            Validate((m_spec.ilower + 1 <= m_spec.iupper - 1), "ilower and iupper do not indicate enough bins");
            Validate(m_spec.ilower + 1 >= 0.0, "ilower is negative");

            // consider only the span covered by this chunk.
            // Yes there's some wasted work going on, but it's not too bad.

            double chunkAdjustment = (m_chunkM - 0.5) * m_spec.nbuckets / m_spec.fftPerSpan;

            for (int currentBin = (int)m_spec.ilower; currentBin <= (int)m_spec.iupper; ++currentBin)
            {
                // Tentatively this bin represents a peak. Need to be determine if it's actually the max
                // in it's appropriate bucket and update the bucket accordingly.
                double pit = bins[currentBin];
                double previous = GuardedGetValue(bins, len, currentBin - 1);
                double next = GuardedGetValue(bins, len, currentBin + 1);
                
                // && binds tighter than ||, so this reads as (local maximum and posPeak) or (local
                // minimum and not posPeak). Guarded edge neighbours repeat the edge bin, so an
                // edge bin never passes the strict test.
                if (posPeak && pit > previous && pit > next || !posPeak && pit < previous && pit < next)
                {
                    double xmax;
                    double peakAmplitude = FindZpeak(bins, currentBin, out xmax);
                    double xmaxshift = (xmax - m_spec.imid) / m_spec.binsPerBucket;
                    int buckn = (int)(chunkAdjustment + xmaxshift);
                    if (buckn >= 0 && buckn <= m_spec.nbuckets - 1)
                    {
                        // A peak only replaces a value that is less extreme, whether it came from
                        // sampling or from an earlier peak.
                        if (posPeak && peakAmplitude > dest[destOffset + buckn])
                        {
                            dest[destOffset + buckn] = peakAmplitude;
                        }
                        else if (!posPeak && peakAmplitude < dest[destOffset + buckn])
                        {
                            dest[destOffset + buckn] = peakAmplitude;
                        }
                    }


                }
            }
        }

        private void DetectorAverage(ArraySegmentEx<float> bins, double[] dest, int nstart, int nstop, AverageType avgType, int destOffset = 0)
        {
            // We're using globals here, rather than passed parameters, because in some circumstances the 
            // caller may not be able to ensure that overlaid successive average chunks get passed together.
            // Tracking state variables and therefore calling us the right number of times lets the caller
            // do the right thing without any special knowledge needed.

            int len = m_spec.fftLength;
            // With one bin or fewer per bucket there is nothing to average, so sampling is used.
            if (m_spec.binsPerBucket <= 1)
            {
                // The average case makes no sense in this context and corrupts data, so revert to sample.
                DetectorSample(bins, dest, nstart, nstop, destOffset);
                return;
            }
            switch (avgType)
            {
                case AverageType.Rms:
                    // Rms averages linear power (dB / 10) and LogPower averages linear voltage (dB
                    // / 20); both are turned back into dB with the matching factor below.
                    // m_linBins must hold at least len values.
                    for (int i = 0; i < len; ++i)
                    {
                        m_linBins[i] = (float)(Math.Pow(10.0, bins[i] / 10.0));  // very expensive!
                    }
                    bins = m_linBins;
                    break;

                case AverageType.LogPower:
                    for (int i = 0; i < len; ++i)
                    {
                        m_linBins[i] = (float)(Math.Pow(10.0, bins[i] / 20.0));
                    }
                    bins = m_linBins;
                    break;

                case AverageType.PowerMagnitude:
                    break;
            }

            // Starts at m_workingIndex rather than nstart so that a bucket left open by the
            // previous chunk resumes with its accumulated power and weight.
            for (int eachBucket = m_workingIndex; eachBucket <= nstop; ++eachBucket)
            {
                double nl = BucketLeftEdgeBinIndex(eachBucket);
                double nr = BucketRightEdgeBinIndex(eachBucket);

                double imin = m_spec.ilower;
                double imax = m_spec.iupper;


                // start with a fresh average.
                if (nl >= imin || m_chunkM == 1)
                {
                    m_runningAvg = 0;
                    m_weightCounter = 0;
                }
                else
                {
                    Validate(m_chunkM > 1, "Expecting previous chunk energy, but this is the first");
                }

                int ileft = (int)(nl + 0.5);
                int iright = (int)(nr + 0.5);

                ileft = Math.Max(ileft, (int)imin);
                iright = Math.Min(iright, (int)Math.Ceiling(imax));

                double currentPower = 0;

                for (int jj = ileft; jj <= iright; ++jj)
                {
                    double x1 = Math.Max((double)(jj - 0.5), nl);
                    x1 = Math.Max(x1, imin);
                    x1 = Math.Min(x1, imax);

                    double x2 = Math.Min((double)(jj + 0.5), nr);
                    x2 = Math.Min(x2, imax);
                    x2 = Math.Max(x2, imin);

                    // Weight is the overlap of bin jj's half-bin extent with both the bucket and
                    // the displayed range. Example: nl = 10.2 and bin 10 gives x1 = 10.2 and x2 =
                    // 10.5, so w = 0.3 * binsPerBucket. The constant factor cancels in za /
                    // m_weightCounter.
                    double w = (x2 - x1) * m_spec.binsPerBucket;
                    currentPower += w * bins[jj];
                    m_weightCounter += w;
                }

                m_runningAvg += currentPower;
                double za = m_runningAvg;
                bool lastAverageOfTheTrace = (m_chunkM == m_spec.fftPerSpan);

                // The bucket runs past this chunk's bins, so the sums are kept and m_workingIndex
                // points at it for the next call. On the last chunk of the trace it is emitted
                // anyway.
                if (nr > imax && !lastAverageOfTheTrace)
                {
                    // then the average is not complete so don't do the calc or copy it to dest.
                    m_workingIndex = eachBucket;
                    return;
                }

                // The stored value is the weighted mean of the bins' power.
                double thisBucket = za / m_weightCounter;

                switch (avgType)
                {
                    case AverageType.Rms:
                        dest[destOffset + eachBucket] = 10.0 * Math.Log10(thisBucket);
                        break;
                    case AverageType.LogPower:
                        dest[destOffset + eachBucket] = 20.0 * Math.Log10(thisBucket);
                        break;
                    default:
                        dest[destOffset + eachBucket] = thisBucket;
                        break;
                }

                m_lastBucketGenerated = eachBucket;
            }
            // Every bucket up to nstop is finished, so the accumulators start empty for the next
            // call.
            m_workingIndex = m_lastBucketGenerated + 1;
            m_weightCounter = 0;
            m_runningAvg = 0;
        }


        private void DetectorRosenfell(ArraySegmentEx<float> bins, double[] dest, int nstart, int nstop, int destOffset = 0)
        {
            // Falls back to positive peak when rbw is at least 0.355 of a bucket's width. Example:
            // span = 1e6 and nbuckets = 1000 give a threshold of 355.
            if (m_spec.rbw >= 0.355 * m_spec.span / m_spec.nbuckets || dest.Length == 1) // dest.length Needed for IQAnalyzer, since its time trace span is 0 (?)
            {
                // Rosenfell doesn't add any value, so do peak instead.
                DetectorPeak(bins, dest, nstart, nstop, true, destOffset);
                return;
            }

            // Buckets alternate between peak and pit by parity. Example: nbuckets = 7 gives
            // firstPeak = 1, making buckets 1, 3 and 5 peaks and 0, 2, 4 and 6 pits.
            int firstPeak = m_spec.nbuckets % 4 == 3 ? 1 : 0;
            for (int n = nstart; n <= nstop; ++n)
            {
                bool peak = ((n + firstPeak) & 1) == 0;

                bool bucketDeterminationComplete;
                int imin;
                int imax;

                if (peak)
                {
                    CalcRosenfellPeakIndexes(firstPeak, n, out imin, out imax);

                    bucketDeterminationComplete = SingleValuePeak(bins, imin, imax, true, out dest[destOffset + n], ref m_partialPeak);
                }
                else
                {
                    // if dip, and we've got half a bucket worth of dip and the beginning of peak, OR
                    // the peak portion of the bucket has already concluded
                    if (n < firstPeak || m_partialPeak != NoPartialPeak)
                    {
                        CalcRosenfellPeakIndexes(firstPeak, n, out imin, out imax);
                        double ignore;
                        SingleValuePeak(bins, imin, imax, true, out ignore, ref m_partialPeak);
                    }
                    CalcIminImax(n, n + 1, out imin, out imax);

                    bucketDeterminationComplete = SingleValuePeak(bins, imin, imax, false, out dest[destOffset + n], ref m_partialPit);
                }
                    
                // The loop keeps going after an incomplete bucket; m_lastBucketGenerated moves
                // only when a bucket completes.
                if(bucketDeterminationComplete)
                {
                    m_lastBucketGenerated = n;
                }
                
            }
        }

        /// <summary>
        /// Ranges in bucket units. Example: firstPeak = 1 gives 0 to 2.5 for bucket 1; a normal
        /// peak bucket n covers n - 0.5 to n + 1.5, two buckets wide.
        /// </summary>
        private void CalcRosenfellPeakIndexes(int firstPeak, int n, out int imin, out int imax)
        {
            // Every second adjacent pair of buckets share one matched fft: note that a peak bucket always starts at 
            // n if one exists. Note also as a special case, the beginning and the end of the trace boundary chunks
            // create a complication.
            if (n == firstPeak)
            {
                // The only good peak bucket at the beginning of the trace is bucket 1 which (in
                // this one case) gets 150% of the bin space.
                CalcIminImax(0, n + 1.5, out imin, out imax);
            }
            else if (n == m_spec.nbuckets - 1)
            {
                // The only fft in bucket n belongs to n - 1.
                CalcIminImax(n - 1.5, n, out imin, out imax);
            }
            else
            {
                // Normal case, in most cases 1/2 bucket is held by the current bucket until the next FFT comes along.
                CalcIminImax(n - 0.5, n + 1.5, out imin, out imax);
            }
        }

        private bool SingleValuePeak(ArraySegmentEx<float> bins, int imin, int imax, bool posPeak, out double outBucket, ref double partialPeak)
        {
            int len = m_spec.fftLength;

            double peak = 0.0;

            // We're simultaneously comparing bucket search bounds calculated from the bucket number to
            // the area covered by displayed signal, finding an adjusted imax and imin for each bucket,
            // and adjusting differently when there is a partial peak. Getting this right is probably
            // the second trickiest part of the whole algorithm.
            //

            // Limit the bounds from the bucket boundaries to the limits of the displayed signal.
            //
            int bound1 = (int)Math.Max(imin, Math.Floor(m_spec.ilower));
            // Clipped to the whole bins of the displayed signal.
            int bound2 = (int)Math.Min(imax, Math.Ceiling(m_spec.iupper));

            // Find the peak bin in whatever's left over:
            //
            int binN = FindPeakInBins(bins, bound1, bound2, posPeak);

            // Now decide if it seems likely this bin is part of an actual peak, or
            // just an artifact of taking data from outside the displayed signal
            // bounds.
            //

            double val_imin = GuardedGetValue(bins, len, imin);
            double val_imax = GuardedGetValue(bins, len, imax);
            double val_imin_minus_1 = GuardedGetValue(bins, len, imin - 1);
            double val_imax_plus_1 = GuardedGetValue(bins, len, imax + 1);

            // Assume most of the times we're not on an edge.
            //
            bool onedge = false;
            // If the extreme bin sits on a range edge and the bin just outside is more extreme
            // still, the real peak lies outside this bucket, so the edge value is used as is
            // rather than a parabola that would reach toward the neighbour.
            if (posPeak)
            {
                if (binN == imin && val_imin_minus_1 > val_imin)
                {
                    peak = val_imin;
                    onedge = true;
                }
                else if (binN == imax && val_imax_plus_1 > val_imax)
                {
                    peak = val_imax;
                    onedge = true;
                }
            }
            else
            {
                if (binN == imin && val_imin_minus_1 < val_imin)
                {
                    peak = val_imin;
                    onedge = true;
                }
                else if (binN == imax && val_imax_plus_1 < val_imax)
                {
                    peak = val_imax;
                    onedge = true;
                }
            }

            // Default case: not on an edge.
            //
            if (!onedge)
            {
                double ignoredXmax;
                peak = FindZpeak(bins, (int)binN, out ignoredXmax);
            }

            // Merges the extreme carried over from an earlier chunk that also covered this bucket.
            if (partialPeak != NoPartialPeak)
            {
                // This can occur when we're handling a bucket covered by two signal chunks which are fft's for us.
                if (posPeak && partialPeak > peak)
                {
                    peak = partialPeak;
                }
                else if (!posPeak && partialPeak < peak)
                {
                    peak = partialPeak;
                }
            }
            outBucket = peak;
            // The bucket extends past this chunk's bins: the best value so far is kept in
            // partialPeak and false is returned, though outBucket has already been written. For
            // the minimum case NoPartialPeak needs its own test because it is lower than any real
            // level.
            if (imax > m_spec.iupper)
            {
                // Get some more information next time so we come with a good decision to use or not use the 
                // value we just determined.
                if (posPeak && partialPeak < peak)
                {
                    partialPeak = peak;
                }else if(!posPeak  && (partialPeak == NoPartialPeak || partialPeak > peak))
                {
                    partialPeak = peak;
                }
                return false;
            }
            else
            {
                partialPeak = NoPartialPeak;
                return true;  // done
            }
        }

        private void SafeGetThreeBins(ArraySegmentEx<float> bins, int binNumber, out double ydec, out double yipk, out double yinc)
        {
            float[] binPtr = bins.InnerArray();
            int lowerBound = bins.InnerLowerBound;
            int upperBound = m_spec.fftLength + bins.InnerLowerBound;
            binNumber += lowerBound;
            
            // Neighbours past either end repeat the edge bin; at the last bin yipk and yinc are
            // equal.
            if (binNumber <= lowerBound)
            {
                ydec = binPtr[lowerBound];
            }
            else
            {
                ydec = binPtr[binNumber - 1];
            }

            if (binNumber >= upperBound - 1)
            {
                yipk = yinc = binPtr[upperBound - 1];
            }
            else
            {
                yipk = binPtr[binNumber];
                yinc = binPtr[binNumber + 1];
            }
        }

        private double FindZpeak(ArraySegmentEx<float> bins, int binNumber, out double xmax)
        {
            double ydec;
            double yinc;
            double yipk;
            SafeGetThreeBins(bins, binNumber, out ydec, out yipk, out yinc);
            double denom = 2.0 * ydec + 2.0 * yinc - 4.0 * yipk;
            if (denom != 0)
            {
                // Parabolic vertex through the three bins. Example: ydec = -10, yipk = -4, yinc =
                // -6 gives denom = -16 and xmax = binNumber + 0.25.
                xmax = binNumber + (ydec - yinc) / denom;
            }
            else
            {
                xmax = binNumber;
            }

            // Height of the parabola at its vertex relative to yipk. With the example above, xinc
            // = 0.25 * 0.25 * 4 = 0.25, so z = -3.75.
            double xinc = 0.25 * ((xmax - (double)binNumber) * (yinc - ydec));
            // Only the upward correction is capped, at 2.0; a negative xinc passes through
            // unchanged.
            xinc = Math.Min(xinc, 2.0);
            double z = yipk + xinc;
            return z;
        }

        private void Validate(bool expression, string failMessage)
        {
            if (!expression)
            {
                // Any failed check aborts the call with an ApplicationException.
                throw new ApplicationException(failMessage);
            }
        }
        #region ArrayManager methods
        /// <summary>
        /// Allocates an array segment through the array manager observer
        /// </summary>
        /// 
        protected ArraySegmentEx<T> AllocSegment<T>(ArraySegmentEx<T> segmentToAllocate, int maxLength)
        {
            return m_arrManObserver.AllocSegment(segmentToAllocate, maxLength);
        }

        public void AddParentArrayManagerObserver(IArrayManagerObserver parentArrManObserver)
        {
            m_arrManObserver.AddParentArrayManagerObserver(parentArrManObserver);
        }


        #endregion




    }
    #endregion
}
