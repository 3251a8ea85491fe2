/*
 * Simulates a sweeping data source with no hardware, producing synthetic traces chosen by the
 * configured simulation type. Initiate works out how many points arrive per update tick and wakes
 * a worker thread, created once and reused for later sweeps. On each wake the worker's SimPostData
 * signals armed and triggered, then advances m_rawValid in tick-sized steps with a new-data signal
 * after each, and signals complete unless aborted. ProcessRawData fills trace points from
 * m_destValid up to the current m_rawValid and then moves m_destValid forward, so each call writes
 * only newly arrived points. Both counters are guarded by lock(this), and m_done lets Abort wait
 * until the worker has left the sweep.
 */
using System;
using System.Globalization;
using System.Threading;
using System.Diagnostics;
using System.Collections;
using Agilent.SA.Types;
using Agilent.SA.Vxd;
using Agilent.SA.GpsaTypes;
using Agilent.SA.Utils;
using Agilent.SA.MAC;

namespace Agilent.SA.GPSA
{
	/// <summary>
	/// This bucketprovider fakes data from time to time, and will handle that differently from 
	/// the ParallelPortBucketProvider.
	/// 
	/// </summary>
	public class FakeBucketProvider : BucketProvider	{
        /// <summary>
        /// Shared by all instances and installed as the base class debug switch in the constructor.
        /// </summary>
        protected static TraceSwitch m_debugFakeBucket = new DiagTraceSwitch("FakeBucketProvider", "Fake Bucket Provider");
		/// <summary>
		/// Auto-reset, so each Set in Initiate or Dispose releases exactly one pass of the worker
		/// loop.
		/// </summary>
		AutoResetEvent m_working;
		/// <summary>
		/// Cleared when a sweep starts and set by the worker after SimPostData returns; Abort
		/// blocks on it.
		/// </summary>
		ManualResetEvent m_done;
		Thread m_worker;
		Random m_rand;
		/// <summary>
		/// Index up to which ProcessRawData has already written synthetic data into the traces.
		/// </summary>
		private int m_destValid;
		/// <summary>
		/// Number of points the simulated sweep has produced so far; advanced only by the worker
		/// under the lock.
		/// </summary>
		int m_rawValid;
		int m_tickBuckets;
		double m_tickTime;
		/// <summary>
		/// Drift and shift counters bounce between fixed limits and persist across calls and
		/// sweeps, so peaks move a little on every ProcessRawData call.
		/// </summary>
		int m_driftCount;
		bool m_driftNeg;
		int m_shiftCount;
		bool m_shiftNeg;
		/// <summary>
		/// Volatile because the worker thread polls it while Dispose sets it from another thread.
		/// </summary>
		volatile bool m_disposed;

		public FakeBucketProvider(Hashtable platformConfig,ArrayManagerObserver parentArrManObserver, object syncRoot)
            : base("FakeBucketProvider", platformConfig, parentArrManObserver, syncRoot) 
		{
			m_debug = m_debugFakeBucket;
			m_abort = false;
			m_rand = new Random();
			m_working = new AutoResetEvent(false);
			// Starts signaled, so Abort before any sweep returns at once.
			m_done = new ManualResetEvent(true);
			m_driftCount = 0;
			m_driftNeg = false;
			// FreqOscillate and SlowDrift both start from this value and share it.
			m_shiftCount = -149;
			m_shiftNeg = false;

			m_canCorrectNoise = true;
        }

		protected override void Dispose(bool disposing) 
		{
			if (m_disposed) 
				return;

			if (disposing) 
			{
				if (m_worker != null) 
				{
					// Set before waking the worker so its check right after WaitOne sees it and
					// leaves the loop; Join then waits for that exit.
					m_disposed = true;
					m_working.Set();
					m_worker.Join();
				}
			}
			m_worker = null;
			base.Dispose(disposing);
			m_disposed = true;	// set this at the end so that we can still call the base class Dispose
		} 

