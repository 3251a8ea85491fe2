/*
 * Finds local maxima and minima in a trace with an excursion test and an optional threshold, and
 * stores their point indices in the peak array, with PeaksLength as the count. Each search takes a
 * lock on the trace, copies its Y values into a reused native buffer, then runs slope helpers that
 * share the cursor fields below: a rise followed by a fall marks a maximum, and a fall followed by
 * a rise marks a minimum. Points are compared after RLOffset is added and ExtGain subtracted.
 * Peaks at or below LOFreq are dropped, and so are peaks outside StartIndex..StopIndex when
 * HasLimit is set.
 */
namespace Agilent.SA.GPSA
{
	using System;
    using System.Collections.Generic;
    using Keysight.NativeMemory.Arrays;
	using Agilent.SA.Types;

	public class ParamPeakSearch : BasePeakSearch
	{
		int m_maxPeaksLength;

		/// <summary>
		/// Cursor indices shared by the slope helpers; each Build or FindSignal call resets them
		/// before its loop.
		/// </summary>
		int m_riseStart;
		int m_riseEnd;
		int m_fallEnd;

		int m_pkIndex;
		int m_currentPeaksIndex;
		int m_endSearchIndex;

		double m_excursion;
		double m_threshold;

        /// <summary>
        /// Native copy of the trace's Y values; it is only ever replaced by a larger one, so it can
        /// be longer than the current trace.
        /// </summary>
        DoubleArray m_traceY;
		double[] m_freq;

		protected override bool BuildMinPeakList()
		{
			return BuildMinPeakList(m_traceData);
		}

		int m_minPeaksLength;
		int m_fallStart;
		bool m_isRiseLegal;

		protected override bool BuildMinPeakList(IXYData trace)
		{
            lock (trace)  // avoid other possible thread to resize/change the data array
            {
                // A minimum needs a point on each side, so at most (N-3)/2+1 fit; N=7 gives 3.
                m_minPeaksLength = Math.Max(0, (trace.NumPoints - 3) / 2 + 1);

                if (m_peaks.Length < m_minPeaksLength)
                {
                    m_peaks = new int[m_minPeaksLength];
                }

                m_fallStart = 0;
                m_fallEnd = 0;
                m_riseEnd = (int)(trace.NumPoints - 1);

                m_pkIndex = 0;
                m_currentPeaksIndex = 0;
                m_endSearchIndex = (int)(trace.NumPoints - 1);
                // With no threshold, MaxValue makes the Math.Min in FindFallingSlopeForMinPeak
                // return the point itself.
                m_threshold = (UseThreshold) ? Threshold : System.Double.MaxValue;
                m_excursion = Excursion;

                if (m_traceY == null)
                {
                    m_traceY = new DoubleArray(trace.Y.Length);
                }
                else if (m_traceY.Length < trace.Y.Length)
                {
                    m_traceY.Dispose();
                    m_traceY = new DoubleArray(trace.Y.Length);
                }

                NativeArray.CopyFrom(m_traceY, trace.Y);
                // The trace must also be an ISpectrum, or this cast throws InvalidCastException.
                m_freq = ((ISpectrum)trace).Freq;

                double norm = LOFreq;

                while (m_pkIndex < m_endSearchIndex)
                {
                    if (!FindFallingSlopeForMinPeak())
                    {
                        break;
                    }
                    if (!FindRisingSlopeForMinPeak())
                    {
                        break;
                    }

                    // A minimum flagged illegal is not stored, but the search still goes on from
                    // riseEnd.
                    if (m_freq[m_pkIndex] > norm && m_isRiseLegal)
                    {
                        if (HasLimit)
                        {
                            if ((m_pkIndex >= StartIndex) && (m_pkIndex <= StopIndex))
                            {
                                Peaks[m_currentPeaksIndex++] = m_pkIndex;
                            }
                        }
                        else
                        {
                            Peaks[m_currentPeaksIndex++] = m_pkIndex;
                        }
                    }

                    m_fallStart = m_riseEnd;
                }
            }
			PeaksLength = m_currentPeaksIndex;

			return true;
		}

