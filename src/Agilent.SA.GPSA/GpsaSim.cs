/*
 * Generates synthetic spectrum-analyzer data for an RTSA result buffer and offers static checks of
 * the detectors chosen for active or displayed traces. The simulator draws a few configured
 * signals with random frequency and amplitude offsets over a sine-modulated noise floor. Each
 * signal and the noise are rendered into a per-column level array and an integer density bitmap,
 * and that array is then copied into result traces and stored as spectrogram or powergram history.
 * SetResultBuffer must run before Simulate, because it sizes every working buffer from the result
 * object. The real-time spectrogram and powergram max-hold several sweeps and flush once a sweep
 * counter reaches UpdateInterval divided by SweepTime.
 */
using System;
using System.Collections.Generic;
using Agilent.SA.Utils;
using Agilent.SAPhysics.Interfaces;

namespace Agilent.SA.GPSA
{
	/// <summary>
	/// State lasts across Simulate calls: the bitmap, the drift and shift counters and the
	/// accumulators keep their values until SetResultBuffer resets them.
	/// </summary>
	public class RtsaSim : IDisposable
	{
		/// <summary>
		/// Release leaves the working buffers null, so SetResultBuffer must be called before
		/// Simulate. Every per-thread Random gets the same seed, so the noise factors repeat from
		/// run to run, while m_randSignalFactors is time-seeded.
		/// </summary>
		public RtsaSim()
		{
			Release();

			// Sized by MaxParallelism because SimulateHistogram hands out one generator per
			// parallel chunk by index.
			m_rands = new Random[ParallelBatch.MaxParallelism];
			for (int i = 0; i < ParallelBatch.MaxParallelism; ++i)
			{
				m_rands[i] = new Random(1000);
			}

			// A second randomizer (to support signal control)
			m_randSignalFactors = new Random();

			// Set up some characteristics of the sim
			SignalDef sig1 = new SignalDef()
			{
				Cf = 1000e6, CfJitter = 0, Ampl = -10, AmplJitter = 0, Presence = 1.0, Width = 1.0
			};
			// Present on about 10% of calls, shifted upward by up to 100e3 in frequency and 9 in
			// amplitude.
			SignalDef sig2 = new SignalDef()
			{
				Cf = 1001e6, CfJitter = 100e3, Ampl = -40, AmplJitter = 9, Presence = 0.1, Width = 1.0
			};
			// Width 2 halves the parabola's fall-off, so this weak signal spreads over more
			// columns than the others.
			SignalDef sig3 = new SignalDef()
			{
				Cf = 998e6, CfJitter = 1e6, Ampl = -70, AmplJitter = 10, Presence = 1.0, Width = 2.0
			};
			m_signals = new List<SignalDef> { sig1, sig2, sig3 };
		}

		public void Dispose()
		{
			Release();
		}

		/// <summary>
		/// Binds a result object: width comes from trace 0's point count and height from the
		/// histogram. Histogram is checked for null before Trace[0] is read. Counters and
		/// accumulators are reset here, so each rebind restarts the real-time cycles.
		/// </summary>
		public void SetResultBuffer(RtsaResults results)
		{
			if (results.Histogram == null)
				throw new System.ArgumentNullException("results", "Bitmap");
			if (results.Trace[0].NumPoints <= 0)
				throw new System.ArgumentOutOfRangeException("results", "Width");
			if (results.Histogram.Height <= 0)
				throw new System.ArgumentOutOfRangeException("results", "Height");

			m_results = results;

			m_width = results.Trace[0].NumPoints;
			m_height = results.Histogram.Height;
			m_histogram = results.Histogram;

			_rtSpecAccumCount = 0;
			_rtPvtAccumCount = 0;
			_pvtDriftNumber = 0;

			// With a step of Span/500 per trace, the drifting peak starts at -149*Span/500, about
			// 30% of the span left of center.
			_shiftCount = -149;
			_shiftNeg = false;

			// Buffers are reallocated only when the width changes, or after Release nulled them.
			// The spectrum accumulator is sized from the spectrogram's MaxWidth, not from the
			// trace width.
			if (m_traceBuf == null || m_traceBuf.Length != m_width)
			{
				m_traceBuf = new int[m_width];
				m_lastTrace = new double[m_width];
				_rtSpectrumAccumulator = new double[m_results.RtSpectrogram.MaxWidth];

				if (m_results.Trace.Length > 1)
				{
					_rtPVTAccumulator = new double[m_results.RtPowergram.MaxWidth];
				}
			}

			// Catches a powergram that appeared or whose MaxWidth changed while the trace width
			// stayed the same.
			if ((_rtPVTAccumulator == null && m_results.Trace.Length > 1) ||
				(_rtPVTAccumulator != null && m_results.RtPowergram.MaxWidth != _rtPVTAccumulator.Length))
			{
				// Powergram exists and max width has changed
				_rtPVTAccumulator = new double[m_results.RtPowergram.MaxWidth];
			}

			// The bitmap only grows, so after a smaller histogram it can be longer than
			// width*height; HistUtils.Clear clears all of it.
			int bitmapLen = results.Histogram.Width * results.Histogram.Height;
			if (m_bitmap == null || bitmapLen > m_bitmap.Length)
			{
				m_bitmap = new int[bitmapLen];
			}

			if (m_time == null)
			{
				m_time = new long[1];
				m_time[0] = 0;
			}

			// Make sure we don't have any NaNs
			var traces = Results.Trace;
			// Every point of every trace starts at the -200 floor.
			ParallelBatch.For(0, Results.Trace.Length, (traceStart, traceEnd) =>
			{
				for (int t = traceStart; t < traceEnd; t++)
				{
					var tr = traces[t];
					ParallelBatch.For(0, m_width, (start, end) =>
						{
							for (int i = start; i < end; ++i)
							{
								tr.Y[i] = -200;
							}
						});
				}
			});
			// -200 lets MaxHold's first Math.Max take the first sweep's values unchanged.
			if (_rtPVTAccumulator != null)
			{
				ParallelBatch.For(0, _rtSpectrumAccumulator.Length, (traceStart, traceEnd) =>
				{
					for (int t = traceStart; t < traceEnd; t++)
					{
						_rtPVTAccumulator[t] = -200;
						_rtSpectrumAccumulator[t] = -200;
					}
				});
			}
		}