		/// <summary>
		/// Thsi one actually fires off the fake sweep
		/// </summary>
		public override void Initiate(Spectrum[] traces, ChannelPowerCollection channelPower)
		{
			// The tick time is clamped to the sweep time, and the points per tick are its share of
			// the sweep, kept within 1..DataAmount.
			base.Initiate(traces, channelPower);
            int nPoints = m_config.DataAmount;
            double sweepTime = m_config.SweepTime;
			m_tickTime = m_config.UpdateInterval;
			if (m_tickTime > sweepTime)
				m_tickTime = sweepTime;
			if (m_tickTime > 0)
			{
				// E.g. sweep 0.1 s, interval 0.02 s, 1001 points: 0.2 * 1001 = 200.2, so 200
				// points per tick.
				m_tickBuckets = (int) ((m_tickTime / sweepTime) * nPoints);
				if (m_tickBuckets < 1)
					m_tickBuckets = 1;
				if (m_tickBuckets > nPoints)
					m_tickBuckets = nPoints;
			}
			else
			{
				// A non-positive interval, or a zero sweep time, delivers the whole sweep in one
				// tick.
				m_tickTime = sweepTime;
				m_tickBuckets = nPoints;
			}

			m_rawValid = 0;
			m_destValid = 0;
            if (m_worker == null)
            {
                // The worker runs under a fixed en-US culture.
                m_worker = new Thread(FakeDataThread);
                m_worker.CurrentCulture = new CultureInfo("en-US");
                m_worker.Start();
            }

            // m_done is reset before waking the worker so an Abort from here on waits for this
            // sweep to end.
            m_done.Reset();
			m_working.Set();
		}

		public override void Abort() 
		{
			base.Abort();
			// After the base abort, waits until the worker signals m_done, i.e. after SimPostData
			// has returned, before reporting the abort.
			m_done.WaitOne();
			SignalAborted();
		}