		private bool FindFallingSlopeForMinPeak()
		{
            double fallAmplitude;
			if (UseThreshold)
			{
				// With a threshold, a minimum can start only at or below it; points above it are
				// skipped, and the threshold itself is the reference level.
				if (traceY(m_fallStart) <= m_threshold)
				{
					fallAmplitude = traceY(m_fallStart);
				}
				else
				{
					while (traceY(m_fallStart) > m_threshold)
					{
						m_fallStart++;
						if (m_fallStart >= m_endSearchIndex)
						{
							return false;
						}
					}
					fallAmplitude = m_threshold;
				}
			}
			else
			{
				fallAmplitude = traceY(m_fallStart);
			}

			for (int i = m_fallStart; i <= m_endSearchIndex; i++)
			{
				// A fall counts only once a point drops more than the excursion below the
				// reference; with excursion 6 and reference -40, the point must be below -46.
				if (traceY(i) < fallAmplitude - m_excursion)
				{
					m_fallEnd = (int)i;
					return true;
				}
				else
				{
					if (i >= m_endSearchIndex)
					{
						return false;
					}
					// A higher point moves the start of the fall, so the fall is measured from the
					// highest point seen so far.
					if (traceY(i) > traceY(m_fallStart))
					{
						m_fallStart = (int)i;
						fallAmplitude = Math.Min(traceY(m_fallStart), m_threshold);
					}
				}
			}
			return false;
		}

		private bool FindRisingSlopeForMinPeak()
		{
			m_riseEnd = m_fallEnd + 1;
			int pLastRiseStart = 0;
			m_isRiseLegal = true;
			while (m_riseEnd <= m_endSearchIndex)
			{
				pLastRiseStart = m_fallEnd;
				// The lowest point becomes the minimum once a later point rises more than the
				// excursion above it.
				if (traceY(m_riseEnd) > (traceY(m_fallEnd) + m_excursion))
				{
					m_pkIndex = m_fallEnd;
					return true;
				}
				else
				{
					if (traceY(m_riseEnd) < traceY(m_fallEnd))
					{
						m_fallEnd = (int)m_riseEnd;
					}
					// A rise smaller than the excursion that flattens or turns down again without
					// a new low marks the minimum illegal; with excursion 6, the sequence -60,
					// -57, -58 does this.
					if ((pLastRiseStart == m_fallEnd) && (traceY(m_riseEnd) <= traceY(m_riseEnd - 1)))
					{
						//not a valid period: rise and fall segments are located at the same frequency
						m_isRiseLegal = false;
						return true;
					}
				}
				m_riseEnd = m_riseEnd + 1;
			}
			return false;
		}

		public override bool BuildPeakList()
		{
			return BuildPeakList(m_traceData);
		}

		protected override bool BuildPeakList(IXYZData trace)
		{
            lock (trace)  // avoid other possible thread to resize/change the data array
            {
                // Every second point can be a maximum, including one at the last point, so N/2+1
                // slots are enough; N=7 gives 4.
                m_maxPeaksLength = Math.Max(0, (trace.NumPoints) / 2 + 1);

                if (m_peaks.Length < m_maxPeaksLength)
                {
                    m_peaks = new int[m_maxPeaksLength];
                }

                m_riseStart = 0;
                m_riseEnd = 0;
                m_fallEnd = (int)(trace.NumPoints - 1);

                m_pkIndex = 0;
                m_currentPeaksIndex = 0;
                m_endSearchIndex = (int)(trace.NumPoints - 1);
                // Unlike the minimum search, the threshold value is used even when UseThreshold is
                // off, because FindRisingSlope clamps to it.
                m_threshold = Threshold;
                m_excursion = Excursion;

                // Only the Y slice for the current Z index is searched.
                DoubleArray tempTraceY = trace.FindYArrayFromZIndex(m_currentZIndex);

                if (m_traceY == null)
                {
                    m_traceY = new DoubleArray(tempTraceY.Length);
                }
                else if (m_traceY.Length < tempTraceY.Length)
                {
                    m_traceY.Dispose();
                    m_traceY = new DoubleArray(tempTraceY.Length);
                }

                int countToCopy = (tempTraceY.Length < m_traceY.Length) ? tempTraceY.Length : m_traceY.Length;
                NativeArray.CopyFrom(m_traceY, tempTraceY, 0, 0, countToCopy);
                m_freq = ((ISpectrum)trace).Freq;

                double norm = LOFreq;

                while (m_pkIndex < m_endSearchIndex)
                {
                    if (!FindRisingSlope())
                    {
                        break;
                    }
                    // If no fall follows and the highest point reached is the last one, the last
                    // point itself is taken as the peak; if neither holds, the search ends.
                    if (!(FindFallingSlope() || m_riseEnd == m_endSearchIndex))
                    {
                        break;
                    }

                    // break-up of the repeat lead several cases that fall into this expression!
                    if (m_riseEnd == m_endSearchIndex)   // Fail to find falling slope (in maxpeak mode), try to find rising slope again (trace is  decreasing)
                    {
                        m_pkIndex = m_endSearchIndex;
                    }

                    if (m_freq[m_pkIndex] > norm)
                    {
                        if (HasLimit)
                        {
                            if ((m_pkIndex >= StartIndex) && (m_pkIndex <= StopIndex))  // check if peaks found are wirhin limit line area
                            {
                                Peaks[m_currentPeaksIndex++] = m_pkIndex;
                            }
                        }
                        else  // we do not check the limit line
                        {
                            Peaks[m_currentPeaksIndex++] = m_pkIndex;
                        }
                    }
                    m_riseStart = m_fallEnd;
                }
            }
			PeaksLength = m_currentPeaksIndex;

			return true;
		}

