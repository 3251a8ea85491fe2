using System;
using System.Linq;
using System.Threading;
using Agilent.SA.GPSA;
using Agilent.SA.Types;
using Agilent.SA.Utils;
using Agilent.SAPhysics.RealTimeSA;
using Xunit;

namespace GpsaEngine.Tests
{
    /// <summary>
    /// Real-time SA: density, spectrum, spectrogram, power vs time and powergram, on the engine's own
    /// simulator (RtsaSim) and on the real-time request of the physics stand-in.
    /// </summary>
    public class RtsaTests
    {
        // 1001 points over 10 MHz: 10 kHz a bin. 225 density rows over 100 dB: 0.44 dB a row.
        private const double Cf = 1e9;
        private const double Span = 10e6;
        /// <summary>
        /// 1001 points cover 1000 intervals, so one point is Span / 1000 = 10 kHz. Trace index 500
        /// is Cf, and index 700 is Cf + 200 * 10 kHz = 1.002 GHz, where several tests put their
        /// tone.
        /// </summary>
        private const double Bin = Span / 1000;
        /// <summary>
        /// Bottom and Range give the display scale, which Rtsa sets from them. TopDensityLevel and
        /// the white-trace test use the same two values to map a density row to dBm.
        /// </summary>
        private const double Bottom = -100;
        private const double Range = 100;

        private static void Rtsa(SweepParms p, bool sim, int count)
        {
            p.AcquisitionTech = AcquisitionTech.RTSA;
            p.DataSourceType = sim ? SweepSpec.DataSourceType.InternalSimulated : SweepSpec.DataSourceType.HadsDirect;
            p.CenterFrequency = Cf;
            p.Span = Span;
            // Reference level 0 dBm and 10 dB per division over 10 divisions give a display from
            // -100 to 0 dBm, matching Bottom and Range.
            p.RefLevel = Bottom + Range;
            p.ScalePerDiv = Range / 10;
            p.FFTWindowLength = 1024;
            // A count of 0 is used by ContinuousAcquisitionRunsUntilAborted, where acquisition
            // goes on until Abort.
            p.AcquisitionCount = count;
            p.DoSpectrum[0] = true;
        }

        /// <summary>Trace 0 and up spectra, trace 1 and 3 power vs time over the stand-in's PvT bins.</summary>
        private static void TimeDomain(SweepParms p, int traces)
        {
            p.SimultaneousTraces = traces;
            p.DualDomain = true;
            // Traces 1 and 3 carry power vs time, so trace 0 and any trace from 2 up hold spectra.
            p.TimeDomainTraceIndex = new[] { 1, 3 };
            p.DataAmountTimeDomain = RealTimeSARequest.PvtBins;
        }

        /// <summary>Level (dBm) of the highest lit density row of a column, and its density.</summary>
        private static double TopDensityLevel(RtsaHistogram map, int column, out float density)
        {
            density = 0;
            // -1 means no lit row. If a column is empty, the result is half a row below Bottom
            // instead of an error.
            int top = -1;
            for (int row = 0; row < map.Height; row++)
            {
                // The map is stored row by row, so a column's cells are Width apart. Rows ascend,
                // so the last lit row found is the highest in level.
                float d = map.DensityMap[row * map.Width + column];
                if (d > 0)
                {
                    top = row;
                    density = d;
                }
            }
            // Returns the row centre. With 225 rows, row 200 gives -100 + 200.5 * 100 / 225 ≈
            // -10.89 dBm.
            return Bottom + (top + 0.5) * Range / map.Height;
        }

        private static double[] Valid(Spectrum trace)
        {
            return trace.Y.Take(trace.NumValidPoints).ToArray();
        }

        private static double[] Scan(RtsaSpectrogram gram, int scan)
        {
            gram.GetScan(scan, out double[] data, out int offset, out long time);
            // GetScan hands back a buffer in which the scan starts at offset, so only Width values
            // from there belong to this scan.
            return data.Skip(offset).Take(gram.Width).ToArray();
        }

