/*
 * Runs single sweeps end to end. Harness builds an engine and sweeps with the given parameters, a
 * peak search puts marker 1 on the maximum, and the marker or the trace is then checked; the last
 * test repeats a Bench sweep after releasing and preparing resources.
 */
using System;
using System.Linq;
using Agilent.SA.GPSA;
using Agilent.SA.Types;
using Xunit;

namespace GpsaEngine.Tests
{
    /// <summary>One sweep from the start, on the engine's own simulation and on the physics stand-in.</summary>
    public class SweepTests
    {
        [Fact]
        public void SimulatedPeakSitsAtTheCentre()
        {
            using (var engine = Harness.NewEngine())
            {
                Harness.Sweep(engine, p =>
                {
                    p.DataSourceType = SweepSpec.DataSourceType.InternalSimulated;
                    p.SimulationType = SweepSpec.SimulationType.Peak;
                    p.CenterFrequency = 1e9;
                    p.Span = 100e6;
                });
                engine.Markers[0].Mode = MarkerMode.Normal;
                // PeakSearch numbers markers from 1, so 1 moves Markers[0].
                Assert.True(engine.PeakSearch(1, PeakSearchType.MAX));

                // the simulated noise (+-2 dB) moves the maximum within about 0.12 of the peak's half width (span / 20)
                Assert.InRange(engine.Markers[0].X, 1e9 - 0.6e6, 1e9 + 0.6e6);
                Assert.InRange(engine.Markers[0].Y, -6.0, 2.0);
                ISpectrum trace = engine.UserTraces[0].Result;
                // 1001 points here is the engine's default, since the setup never sets it.
                Assert.Equal(1001, trace.NumValidPoints);
                // The lowest point checks the simulation's noise floor, between -80 and -70 dBm.
                Assert.InRange(trace.Y.Take(trace.NumValidPoints).Min(), -80.0, -70.0);
            }
        }

        [Fact]
        public void SweptToneLandsOnItsBucket()
        {
            using (var engine = Harness.NewEngine(1.0123e9, -20.0))
            {
                Harness.Sweep(engine, p =>
                {
                    p.AcquisitionTech = AcquisitionTech.Swept;
                    p.CenterFrequency = 1e9;
                    p.Span = 100e6;
                    p.ResolutionBW = 1e6;
                });
                engine.Markers[0].Mode = MarkerMode.Normal;
                Assert.True(engine.PeakSearch(1, PeakSearchType.MAX));

                // 100 MHz over 1000 intervals makes 100 kHz buckets, so the tone must land in its
                // own bucket or a neighbour.
                Assert.InRange(engine.Markers[0].X, 1.0123e9 - 100e3, 1.0123e9 + 100e3);
                Assert.InRange(engine.Markers[0].Y, -21.0, -19.0);
            }
        }

        [Fact]
        public void SweepsAgainAfterTheResourcesAreReleasedAndPrepared()
        {
            // The same measurement set up again finds no changed parameter, yet the release dropped its provider.
            using (var bench = new Bench(1.01e9, -20.0))
            {
                bench.Sweep();
                bench.Engine.ReleaseResources();
                bench.Engine.PrepareResources();
                bench.Sweep();
                Assert.InRange(bench.TraceAt(0, 1.01e9), -21.0, -19.0);
            }
        }
    }
}