		private bool FindRisingSlope()
		{
            double riseAmplitude;
			if (UseThreshold)
			{
				if (traceY(m_riseStart) >= m_threshold)
				{
					riseAmplitude = traceY(m_riseStart);
				}
				else
				{
					while (traceY(m_riseStart) < m_threshold)
					{
						m_riseStart++;
						if (m_riseStart >= m_endSearchIndex)
						{
							return false;
						}
					}
					riseAmplitude = m_threshold;
				}
			}
			else
			{
                riseAmplitude = traceY(m_riseStart);
            }

			for (int i = m_riseStart; i <= m_endSearchIndex; i++)
			{
				// The first point counts as a rise on its own when it exceeds threshold plus
				// excursion; with -90 and 6, a first point of -80 becomes riseEnd at once.
				if (traceY(i) > riseAmplitude + m_excursion || i == 0 && traceY(i) > m_threshold + m_excursion)
				{
					m_riseEnd = (int)i;
					return true;
				}
				else
				{
					if (i >= m_endSearchIndex)
					{
						return false;
					}
					if (traceY(i) < traceY(m_riseStart))
					{
						m_riseStart = (int)i;
						// A new low resets the reference, but never below the threshold.
						riseAmplitude = Math.Max(traceY(m_riseStart), m_threshold);
					}
				}
			}
			return false;
		}

		private bool FindFallingSlope()
		{
			m_fallEnd = m_riseEnd + 1;
			while (m_fallEnd <= m_endSearchIndex)
			{
				// A point more than the excursion below the top ends the peak; with excursion 6
				// and a top of -35, -42 does not count but -45 does.
				if (traceY(m_fallEnd) < (traceY(m_riseEnd) - m_excursion))
				{
					m_pkIndex = m_riseEnd;
					return true;
				}
				else
				{
					// A higher point moves the top, so the stored peak is the highest point before
					// the fall.
					if (traceY(m_fallEnd) > traceY(m_riseEnd))
					{
						m_riseEnd = (int)m_fallEnd;
					}
				}
				m_fallEnd = m_fallEnd + 1;
			}
			return false;
		}

        public override void GetPeaksXYList(List<XYPair> peaksXY)
		{
			// The result is appended to peaksXY without clearing it, using the unadjusted Y of the
			// current Z slice.
			bool result = BuildPeakList();
            DoubleArray YTrace = m_traceData.FindYArrayFromZIndex(m_currentZIndex);
			for (int i = 0; i < this.PeaksLength; i++)
			{
                XYPair peakPoint = new XYPair();
                peakPoint.X = m_traceData.X[m_peaks[i]];
                peakPoint.Y = YTrace[m_peaks[i]];
                peakPoint.Valid = true;
                peaksXY.Add(peakPoint);
			}
		}

        public override void GetPeaksXYDeltaList(List<XYPair> peakList, List<XYPair> deltaList, Limit trace)
		{
			GetPeaksXYList(peakList);
			// Deltas are computed for every entry in peakList, including any that were already in
			// it before the call.
			for (int i = 0; i < peakList.Count; i++)
			{
				XYPair deltaPoint = new XYPair();
				deltaPoint.X = (double)((XYPair)peakList[(int)i]).X;
				int n = (int)trace.Spectrum.FindBucket(deltaPoint.X);
				// A bucket index past the end of the limit spectrum yields NaN, not a difference.
				if (n < trace.Spectrum.X.Length)
				{
					deltaPoint.Y = ((XYPair)peakList[(int)i]).Y - (double)trace.Spectrum.Y[n];
				}
				else
				{
					deltaPoint.Y = System.Double.NaN;
				}
				deltaPoint.Valid = true;
				deltaList.Add(deltaPoint);
			}
		}