		/// <summary>
		/// Drops working buffers but keeps m_bitmap and m_results; Simulate needs SetResultBuffer
		/// again because m_lastTrace and m_traceBuf are null afterward.
		/// </summary>
		public void Release()
		{
			m_histogram = null;
			m_traceBuf = null;
			m_lastTrace = null;
			m_time = null;
			_rtPVTAccumulator = null;
			_rtSpectrumAccumulator = null;
		}

		/// <summary>
		/// The order of steps matters. SimulateHistogram fills m_lastTrace, which the trace,
		/// white-trace and spectrogram steps copy. SimulatePvt fills trace 1 before the powergram
		/// steps store or max-hold it. alternateSource is read only by the white trace when the
		/// data source is not internally simulated.
		/// </summary>
		public void Simulate(SweepParms settings, int[] alternateSource = null)
		{
			if (m_testPatternOnly)
			{
				DoTestPattern();
			}
			else
			{
				// m_lastTrace restarts at the floor so it can take the per-column maximum, and
				// m_traceBuf restarts at zero so SimulateHistogram can count hits from scratch.
				ParallelBatch.For(0, m_width, (start, end) =>
				{
					for (int i = start; i < end; ++i)
					{
						m_lastTrace[i] = -200;
						m_traceBuf[i] = 0;
					}

				});

				// The histogram pass runs whenever any consumer of m_lastTrace is on, not only
				// when the bitmap is wanted.
				var needHist = m_doHist | m_doSpectrogram | m_doTraces;
				if (needHist)
					SimulateHistogram();

				if (m_doTraces)
					SimulateTraces(settings);

				if (this.DoWhiteTrace)
					SimulateWhiteTrace(settings, alternateSource);

				if (m_doSpectrogram)
					SimulateSpectrogram();

				if (m_doPvt)
					SimulatePvt(settings);

				if (m_doPvt && m_doSpectrogram)
					SimulatePowergram(settings);

				if (this._doRtSpectrogram)
					SimulateRtSpectrogram(settings);

				if (this._doRtPowergram)
					SimulateRtPowergram(settings);

				if (settings.WidebandStreaming)
				{
					this.m_results.StreamingMarks = 0;

					// Next(100) < 5 keeps 5 of 100 values, so Mark1 is set on about 5% of calls
					// and Mark2 on about 2%.
					if (settings.WidebandStreamingMark1 && (m_randSignalFactors.Next(100) < 5))
						this.m_results.StreamingMarks |= 0x01; // Mark1 on

					if (settings.WidebandStreamingMark2 && (m_randSignalFactors.Next(100) < 2))
						this.m_results.StreamingMarks |= 0x02; // Mark2 on
				}
			}
		}