		/// <summary>
		/// Produce fake data
		/// </summary>
		public override void ProcessRawData()
		{
			// Holding the lock stops the worker from advancing m_rawValid mid-fill, so every trace
			// gets the same range.
			lock(this)
			{
				Spectrum[] traces = m_traces;
				int valid = m_rawValid;
                for (int i = 0; i < m_config.SimultaneousTraces; i++)
                {
                    // Any unlisted simulation type falls back to plain noise.
                    switch (m_config.SimulationType)
                    {
                        case SweepSpec.SimulationType.Noise:
                        default:
                            this.SimpleNoise(traces[i]);
                            break;
                        case SweepSpec.SimulationType.Peak:
                            // test feedthru and such.
                            this.SimpleNoise(traces[i]);
                            // The new range is first filled with noise and then passed to
                            // Util.ModifyTrace.
                            Util.ModifyTrace(traces[i], 0, m_destValid, valid);
                            break;
                        case SweepSpec.SimulationType.ThreePeak:
                            this.BetterNoise(traces[i], 0.0003, 0.0002);
                            AddPeak(traces[i], 13.2e9, 80.0, m_destValid, valid);
                            AddPeak(traces[i], 15.0e9, 40.0, m_destValid, valid);
                            AddPeak(traces[i], 17.0e9, 20.0, m_destValid, valid);
                            break;
                        case SweepSpec.SimulationType.MultiPeakFixed:
                            this.BetterNoise(traces[i], 0.0, 0.0002);
                            AddPeak(traces[i], 7.0e9, 72.0, m_destValid, valid);
                            AddPeak(traces[i], 9.0e9, 81.0, m_destValid, valid);
                            AddPeak(traces[i], 11.0e9, 104.0, m_destValid, valid);
                            AddPeak(traces[i], 13.0e9, 135.0, m_destValid, valid);
                            AddPeak(traces[i], 15.0e9, 106.0, m_destValid, valid);
                            AddPeak(traces[i], 17.0e9, 84.0, m_destValid, valid);
                            AddPeak(traces[i], 17.65e9, 79.0, m_destValid, valid);
                            AddPeak(traces[i], 19.0e9, 74.0, m_destValid, valid);
                            break;
                        case SweepSpec.SimulationType.Stepped:
                            // N-iterations
                            {
                                // E.g. 1001 points: inc 200, end 1000, points 0..199 get -95 dB,
                                // 200..399 get -75 dB, up to -15 dB for 800..999; point 1000
                                // copies its predecessor.
                                int n = 5;
                                {
                                    int inc = m_config.DataAmount / n;
                                    int end = inc * n;
                                    double start = -95.0;
                                    double delta = 20.0;
                                    //fake the amplitude feedthough
                                    Spectrum trace = traces[i];
                                    double[] y = trace.Y;
                                    for (int k = m_destValid; k < valid; k++)
                                    {
                                        if (k >= end)
                                            y[k] = y[k - 1];
                                        else
                                            y[k] = start + (k / inc) * delta;
                                    }
                                }
                            }
                            break;
                        case SweepSpec.SimulationType.Falloff:
                            {
                                Spectrum trace = traces[i];
                                for (int k = m_destValid; k < valid; k++)
                                {
                                    // A downward parabola in point index, e.g. point 100 gives
                                    // -0.015 * 100 - 10 = -11.5 dB.
                                    double y = (double)k / 10.0;
                                    trace.Y[k] = -1.0 * (0.015 * y * y) - 10; 
                                }
                            }
                            break;
                        case SweepSpec.SimulationType.SignalDrift:
                            this.BetterNoise(traces[i], 0.0, 0.0002);
                            // The counter climbs to 20, then falls to -20 and back, one step per
                            // trace per call, moving all three peaks by up to 2 GHz either way.
                            if (!m_driftNeg)
                                if (m_driftCount < 20)
                                    m_driftCount++;
                                else
                                {
                                    m_driftNeg = true;
                                    m_driftCount--;
                                }
                            else
                                if (m_driftCount > -20)
                                    m_driftCount--;
                                else
                                {
                                    m_driftNeg = false;
                                    m_driftCount++;
                                }
                            double newCF = m_driftCount * 100000000.0;
                            AddPeak(traces[i], 13.2e9 + newCF, 80.0, m_destValid, valid);
                            AddPeak(traces[i], 15.0e9 + newCF, 40.0, m_destValid, valid);
                            AddPeak(traces[i], 17.0e9 + newCF, 20.0, m_destValid, valid);
                            break;
                        case SweepSpec.SimulationType.SkinnyPeak:
                            this.BetterNoise(traces[i], 0.004, 0.001);
                            // one wide peak, two narrow peaks.
                            Spectrum t = traces[i];
                            // Writes fixed indices regardless of the new-data range, so traces
                            // need at least 202 points.
                            t.Y[40] = -10;
                            t.Y[80] = -15;
                            t.Y[120] = -20;
                            t.Y[159] = -25;
                            t.Y[160] = -10.5;
                            t.Y[200] = -15.5;
                            t.Y[201] = -25;
                            break;
                        case SweepSpec.SimulationType.AmptdRef50:
                            {
                                Spectrum t1 = traces[i];
                                SimpleNoise(t1);
                                Fake50MHzSignal(t1);
                                break;
                            }
                        case SweepSpec.SimulationType.AmptdRef50NoNoise:
                            {
                                Spectrum t2 = traces[i];
                                // Ensure that the noise is as close to zero as possible
                                double amplitude = -84.0;
                                for (int y = m_destValid; y < valid; y++)
                                {
                                    t2.Y[y] = amplitude;
                                }
                                Fake50MHzSignal(t2);
                                break;
                            }
                        case SweepSpec.SimulationType.LOFeedthru:
                            {
                                SimpleNoise(traces[i]);
                                Spectrum t1 = traces[i];

                                if (t1.StartFreq < 0.0 && t1.StopFreq > 0.0)
                                {
                                    // Index of 0 Hz on the grid, e.g. start -1 MHz, span 10 MHz,
                                    // 11 points: step 1 MHz, index 1.
                                    double center = (-0.0 - t1.StartFreq) / (t1.Span / (t1.NumPoints - 1));

                                    int intCenter = (int)Math.Round(center, 0);
                                    int width = 40;

                                    // Wide spans narrow the skirt, e.g. a 10 GHz span gives width
                                    // 4, so only offsets 0 and 1 are drawn.
                                    if (t1.Span > 1e9)
                                        width = (int)Math.Max(3, 40e9 / t1.Span);

                                    t1.Y[intCenter] = -50;
                                    for (int j = 0; j < width / 2; j++)
                                    {
                                        // Each skirt step falls by 0.2 * j squared dB and only
                                        // raises points above the noise; it is drawn only when
                                        // both mirror points are in range.
                                        if ((intCenter + j < t1.NumPoints - 1) && (intCenter - j >= 0))
                                        {
                                            double amp = -50 - .2 * j * j;
                                            t1.Y[intCenter + j] = Math.Max(t1.Y[intCenter + j], amp);
                                            t1.Y[intCenter - j] = Math.Max(t1.Y[intCenter - j], amp);

                                            // Beyond offset 3, up to 2 dB of random ripple is
                                            // added to each side.
                                            if (j > 3)
                                            {
                                                t1.Y[intCenter + j] += m_rand.NextDouble() * 2.0;
                                                t1.Y[intCenter - j] += m_rand.NextDouble() * 2.0;
                                            }

                                        }
                                    }
                                }
                                break;
                            }
                        case SweepSpec.SimulationType.WideBurst:
                            {
                                BetterNoise(traces[i], 0.0002, 0.0);
                                Spectrum t1 = traces[i];
                                double noiseNorm = 25;

                                // Points from 200 write a symmetric burst: where sinc is negative
                                // the value is noise around -20 dB, elsewhere a Hann-shaped skirt
                                // with noise, limited to points below 800 and the trace length.
                                for (int j = 200; j < 800 && j < t1.Y.Length; j++)
                                {
                                    int pnt = j - 200;
                                    double x = Math.Abs(-2.2 + .00734 * pnt) - 1.498;
                                    double sinc = x * 1.181818;

                                    if (sinc > 1) // off screen
                                        break;

                                    if (sinc < 0)
                                    {
                                        // noise
                                        t1.Y[j] = -20 + noiseNorm * (m_rand.NextDouble() - .5);
                                    }
                                    else
                                    {
                                        // At sinc 0 the Hann term is 1, giving 20 * log10(0.1) =
                                        // -20 dB, so the skirt meets the noise level.
                                        double hann = 0.5 * (1 + Math.Cos(3.71 * sinc));
                                        double sincpower = 0.1 * hann;
                                        t1.Y[j] = 20 * Math.Log10(sincpower) + noiseNorm * (m_rand.NextDouble() - .5);
                                    }

                                }
                                break;
                            }
                        case SweepSpec.SimulationType.ThreeBurst:
                            {
                                BetterNoise(traces[i], 0.0002, 0.0);
                                Spectrum t1 = traces[i];
                                double noiseNorm = 10;

                                // One random value per step is copied to three places 330 points
                                // apart, giving three identical bursts, each write bounds-checked.
                                for (int j = 120; j < 200; j++)
                                {
                                    double random = -20 + noiseNorm * (m_rand.NextDouble() - .5);

                                    if (j < t1.Y.Length)
                                        t1.Y[j] = random;
                                    if (j + 330 < t1.Y.Length)
                                        t1.Y[j + 330] = random;
                                    if (j + 660 < t1.Y.Length)
                                        t1.Y[j + 660] = random;
                                }
                                break;
                            }
                        case SweepSpec.SimulationType.FreqOscillate:
                            {
                                BetterNoise(traces[i], 0.0005, 0.0002);
                                // Bounces between -200 and 200 at 50 MHz per step, so the peak
                                // sweeps up to 10 GHz either side of 13.2 GHz.
                                if (!m_shiftNeg)
                                    if (m_shiftCount < 200)
                                        m_shiftCount++;
                                    else
                                    {
                                        m_shiftNeg = true;
                                        m_shiftCount--;
                                    }
                                else
                                    if (m_shiftCount > -200)
                                        m_shiftCount--;
                                    else
                                    {
                                        m_shiftNeg = false;
                                        m_shiftCount++;
                                    }
                                double CF = m_shiftCount * 50000000.0;
                                AddPeak(traces[i], 13.2e9 + CF, 70.0, m_destValid, valid);
                                break;
                            }
                        case SweepSpec.SimulationType.SlowDrift:
                            {
                                BetterNoise(traces[i], 0.0005, 0.0002);
                                // Uses the same counter and direction as FreqOscillate but with
                                // limits of ±2000 and 5 MHz steps.
                                if (!m_shiftNeg)
                                    if (m_shiftCount < 2000)
                                        m_shiftCount++;
                                    else
                                    {
                                        m_shiftNeg = true;
                                        m_shiftCount--;
                                    }
                                else
                                    if (m_shiftCount > -2000)
                                    m_shiftCount--;
                                else
                                {
                                    m_shiftNeg = false;
                                    m_shiftCount++;
                                }
                                double CF = m_shiftCount * 5000000.0;
                                FakeSingleTone(traces[i], 13.2e9 + CF, -20.0);
                                break;
                            }
                    }
                    // Every trace reports the same valid count, matching the snapshot taken under
                    // the lock.
                    traces[i].NumValidPoints = valid;
				}
				// Advanced only after all traces, so each one is filled over the same range.
				m_destValid = valid;
			}
		}