		private double traceY(int pt)
		{
			return (m_traceY[pt] + RLOffset - ExtGain);
		}

		public override int FindSignal(double xTol, double yTol, double xRef, double yRef)
		{
            lock (m_traceData)  // avoid other possible thread to resize/change the data array
            {
                // The search window runs from the index at xRef-xTol to the index at xRef+xTol;
                // the excursion is left as set by the last Build call.
                m_riseStart = m_traceData.FindIFromVal(xRef - xTol);
                m_riseEnd = m_riseStart;
                m_fallEnd = m_traceData.FindIFromVal(xRef + xTol);
                m_pkIndex = m_riseStart;
                m_endSearchIndex = m_fallEnd;
                m_threshold = Threshold;

                DoubleArray tempTraceY = m_traceData.FindYArrayFromZIndex(m_currentZIndex);

                if (m_traceY == null)
                {
                    m_traceY = new DoubleArray(tempTraceY.Length);
                }
                else if (m_traceY.Length < tempTraceY.Length)
                {
                    m_traceY.Dispose();
                    m_traceY = new DoubleArray(tempTraceY.Length);
                }

                int countToCopy = (tempTraceY.Length < m_traceY.Length) ? tempTraceY.Length : m_traceY.Length;
                NativeArray.CopyFrom(m_traceY, tempTraceY, 0, 0, countToCopy);

                // An empty or inverted window, or a negative index, returns -1; the Y copy above
                // has already been made at that point.
                if (m_fallEnd <= m_riseStart || m_riseStart < 0 || m_fallEnd < 0)
                {
                    return -1;
                }

                double norm = LOFreq;

                while (m_pkIndex < m_endSearchIndex)
                {
                    if (!FindRisingSlope())
                    {
                        break;
                    }
                    if (!FindFallingSlope())
                    {
                        break;
                    }
                    // The first peak in the window above LOFreq whose Y lies within yTol of yRef
                    // wins.
                    if (m_traceData.X[m_pkIndex] > norm && Math.Abs(m_traceY[m_pkIndex] - yRef) <= yTol)
                    {
                        return m_pkIndex;
                    }
                    m_riseStart = m_fallEnd;
                }
            }
			return -1;
		}

		private double MeasFactor(double xRef, double yRef, double newX, double newY)
		{
			double rslt;
			// The score weights Y distance by 1/100 and X distance as a fraction of the X range;
			// dy 4 and dx equal to 10% of the range give 0.04+0.1=0.14.
			rslt = Math.Abs(newY - yRef) / 100f;
			rslt += Math.Abs((newX - xRef) / m_traceData.XRange);
			return rslt;
		}

		private int FindIndex(double xRef, double yRef, double threshold)
		{
			int maxIndex = -1;
			double norm = LOFreq;
			// Any candidate scoring below 100 can win; if none passes, -1 is returned.
			double OldMeas = 100f;
			double NewMeas;
            DoubleArray tempTraceY = m_traceData.FindYArrayFromZIndex(m_currentZIndex);

            for (int i = 0; i < PeaksLength; i++)
            {
                int peakIndex = m_peaks[i];
                if ((Math.Abs(tempTraceY[peakIndex] - yRef) <= threshold)
                    && (m_traceData.X[peakIndex] > norm))
                {
                    NewMeas = MeasFactor(xRef, yRef, m_traceData.X[peakIndex], tempTraceY[peakIndex]);
                    if (NewMeas < OldMeas)
                    {
                        maxIndex = peakIndex;
                        OldMeas = NewMeas;
                    }
                }
            }
			return maxIndex;
		}

		public override int FindSignal(double xRef, double yRef)
		{
			int rslt = -1;
            lock (m_traceData)  // avoid other possible thread to resize/change the data array
            {
                // BuildPeakList locks the same trace object again; Monitor locks are re-entrant,
                // so this does not block.
                bool buildResult = BuildPeakList();

                if (buildResult)
                {
                    // A close Y match within 6 is tried first, and only if none is found is the
                    // tolerance widened to 20.
                    double initialThreshold = 6f;
                    rslt = FindIndex(xRef, yRef, initialThreshold);
                    initialThreshold = 20f;
                    if (rslt < 0)
                    {
                        rslt = FindIndex(xRef, yRef, initialThreshold);
                    }

                }
            }
			return rslt;
		}
	}
}