		/// <summary>
		/// Each signal passing its Presence draw becomes a parabola in level units: d = peak -
		/// (diff^2)/Width, with diff in pixels. With Width 2, a column 4 pixels off the center is 8
		/// below the peak. Columns keep the highest level in m_lastTrace, and the noise pass fills
		/// only columns that no signal reached at -90.
		/// </summary>
		private void SimulateHistogram()
		{
			double bottom = RefLevel - Range;
			// Row 0 is the bottom level. With height 100 and the defaults RefLevel 0 and Range
			// 110, bottom is -110 and a level of -90 maps to y = 20*0.909 = 18.2, row 18.
			double yScale = m_height / Range;  // yScale is Y-PPD
			// With the default Cf 1e9 and Span 10e6 and width 1000, a signal at 1000e6 lands at
			// (1e9 - 995e6)*1e-4 = column 500.
			double freqToPixX = (double)m_width / Span;  // XScale is X-PPD
			// 10π/width radians per column, which gives five full sine cycles across the width.
			double sineScale = Math.PI * 10 / m_width;  // 5 cycles per screen (units are .5 screea per cycle)
			bool doHist = DoHist;
			int ri = 0;
			// Read before the signal loop, so it holds the pre-signal count, which is zero after
			// Simulate's reset.
			int ed = m_traceBuf[0];

			HistUtils.Clear(m_bitmap, m_bitmap.Length, 0);

			foreach (SignalDef sig in m_signals)
			{
				if (m_randSignalFactors.NextDouble() <= sig.Presence)
				{
					// Jitter only adds, so cf falls in [Cf, Cf+CfJitter) and the peak falls in
					// [Ampl, Ampl+AmplJitter).
					double cf = sig.Cf + m_randSignalFactors.NextDouble() * sig.CfJitter;
					double startIx = (cf - (Cf - Span / 2)) * freqToPixX;
					double peak = sig.Ampl + sig.AmplJitter * m_randSignalFactors.NextDouble();
					double sigWidth = 1.0 / sig.Width;

					ParallelBatch.For(0, m_width, (start, end) =>
						{
							// Calculate values based on gaussian centered on 'startHor' and peaking at 'ampl'
							for (int i = start; i < end; ++i)
							{
								double diff = startIx - i;
								double d = peak - (sigWidth * (diff * diff));
								// Round accordingly to single-precision floats, we will ALWAYS be going to floats
								float f = (float)d;

								if (f > m_lastTrace[i])
								{
									m_lastTrace[i] = f;
								}
								// Only levels at or above -90 count as hits and reach the bitmap;
								// weaker skirts affect m_lastTrace only.
								if (d >= -90)
								{
									// Track all levels >= threshold
									++m_traceBuf[i];

									// Track individual levels if necessary
									if (m_doHist)
									{
										double y = (d - bottom) * yScale;

										int ty = (int)y;
										if (ty >= 0 && ty < m_height)
										{
											int index = (ty * m_width) + i;
											// A signal pixel is set to the full AccumAmount, not
											// added, so overlapping signals do not stack.
											m_bitmap[index] = m_accumAmount;
										}
									}
								}
							}
						});
				}
			}


			// Noise is -90 by default
			double sineOffs = Math.PI * 2.0 * m_randSignalFactors.NextDouble();
			// With the default 200, noise pixels get 50 plus Next(50), so they range from 50 to
			// 99, capped at 255.
			int noiseAmpl = m_accumAmount / 4;

			// While it would appear there is a race condition here, it is equivalent to what the HW does as we iterate.

			ParallelBatch.For(0, m_width, (start, end) =>
				{
					// To avoid multi-threaded conflicts, each thread needs to be assigned one of the randomizer.
					int thread = System.Threading.Interlocked.Increment(ref ri) - 1;
					System.Random rand = m_rands[thread];
					// One factor per chunk, so the sine's swing around -90 (up to ±10) changes
					// from chunk to chunk.
					double factor = rand.NextDouble() * 10;

					for (int i = start; i < end; ++i)
					{
						// Don't scribble over the signals we just did...
						if (m_traceBuf[i] == ed)
						{
							double d = -90 + (factor * Math.Sin(sineOffs + sineScale * i));

							// Round accordingly to single-precision floats, we will ALWAYS be going to floats
							m_lastTrace[i] = (float)d;

							// Track all levels >= threshold
							++m_traceBuf[i];
							if (doHist)
							{
								double y = (d - bottom) * yScale;

								int ty = (int)y;
								if (ty >= 0 && ty < m_height)
								{
									int index = (ty * m_width) + i;
									int val = Math.Min(255, noiseAmpl + rand.Next(noiseAmpl));
									m_bitmap[index] = val;
								}
							}
						}
					}
				});
		}

		/// <summary>
		/// DateTime ticks are 100 ns, so dividing the local-time ticks by 1e7 gives a timestamp in
		/// seconds. Trace 0's Y is stored as the next spectrogram row over Results.Width points.
		/// </summary>
		private void SimulateSpectrogram()
		{
			DateTime dt2 = new DateTime(TimeReader.AbsoluteUTCTimeAsLongInt);
			DateTime tempLocal = dt2.ToLocalTime();
			double arb_time = Convert.ToDouble(tempLocal.Ticks) / Convert.ToDouble(10000000L);

			var traces = Results.Trace;
			traces[0].StoreNextTraceToStorage(0, traces[0].Y,
				Results.Width, (double)arb_time, 0, true, true, false, false);
		}