        /// <summary>Runs one sweep; no part of the engine may have failed on the way.</summary>
        private static void Sweep(Agilent.SA.GPSA.GpsaEngine engine, Action<SweepParms> configure)
        {
            object fatal = null;
            // The handler only records the exception. The assert below reports it on the test
            // thread after the sweep returns.
            UnhandledExceptionEventHandler onFatal = (s, e) => fatal = e.ExceptionObject;
            engine.FatalError += onFatal;
            try
            {
                Harness.Sweep(engine, configure);
            }
            finally
            {
                // Detaching in finally keeps the handler from outliving this sweep when the engine
                // is swept again in the same test.
                engine.FatalError -= onFatal;
            }
            Assert.Null(fatal);
        }

        private static void PeakAtMarker(Agilent.SA.GPSA.GpsaEngine engine, double hz, double dBm)
        {
            engine.Markers[0].Mode = MarkerMode.Normal;
            Assert.True(engine.PeakSearch(1, PeakSearchType.MAX));
            // Allows one 10 kHz bin either way for where the peak search settles.
            Assert.InRange(engine.Markers[0].X, hz - Bin, hz + Bin);
            Assert.InRange(engine.Markers[0].Y, dBm - 0.5, dBm + 0.5);
        }

        [Fact]
        public void SimulatorSignalsShowInTraceAndDensityMap()
        {
            using (var engine = Harness.NewEngine())
            {
                Sweep(engine, p =>
                {
                    Rtsa(p, true, 2);
                    p.DoHistogram = true;
                });
                RtsaResults r = engine.Sweep.RtsaResults;
                // Two acquisitions were requested, so the histogram has counted exactly two
                // results.
                Assert.Equal(2, r.Histogram.ResultCounter);

                // 1000 MHz at -10 dBm, always there, over a -90 +- 10 dB floor.
                PeakAtMarker(engine, 1000e6, -10);
                Assert.True(Valid(r.Trace[0]).Min() >= -100);
                // Column 500 is the centre, 1000 MHz, where the simulator's -10 dBm signal lies.
                Assert.InRange(TopDensityLevel(r.Histogram, 500, out float density), -11.0, -9.0);
                Assert.Equal(1, density, 3);
            }
        }