		/// <summary>
		/// Draws a -25 dB peak at the 50 MHz bin with the same narrowing and 0.2 * j squared skirt
		/// as the LO case, when 50 MHz lies inside the span.
		/// </summary>
		void Fake50MHzSignal(Spectrum trace)
		{
			if (trace.StartFreq < 50e6 && trace.StopFreq > 50e6)
			{
				double center = (50e6 - trace.StartFreq) / (trace.Span / (trace.NumPoints - 1));

				int intCenter = (int)Math.Round(center, 0);
				int width = 40;

				if (trace.Span > 1e9)
					width = (int)Math.Max(3, 40e9 / trace.Span);

				trace.Y[intCenter] = -25;


				for (int j = 0; j < width / 2; j++)
				{
					if ((intCenter + j < trace.NumPoints - 1) && (intCenter - j >= 0))
					{
						double amp = -25 - .2 * j * j;

						trace.Y[intCenter + j] = Math.Max(trace.Y[intCenter + j], amp);
						trace.Y[intCenter - j] = Math.Max(trace.Y[intCenter - j], amp);
					}
				}
			}
		}


        /// <summary>
        /// Draws a peak of the given amplitude at the nearest bin to freq when freq lies inside the
        /// span, with a fixed 20-point half-width that wide spans do not narrow.
        /// </summary>
        public void FakeSingleTone(Spectrum trace, double freq, double ampl)
        {

            if (trace.StartFreq < freq && trace.StopFreq > freq)
            {
                double center = (freq - trace.StartFreq) / (trace.Span / (trace.NumPoints - 1));

                int intCenter = (int)Math.Round(center, 0);
                int width = 40;



                trace.Y[intCenter] = ampl;
                for (int j = 0; j < width / 2; j++)
                {
                    if ((intCenter + j < trace.NumPoints - 1) && (intCenter - j >= 0))
                    {
                        double amp = ampl - .2 * j * j;
                        trace.Y[intCenter + j] = Math.Max(trace.Y[intCenter + j], amp);
                        trace.Y[intCenter - j] = Math.Max(trace.Y[intCenter - j], amp);
                    }
                }
            }
        }