		/// <summary>
		/// Copies m_lastTrace into each trace over the histogram width, so every trace must have at
		/// least that many points. In dual domain, i != i%2 holds from i = 2 up (2%2 is 0), so only
		/// traces 0 and 1 are written.
		/// </summary>
		private void SimulateTraces(SweepParms settings)
		{
			Spectrum[] traces = Results.Trace;
			int bitmapWidth = m_results.Histogram.Width;

			for (int i = 0; i < traces.Length; ++i)
			{
				if (settings.DualDomain && i != (i % 2))
				{
					// frequency non dual - only trace 1; fdual - trace 1, 2, and tdual - trace 1, 3
					break;
				}

				double[] trace = traces[i].Y;

				ParallelBatch.For(0, bitmapWidth, (start, end) =>
				{
					for (int j = start; j < end; ++j)
					{
						trace[j] = m_lastTrace[j];
					}
				});

				// 15684 each ADC data point is 32.44 KHz apart (last value in tdual table is 2E7 span, 617 points)
				//    if we cant the value by 617, we can get the increments to move the spectrogram is a likely way
				if (DoRtSpectrogram)
				{
					// _shiftCount runs a triangle wave between -200 and 200, one step per trace
					// handled in this loop, and reverses direction at each end.
					if (_shiftNeg == false)
					{
						if (_shiftCount < 200)
						{
							++_shiftCount;
						}
						else
						{
							_shiftNeg = true;
							--_shiftCount;
						}
					}
					else
					{
						if (_shiftCount > -200)
						{
							--_shiftCount;
						}
						else
						{
							_shiftNeg = false;
							++_shiftCount;
						}
					}

					// offset is in Hz, (offset percentage is 40%, 400 divisions, point number is displacement from center) 
					double offset = (double)_shiftCount * (settings.Span / 500);
					this.AddPeak(traces[i], settings.CenterFrequency + offset, 70, 0, traces[i].NumPoints);
				}
			}
		}

		/// <summary>
		/// Resizes trace 1 to DataAmountTimeDomain and fills it with a uniform floor of -80 +
		/// 20*[-0.5, 0.5), which is -90 to -70. Two 100-point bursts of -20 + 10*[-0.5, 0.5), which
		/// is -25 to -15, are then written 400 points apart. The modulo wraps them past the trace
		/// end as _pvtDriftNumber grows.
		/// </summary>
		private void SimulatePvt(SweepParms settings)
		{
			const int i = 1;  // old PVT trace location, will see how this works in GPSA here
							  // trace 1 is old pvt, trace 2 is old spectrum? trace 3 is rt pvt?  (update is trace 4 region) (rear receptor sest used 0, 1, # and 10)
			Spectrum[] traces = Results.Trace;

			if (1 < traces.Length)
			{
				//max out the trace points map to 16384
				int numPoints = settings.DataAmountTimeDomain;

				//resize the trace(s)
				if (traces[i].NumPoints != numPoints)
				{
					traces[i].ForcedResize(numPoints);
				}

				var trace = traces[i];
				trace.ForceTimeDomain = true;

				// not a {sinc} pulse yet, is a square one, use to make cyclical boundaries for plot end/start
				double maxBurstAmp = 10;
				double maxGaussAmp = 20;

				for (int j = 0; j < trace.Y.Length; j++)
				{
					// gaussian noise, 
					// for (+-2)sigma clip around -80 (95% at -80 +- 10 => -70 to -90)
					double gaussian = (-80) + maxGaussAmp * (m_randSignalFactors.NextDouble() - .5);
					trace.Y[j] = gaussian;
				}

				for (int j = 100; j < (200); j++)
				{
					// gaussian noise, 
					// for (+-2)sigma clip around -20 (95% at -20 +- 8 => -12 to -28)
					double gaussian = (-20) + maxBurstAmp * (m_randSignalFactors.NextDouble() - .5);
					trace.Y[(j + _pvtDriftNumber) % traces[i].NumPoints] = gaussian;
					trace.Y[(j + _pvtDriftNumber + 400) % traces[i].NumPoints] = gaussian;
				}

				// The burst drifts by one point per call only while the real-time powergram is
				// enabled.
				if(this._doRtPowergram)
				{
					_pvtDriftNumber++;
				}
			}
		}

		/// <summary>
		/// Stores the trace 1 that SimulatePvt just built as the next powergram row, with the same
		/// seconds timestamp as the spectrogram.
		/// </summary>
		private void SimulatePowergram(SweepParms settings)
		{
			const int i = 1;  // old PVT trace location, will see how this works in GPSA here
							  // trace 1 is old pvt, need to create new traces
			Spectrum[] traces = Results.Trace;

			if (1 < traces.Length)
			{
				DateTime dt2 = new DateTime(TimeReader.AbsoluteUTCTimeAsLongInt);
				DateTime tempLocal = dt2.ToLocalTime();
				double arb_time = Convert.ToDouble(tempLocal.Ticks) / Convert.ToDouble(10000000L);

				//max out the trace points map to 16384
				int numPoints = settings.DataAmountTimeDomain;

				traces[i].StoreNextTraceToStorage(0, traces[i].Y,
					numPoints, (double)arb_time, 0, true, true, false, false);
			}
		}