        [Fact]
        public void ToneShowsInSpectrumAndDensityMap()
        {
            using (var engine = Harness.NewEngine(1.002e9, -20.0))
            {
                Sweep(engine, p =>
                {
                    Rtsa(p, false, 3);
                    p.DoHistogram = true;
                });
                RtsaResults r = engine.Sweep.RtsaResults;
                Assert.Equal(3, r.Histogram.ResultCounter);

                PeakAtMarker(engine, 1.002e9, -20);
                // A steady tone: every FFT of every acquisition lands in the same row of its column.
                Assert.InRange(TopDensityLevel(r.Histogram, 700, out float density), -21.0, -19.0);
                Assert.Equal(1, density, 3);
            }
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void SpectrogramStoresOneScanPerAcquisition(bool sim)
        {
            using (var engine = Harness.NewEngine(1.002e9, -20.0))
            {
                Sweep(engine, p =>
                {
                    Rtsa(p, sim, 4);
                    p.SimultaneousTraces = 3;
                    p.DoSpectrogram = true;
                });
                RtsaResults r = engine.Sweep.RtsaResults;

                // The trace storage holds the scans and the live trace.
                Assert.Equal(5, r.Trace[0].NumValidSlots);
                if (sim)
                {
                    PeakAtMarker(engine, 1000e6, -10);
                    return;
                }
                Assert.Equal(4, r.Spectrogram.ScanCount);
                for (int i = 0; i < 4; i++)
                {
                    double[] scan = Scan(r.Spectrogram, i);
                    // Index 700 is 1.002 GHz, the tone, in every stored scan.
                    Assert.Equal(700, Array.IndexOf(scan, scan.Max()));
                    Assert.InRange(scan.Max(), -20.5, -19.5);
                }
                // With the spectrogram on, the spectrum goes to trace 2.
                Assert.InRange(Valid(r.Trace[2]).Max(), -20.5, -19.5);
            }
        }

        [Fact]
        public void PausedSpectrogramPlaysBackItsScans()
        {
            using (var engine = Harness.NewEngine(1.002e9, -20.0))
            {
                Sweep(engine, p =>
                {
                    Rtsa(p, false, 5);
                    p.SimultaneousTraces = 3;
                    p.DoSpectrogram = true;
                });
                var paused = new ManualResetEvent(false);
                var played = new ManualResetEvent(false);
                RemoteStorageEventArgs playback = null;
                engine.Paused += (s, e) => paused.Set();
                engine.PlaybackComplete += (s, e) =>
                {
                    playback = (RemoteStorageEventArgs)e;
                    played.Set();
                };
                // Pause returns at once; the Paused event confirms it, with a 10 s limit.
                Assert.True(engine.Pause(true));
                Assert.True(paused.WaitOne(10000), "not paused");

                engine.ReadTraceStorage(0, 0, 4);
                // The playback runs asynchronously and ends with PlaybackComplete. Its args, cast
                // to RemoteStorageEventArgs, report whether it succeeded.
                Assert.True(played.WaitOne(10000), "no playback");
                Assert.True(playback.Successful);
                // The scans read back from the capture memory replace those in the results.
                RtsaSpectrogram gram = engine.Sweep.RtsaResults.Spectrogram;
                // The sweep asked for 5 acquisitions, so all 5 scans are expected back.
                Assert.Equal(5, gram.ScanCount);
                for (int i = 0; i < 5; i++)
                {
                    double[] scan = Scan(gram, i);
                    Assert.Equal(700, Array.IndexOf(scan, scan.Max()));
                    Assert.InRange(scan.Max(), -20.5, -19.5);
                }
            }
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void PowerVsTimeShowsThePowerAtTheCentre(bool sim)
        {
            using (var engine = Harness.NewEngine(Cf, -20.0))
            {
                Sweep(engine, p =>
                {
                    Rtsa(p, sim, 2);
                    TimeDomain(p, 2);
                    p.DoRtPvt = true;
                });
                double[] pvt = Valid(engine.Sweep.RtsaResults.Trace[1]);
                Assert.Equal(RealTimeSARequest.PvtBins, pvt.Length);
                if (sim)
                {
                    // -80 +- 10 dB noise with a -20 +- 5 dB burst over bins 100 to 199 and 500 to 599.
                    Assert.All(pvt.Skip(100).Take(100), y => Assert.InRange(y, -25.0, -15.0));
                    // Bins 200 to 499 lie between the two bursts and read only noise.
                    Assert.All(pvt.Skip(200).Take(300), y => Assert.InRange(y, -90.0, -70.0));
                    return;
                }
                Assert.All(pvt, y => Assert.InRange(y, -20.5, -19.5));
            }
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void PowergramAndRealTimeTracesFollowTheirSources(bool sim)
        {
            using (var engine = Harness.NewEngine(Cf, -20.0))
            {
                Sweep(engine, p =>
                {
                    Rtsa(p, sim, 3);
                    TimeDomain(p, 4);
                    // Setting the sweep time to the update interval gives one acquisition per
                    // update, which the simulator branch relies on when it compares the real-time
                    // traces with the normal ones.
                    p.SweepTime = p.UpdateInterval;
                    p.DoSpectrogram = true;
                    p.DoPowergram = true;
                    p.DoRtPvt = true;
                    p.DoRtSpectrogram = true;
                    p.DoRtPowergram = true;
                });
                RtsaResults r = engine.Sweep.RtsaResults;
                double level = sim ? -10 : -20;
                Assert.InRange(Valid(r.Trace[2]).Max(), level - 0.5, level + 0.5);
                if (sim)
                {
                    // One acquisition per update: the real-time traces hold the last spectrum and PvT.
                    Assert.Equal(Valid(r.Trace[0]), Valid(r.Trace[2]));
                    Assert.Equal(Valid(r.Trace[1]), Valid(r.Trace[3]));
                    // The burst drifts one bin an acquisition with the real-time powergram on.
                    Assert.All(Valid(r.Trace[1]).Skip(102).Take(100), y => Assert.InRange(y, -25.0, -15.0));
                    // After three acquisitions the burst first seen at bins 100 to 199 has moved
                    // two bins, so bin 101 is noise and bins 102 to 201 are burst.
                    Assert.InRange(Valid(r.Trace[1])[101], -90.0, -70.0);
                    return;
                }
                Assert.Equal(3, r.Powergram.ScanCount);
                for (int i = 0; i < 3; i++)
                {
                    Assert.All(Scan(r.Powergram, i), y => Assert.InRange(y, -20.5, -19.5));
                }
                Assert.All(Valid(r.Trace[3]), y => Assert.InRange(y, -20.5, -19.5));
            }
        }

        // With fewer than four traces the real-time spectrogram and powergram have no trace of their own to fill.
        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void RealTimeGramsWithoutTheirTracesLeaveTheSweepRunning(bool sim)
        {
            using (var engine = Harness.NewEngine(Cf, -20.0))
            {
                Sweep(engine, p =>
                {
                    Rtsa(p, sim, 2);
                    TimeDomain(p, 2);
                    p.DoRtPvt = true;
                    p.DoRtSpectrogram = true;
                    p.DoRtPowergram = true;
                });
                // Both acquisitions were counted, so the sweep finished even though no trace was
                // free for the real-time grams.
                Assert.Equal(2, engine.Sweep.RtsaResults.ResultCounter);
            }
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void ContinuousAcquisitionRunsUntilAborted(bool sim)
        {
            using (var engine = Harness.NewEngine(1.002e9, -20.0))
            {
                var completed = new ManualResetEvent(false);
                engine.Completed += (s, e) => completed.Set();
                // Set before Rtsa, which leaves DoHistogram alone, so the histogram stays on for
                // the continuous run.
                engine.SweepParms.DoHistogram = true;
                Rtsa(engine.SweepParms, sim, 0);
                engine.Setup();
                // Execute is not waited on here; with a count of 0 the sweep keeps acquiring until
                // Abort below.
                engine.Execute();

                RtsaResults r = engine.Sweep.RtsaResults;
                try
                {
                    Harness.WaitFor(() => r.ResultCounter >= 3);
                    // At least three results have arrived but Completed has not fired, so the run
                    // is still going.
                    Assert.False(completed.WaitOne(0));
                }
                finally
                {
                    // Abort runs in finally so the engine stops even when the wait or assert above
                    // fails.
                    engine.Abort();
                }
                Assert.Equal("Idle", engine.StateName);
                long stopped = r.ResultCounter;
                Thread.Sleep(200);
                // The counter does not change during 200 ms after Abort, so acquisition really
                // stopped.
                Assert.Equal(stopped, r.ResultCounter);
            }
        }

        // The white trace takes, per column of a density map, the highest lit row for the positive peak detector and
        // the lowest for the negative one. Column 0 is lit at rows 0, 10 and 50.
        [Theory]
        [InlineData(Detector.PeakPositive, 50)]
        [InlineData(Detector.PeakNegative, 0)]
        public void WhiteTraceTakesTheDetectorsRowOfTheDensity(Detector detector, int row)
        {
            using (var engine = Harness.NewEngine(Cf, -20.0))
            {
                Sweep(engine, p => Rtsa(p, false, 1));
                RtsaResults r = engine.Sweep.RtsaResults;
                // Row-major like the histogram. lit * Width is column 0 of rows 0, 10 and 50.
                int[] density = new int[r.Width * r.Height];
                foreach (int lit in new[] { 0, 10, 50 })
                {
                    density[lit * r.Width] = 1;
                }
                engine.SweepParms.Detector1 = detector;
                var sim = new RtsaSim();
                // The standalone simulator writes into the engine's results, so SimulateWhiteTrace
                // fills r.Trace[0].
                sim.SetResultBuffer(r);
                sim.SimulateWhiteTrace(engine.SweepParms, density);
                // The expected level is the row's lower edge, with no half-row shift as in
                // TopDensityLevel. Row 50 of 225 gives -100 + 50 * 100 / 225 ≈ -77.78 dBm.
                Assert.Equal(Bottom + row * Range / r.Height, r.Trace[0].Y[0], 3);
            }
        }

        [Fact]
        public void TurningAResultOffStillAppliesTheOtherSettings()
        {
            using (var engine = Harness.NewEngine(1.002e9, -20.0))
            {
                Sweep(engine, p =>
                {
                    Rtsa(p, false, 1);
                    p.DoHistogram = true;
                });
                Sweep(engine, p =>
                {
                    // The second sweep changes only these two settings, so the rest come from the
                    // first.
                    p.CenterFrequency = 1.002e9;
                    p.DoHistogram = false;
                });
                // With the centre moved onto the 1.002 GHz tone, the peak lands at index 500. This
                // shows the new centre frequency took effect while the histogram was being turned
                // off.
                Assert.Equal(500, Array.IndexOf(Valid(engine.Sweep.RtsaResults.Trace[0]), Valid(engine.Sweep.RtsaResults.Trace[0]).Max()));
            }
        }
    }
}