        /// <summary>
        /// Fills the new range in parallel batches; each batch builds its own Random because a
        /// single Random must not be shared across threads.
        /// </summary>
        private void SimpleNoise(Spectrum trace)
        {
            double[] arr = trace.Y;

            ParallelBatch.For(m_destValid, m_rawValid, (begin, end) =>
            {
                Random random = new Random();
                for (int i = begin; i < end; i++)
                {
                    // Even indices land 2 dB up and odd ones 2 dB down, so even points fall in
                    // [-82, -80) dB and odd ones in [-86, -84) dB.
                    int sign = (i == (i / 2) * 2) ? 1 : -1;
                    arr[i] = -84.0 + random.NextDouble() * 2;
                    arr[i] += 2.0 * sign;
                }
            });
        }

        /// <summary>
        /// Draws a random power in [ambient, ambient + noiseAmpl) and converts it to dB, e.g.
        /// 0.0003 and 0.0002 give about -74 to -66 dB.
        /// </summary>
        private void BetterNoise(Spectrum trace, double noiseAmpl, double ambient)
        {
            double[] arr = trace.Y;

            ParallelBatch.For(m_destValid, m_rawValid, (begin, end) =>
            {
                var random = new Random();
                for (int i = begin; i < end; i++)
                {
                    double pwr = random.NextDouble() * noiseAmpl + ambient;
                    double amp = 20.0 * Math.Log10(pwr);
                    arr[i] = amp;
                }
            });
        }