		/// <summary>
		/// For internal simulation it only mirrors m_lastTrace into trace 0. Otherwise
		/// densitySource is a row-major histogram indexed as row*m_width + column, and it must hold
		/// at least m_width*m_height values. Each detector picks one row per column into
		/// WhiteIndexes, and those rows are then turned into amplitudes.
		/// </summary>
		public void SimulateWhiteTrace(SweepParms settings, int[] densitySource)
		{
			// Reflect if Trace1 is DisplayOff? Note, previous implementation had us skipping simulateHistogram but still having valid data in the trace here

			int[] trace = Results.WhiteIndexes; // is expecting a trace referenced to the green screen as data is flat (0 based)
			double[] traceVals = Results.Trace[0].Y; // Mirror the trace, we need to fixup the zero for the white trace
			int width = m_width;
			int[] hist = densitySource;

			if (settings.DataSourceType == SweepSpec.DataSourceType.InternalSimulated)
			{
				// Just mirror the last trace, its using the actual data form simulate traces.
				ParallelBatch.For(0, width, (start, end) =>
				{
					for (int i = start; i < end; i++)
					{
						traceVals[i] = m_lastTrace[i];
					}
				});
			}
			else
			{
				switch (settings.Detector1)
				{
					// The upward scan keeps overwriting, so the result is the highest row with a
					// nonzero count, or 0 if the column is empty.
					case Agilent.SA.Types.Detector.PeakPositive:
					case Agilent.SA.Types.Detector.Normal:
						ParallelBatch.For(0, width, (start, end) =>
						{
							for (int i = start; i < end; i++)
							{
								int traceHighVal = 0;
								int histIndex = i;

								for (int row = 0; row < m_height; ++row)
								{
									if (hist[histIndex] > 0)
										traceHighVal = row;

									histIndex += m_width;
								}

								trace[i] = traceHighVal;
							}
						});
						break;
					// The downward scan keeps the last hit, which is the lowest nonzero row.
					case Agilent.SA.Types.Detector.PeakNegative:
						ParallelBatch.For(0, width, (start, end) =>
						{
							for (int i = start; i < end; i++)
							{
								int traceHighVal = 0;
								int histIndex = ((m_height - 1) * m_width) + i;

								for (int row = m_height - 1; row >= 0; --row)
								{
									if (hist[histIndex] > 0)
										traceHighVal = row;

									histIndex -= m_width;
								}

								trace[i] = traceHighVal;
							}
						});
						break;
					// Count-weighted mean row with integer division: 1 hit in row 2 and 3 hits in
					// row 4 give (2+12)/4 = 3.
					case Agilent.SA.Types.Detector.SampleDetector:
						ParallelBatch.For(0, width, (start, end) =>
						{
							for (int i = start; i < end; i++)
							{
								int traceSum = 0;
								int histSum = 0;
								int histIndex = i;

								for (int row = 0; row < m_height; ++row)
								{
									int histVal = hist[histIndex];
									traceSum += histVal * row;
									histSum += histVal;

									histIndex += m_width;
								}

								if (histSum == 0)
									trace[i] = 0;
								else
									trace[i] = traceSum / histSum;
							}
						});
						break;
					// The row with the largest count wins. The strict > keeps the lowest row on a
					// tie, and an empty column gives row 0 because 0 beats -1.
					default:
						ParallelBatch.For(0, width, (start, end) =>
						{
							for (int i = start; i < end; i++)
							{
								int maxval = -1;
								int maxrow = 0;
								int histIndex = i;

								for (int row = 0; row < m_height; ++row)
								{
									if (hist[histIndex] > maxval)
									{
										maxval = hist[histIndex];
										maxrow = row;
									}

									histIndex += m_width;
								}

								trace[i] = maxrow;
							}
						});
						break;
				}

				// Full scale is ten divisions. With RefLevel 0, ScalePerDiv 10 and height 100, row
				// 37 becomes -100 + 37*1 = -63.
				double graticuleMinY = settings.ScalePerDiv * 10;
				float minAmpl = (float)(settings.RefLevel - graticuleMinY);
				float incPerIndex = (float)(graticuleMinY / m_height);

				// Fixup the trace data to a set of amplitudes (which correspond to the bitmap)
				ParallelBatch.For(0, width, (start, end) =>
				{
					for (int i = start; i < end; i++)
					{
						traceVals[i] = (float)(minAmpl + (trace[i] * incPerIndex));
					}
				});
			}
		}

		/// <summary>
		/// Fills the bitmap with a fixed ramp: the column term runs 0 to 25 and (normRow*256)%10
		/// adds 0 to 9, so values range from 0 to 34. Traces are left untouched.
		/// </summary>
		protected void DoTestPattern()
		{
			// Produce a reasonable image...
			for (int row = 0; row < m_height; ++row)
			{
				float normRow = ((float)row / (float)m_height);
				int rowOffs = row * m_width;
				for (int col = 0; col < m_width; ++col)
				{
					float normCol = ((float)col / (float)m_width);
					int val = (int)(normCol * 256.0f / 10.0f) + (int)(normRow * 256.0f % 10);
					m_bitmap[rowOffs++] = val;
				}
			}
		}

		/// <summary>
		/// Element-wise maximum over the first numPoints entries; both arrays must be at least that
		/// long.
		/// </summary>
		protected void MaxHold(double[] accumulator, double[] newData, int numPoints)
		{
			int bitmapWidth = numPoints;

			ParallelBatch.For(0, bitmapWidth, (start, end) =>
			{
				for (int j = start; j < end; ++j)
				{
					accumulator[j] = Math.Max(accumulator[j], newData[j]);
				}
			});
		}

		/// <summary>
		/// Needs at least four traces. It max-holds trace 1 into _rtPVTAccumulator and flushes into
		/// trace 3 every ratio calls. With UpdateInterval 1 and SweepTime 0.3 the ratio is 3: calls
		/// 1 to 3 hold, the count reaches 3 on the third call, and trace 3 is then written, the
		/// accumulator reset and the row stored.
		/// </summary>
		public void SimulateRtPvT(SweepParms settings)
		{
			if (Results.Trace.Length > 3)
			{
				int currentAccToRtResultRatio = (int)(settings.UpdateInterval / settings.SweepTime);
				if (currentAccToRtResultRatio < 1)
				{
					currentAccToRtResultRatio = 1;
				}

				int numPoints = settings.DataAmountTimeDomain;

				//resize the trace(s)
				if (Results.Trace[3].NumPoints != numPoints)
				{
					Results.Trace[3].ForcedResize(numPoints);
				}

				Results.Trace[3].ForceTimeDomain = true;

				if (_rtPVTAccumulator != null)
				{
					if (this._rtPvtAccumCount++ < currentAccToRtResultRatio)
					{
						this.MaxHold(this._rtPVTAccumulator, Results.Trace[1].Y, Results.Trace[1].NumPoints);
					}

					if (currentAccToRtResultRatio <= this._rtPvtAccumCount)
					{
						int pointsInSpectrum = this.Results.Trace[3].NumPoints;
						ParallelBatch.For(0, pointsInSpectrum, (start, end) =>
						{
							for (int j = start; j < end; ++j)
							{
								Results.Trace[3].Y[j] = this._rtPVTAccumulator[j];
							}
						});

						this._rtPvtAccumCount = 0;
						ParallelBatch.For(0, this._rtPVTAccumulator.Length, (start, end) =>
						{
							for (int j = start; j < end; ++j)
							{
								this._rtPVTAccumulator[j] = -200;
							}
						});

						DateTime dt2 = new DateTime(TimeReader.AbsoluteUTCTimeAsLongInt);
						DateTime tempLocal = dt2.ToLocalTime();
						double arb_time = Convert.ToDouble(tempLocal.Ticks) / Convert.ToDouble(10000000L);

						var traces = Results.Trace;
						var numPointsX = settings.DataAmountTimeDomain;

						Results.Trace[3].StoreNextTraceToStorage(0, Results.Trace[3].Y,
							numPointsX, (double)arb_time, 0, true, true, false, false);
					}
				}
			}
		}

		/// <summary>
		/// Same cycle as SimulateRtPvT and the same shared counter and accumulator, so calling both
		/// in one sweep advances a single accumulation twice.
		/// </summary>
		public void SimulateRtPowergram(SweepParms settings)
		{
			if (Results.Trace.Length > 3)
			{
				int currentAccToRtResultRatio = (int)(settings.UpdateInterval / settings.SweepTime);
				if (currentAccToRtResultRatio < 1)
				{
					currentAccToRtResultRatio = 1;
				}

				int numPoints = settings.DataAmountTimeDomain;

				//resize the trace(s)
				if (Results.Trace[3].NumPoints != numPoints)
				{
					Results.Trace[3].ForcedResize(numPoints);
				}

				Results.Trace[3].ForceTimeDomain = true;

				if (_rtPVTAccumulator != null)
				{
					if (this._rtPvtAccumCount++ < currentAccToRtResultRatio)
					{
						this.MaxHold(this._rtPVTAccumulator, Results.Trace[1].Y, Results.Trace[1].NumPoints);
					}

					if (currentAccToRtResultRatio <= this._rtPvtAccumCount)
					{
						int pointsInSpectrum = this.Results.Trace[3].NumPoints;
						ParallelBatch.For(0, pointsInSpectrum, (start, end) =>
						{
							for (int j = start; j < end; ++j)
							{
								Results.Trace[3].Y[j] = this._rtPVTAccumulator[j];
							}
						});

						this._rtPvtAccumCount = 0;
						ParallelBatch.For(0, this._rtPVTAccumulator.Length, (start, end) =>
						{
							for (int j = start; j < end; ++j)
							{
								this._rtPVTAccumulator[j] = -200;
							}
						});

						DateTime dt2 = new DateTime(TimeReader.AbsoluteUTCTimeAsLongInt);
						DateTime tempLocal = dt2.ToLocalTime();
						double arb_time = Convert.ToDouble(tempLocal.Ticks) / Convert.ToDouble(10000000L);

						var traces = Results.Trace;
						var numPointsX = settings.DataAmountTimeDomain;

						Results.Trace[3].StoreNextTraceToStorage(0, Results.Trace[3].Y,
							numPointsX, (double)arb_time, 0, true, true, false, false);
					}
				}
			}
		}