        /// <summary>
        /// Adds Util.Gauss of each point's frequency, shifted by -10 dB, over [start, end); the
        /// width argument is the span divided by 35, e.g. 1 GHz for a 35 GHz span.
        /// </summary>
        private static void AddPeak(Spectrum trace, double cf, double amp, int start, int end)
        {
            double hw = trace.Span / 35.0;
            double[] traceY = trace.Y;
            double[] traceX = trace.X;

            ParallelBatch.For(start, end, (ia, ib) =>
            {
                for (int i = ia; i < ib; i++)
                    traceY[i] += -10.0 + Util.Gauss(amp, traceX[i], cf, hw);
            });
        }

		/// <summary>
		/// Runs in own thread
		/// </summary>
		private void FakeDataThread()
		{
			Thread.CurrentThread.Name = "FakeBuckets";
			while (!m_disposed) 
			{
				m_working.WaitOne();
				if (m_disposed)
					break;

				// m_done is set whether the sweep completed or aborted, so Abort never waits past
				// an early return.
				SimPostData();
				m_done.Set();
			}
		}

		/// <summary>
		/// Drives one sweep's timing: the arm and trigger signals, then one m_tickBuckets step per
		/// tick until DataAmount points exist.
		/// </summary>
		private void SimPostData()
		{
            int nPoints = m_config.DataAmount;
			SignalTriggerArmed();

			if (m_config.TriggerType == Types.TriggerSource.SingleManual)
			{
				// A single manual trigger simulates about 5 s of waiting (501 sleeps of 10 ms),
				// checking for abort each time.
				int manualCount = 500;
				while(manualCount-- >= 0)
				{
					Thread.Sleep(10);
					if (m_abort)
						return;
				}
			}
			SignalTriggered();
			// Tick time in 10 ms sleeps, e.g. 0.02 s gives 2; under 10 ms gives 0.
			int ticks = (int)(m_tickTime * 1000) / 10;
			while (m_rawValid != nPoints) 
			{
				// With no tick sleeps, the thread still yields once per step.
				if (ticks == 0)
					Thread.Sleep(0);
				for (int i = 0; i < ticks; i++)
				{
					Thread.Sleep(10);	// only millsec give priority to thread
					if (m_abort)
						return;
				}
				// Advancing under the same lock as ProcessRawData keeps the reader's range
				// consistent; the last step is capped at DataAmount.
				lock(this)	
				{
					int next = m_rawValid + m_tickBuckets;
					if (next > nPoints)
						next = nPoints;
					m_rawValid = next;
				}
				SignalNewData();
			}
			// An abort noticed during the final sleep returns early, so SignalComplete is raised
			// only for unaborted sweeps.
			if (!m_abort)
				SignalComplete();
		}
	}
}