		/// <summary>
		/// Needs at least three traces. It max-holds trace 0, which already carries any AddPeak
		/// peak, into _rtSpectrumAccumulator and flushes into trace 2 every
		/// UpdateInterval/SweepTime calls, at least one. The copy covers the accumulator's full
		/// length (RtSpectrogram.MaxWidth), so trace 2 must be at least that long.
		/// </summary>
		public void SimulateRtSpectrogram(SweepParms settings)
		{
			if (Results.Trace.Length > 2)
			{
				int currentAccToRtResultRatio = (int)(settings.UpdateInterval / settings.SweepTime);
				if (currentAccToRtResultRatio < 1)
				{
					currentAccToRtResultRatio = 1;
				}

				if (this._rtSpecAccumCount++ < currentAccToRtResultRatio)
				{
					this.MaxHold(this._rtSpectrumAccumulator, Results.Trace[0].Y, Results.Trace[0].NumPoints);
				}

				if (currentAccToRtResultRatio <= this._rtSpecAccumCount)
				{
					int pointsInSpectrum = this._rtSpectrumAccumulator.Length;
					ParallelBatch.For(0, pointsInSpectrum, (start, end) =>
					{
						for (int j = start; j < end; ++j)
						{
							Results.Trace[2].Y[j] = this._rtSpectrumAccumulator[j];
						}
					});

					this._rtSpecAccumCount = 0;
					ParallelBatch.For(0, this._rtSpectrumAccumulator.Length, (start, end) =>
					{
						for (int j = start; j < end; ++j)
						{
							this._rtSpectrumAccumulator[j] = -200;
						}
					});

					DateTime dt2 = new DateTime(TimeReader.AbsoluteUTCTimeAsLongInt);
					DateTime tempLocal = dt2.ToLocalTime();
					double arb_time = Convert.ToDouble(tempLocal.Ticks) / Convert.ToDouble(10000000L);

					var traces = Results.Trace;

					Results.Trace[2].StoreNextTraceToStorage(0, Results.Trace[2].Y,
						Results.Width, (double)arb_time, 0, true, true, false, false);
				}
			}
		}

		/// <summary>
		/// Adds Util.Gauss(amp, x, cf, hw) onto the existing values in [start, end), so the peak
		/// stacks on the copied trace. hw is one 35th of the trace span, about 285.7e3 for a 10e6
		/// span.
		/// </summary>
		private void AddPeak(Spectrum trace, double cf, double amp, int start, int end)
		{
			double hw = trace.Span / 35.0;
			double[] y = trace.Y;
			double[] x = trace.X;

			ParallelBatch.For(start, end, (ia, ib) =>
			{
				for (int i = ia; i < ib; ++i)
				{
					y[i] += 0 + Util.Gauss(amp, x[i], cf, hw);
				}
			});
		}

		public int AccumAmount { get { return m_accumAmount; } set { m_accumAmount = value; } }
		/// <summary>
		/// RefLevel and Range set the level window that SimulateHistogram maps onto rows; with the
		/// defaults 0 and 110 it spans -110 to 0.
		/// </summary>
		public double RefLevel { get { return m_refLevel; } set { m_refLevel = value; } }
		public double Range { get { return m_range; } set { m_range = value; } }
		public double Cf { get { return m_cf; } set { m_cf = value; } }
		/// <summary>
		/// Cf and Span set the frequency window mapped onto columns; the defaults cover 995e6 to
		/// 1005e6, which holds all three signals.
		/// </summary>
		public double Span { get { return m_span; } set { m_span = value; } }
		public bool DoHist { get { return m_doHist; } set { m_doHist = value; } }
		public bool DoTraces { get { return m_doTraces; } set { m_doTraces = value; } }
		public bool DoSpectrogram { get { return m_doSpectrogram; } set { m_doSpectrogram = value; } }
		public bool DoPvt { get { return m_doPvt; } set { m_doPvt = value; } }
		public bool DoRtSpectrogram { get { return _doRtSpectrogram; } set { _doRtSpectrogram = value; } }
		public bool DoRtPowergram { get { return _doRtPowergram; } set { _doRtPowergram = value; } }
		public bool TestPatternOnly { get { return m_testPatternOnly; } set { m_testPatternOnly = value; } }
		/// <summary>
		/// An auto-property that defaults to false, unlike the other flags.
		/// </summary>
		public bool DoWhiteTrace { get; set; }

		public RtsaResults Results { get { return m_results; } }
		/// <summary>
		/// Can be longer than the current histogram, because the bitmap never shrinks.
		/// </summary>
		public int[] SimBitmap { get { return m_bitmap; } }

		/// <summary>
		/// Cf and Ampl are base values that CfJitter and AmplJitter raise by a random fraction.
		/// Width divides the squared pixel distance, and Presence is the chance per call that the
		/// signal is drawn.
		/// </summary>
		protected class SignalDef
		{
			public double Cf { get; set; }
			public double CfJitter { get; set; }
			public double Width { get; set; }
			public double Presence { get; set; }
			public double Ampl { get; set; }
			public double AmplJitter { get; set; }
		}

		/// <summary>
		/// Pixel value for signal hits; the noise pass uses a quarter of it as its base.
		/// </summary>
		private int m_accumAmount = 200;
		private double m_range = 110;
		private double m_cf = 1e9;
		private double m_span = 10e6;
		private bool m_doHist = true;
		private bool m_doTraces = true;
		private bool m_doSpectrogram = true;
		private bool m_doPvt = true;
		private bool _doRtSpectrogram = true;
		private bool _doRtPowergram = true;

		private int m_width;
		private int m_height;
		private Random[] m_rands;
		private Random m_randSignalFactors;
		private RtsaResults m_results;
		private List<SignalDef> m_signals;
		/// <summary>
		/// Per column, the number of levels at or above -90 written this call.
		/// </summary>
		private int[] m_traceBuf;
		/// <summary>
		/// Per column, the highest level from the last histogram pass, as float-rounded doubles.
		/// </summary>
		private double[] m_lastTrace;
		private double[] _rtSpectrumAccumulator;
		private double[] _rtPVTAccumulator;
		private RtsaHistogram m_histogram;
		private int[] m_bitmap;
		private long[] m_time;

		/// <summary>
		/// Sweeps held since the last real-time flush, one counter per accumulator.
		/// </summary>
		private int _rtSpecAccumCount;
		private int _rtPvtAccumCount;
		/// <summary>
		/// Offset that moves the PVT bursts; it wraps through the modulo in SimulatePvt.
		/// </summary>
		private int _pvtDriftNumber;

		private int _shiftCount;
		private bool _shiftNeg;

		private double m_refLevel;
		private bool m_testPatternOnly;
    }

	public class DetectorUIRules
	{
		/// <summary>
		/// True if any active trace uses one of the three CISPR detectors. det must have at least
		/// as many entries as trActive.
		/// </summary>
		public static bool IsDetectorCispr(bool[] trActive, Agilent.SA.Types.Detector[] det)
		{
			bool isCisp = false;

			for (int i = 0; i < trActive.Length; i++)
			{
				if (trActive[i])
				{
					if (det[i] == Agilent.SA.Types.Detector.CisprAveragePower ||
						det[i] == Agilent.SA.Types.Detector.CisprQuasiPeak ||
						det[i] == Agilent.SA.Types.Detector.CisprRmsAverage)
					{
						isCisp = true;
					}
				}
			}

			return isCisp;
		}

		public static bool IsDetectorMil(bool[] trActive, Agilent.SA.Types.Detector[] det)
		{
			bool isMil = false;

			return isMil;
		}

		/// <summary>
		/// The same CISPR test as IsDetectorCispr, applied to display-on flags instead of active
		/// flags.
		/// </summary>
		public static bool IsDetCisprAndTraceDisplayOn(bool[] trDisp, Agilent.SA.Types.Detector[] det)
		{
			bool isCisp = false;

			for (int i = 0; i < trDisp.Length; i++)
			{
				if (trDisp[i])
				{
					if (det[i] == Agilent.SA.Types.Detector.CisprAveragePower ||
						det[i] == Agilent.SA.Types.Detector.CisprQuasiPeak ||
						det[i] == Agilent.SA.Types.Detector.CisprRmsAverage)
					{
						isCisp = true;
					}
				}
			}

			return isCisp;
		}

		public static bool IsDetMilAndTraceDisplayOn(bool[] trDisp, Agilent.SA.Types.Detector[] det)
		{
			bool isMil = false;

			return isMil;
		}
	}
}
