using System;
using Agilent.SA.GPSA;
using Agilent.SA.Types;
using Xunit;

namespace GpsaEngine.Tests
{
    /// <summary>The frequency counter after each sweep: zoom in on the marker, then count.</summary>
    public class FreqCountTests
    {
        /// <summary>
        /// Every swept test here measures 1 GHz ± 50 MHz with a 1 MHz RBW. The comment in the first
        /// test puts the marker buckets 100 kHz apart.
        /// </summary>
        private static void Swept(SweepParms p)
        {
            p.AcquisitionTech = AcquisitionTech.Swept;
            p.CenterFrequency = 1e9;
            p.Span = 100e6;
            p.ResolutionBW = 1e6;
        }

        /// <summary>Sweeps once, puts marker 1 on the highest peak and turns the counter on for marker 1.</summary>
        private static Agilent.SA.GPSA.GpsaEngine CounterOnPeak(Action<SweepParms> parms, params double[] tones)
        {
            var engine = Harness.NewEngine(tones);
            Harness.Sweep(engine, parms);
            engine.Markers[0].Mode = MarkerMode.Normal;
            // The counter counts around marker 1, so the marker must be on the tone before the
            // counter is turned on. The assert fails the test if no peak is found.
            Assert.True(engine.PeakSearch(1, PeakSearchType.MAX));
            engine.FreqCntHandler.CounterOn = true;
            engine.FreqCntHandler.SelectedMarker = 1;
            engine.FreqCntHandler.GateTime = 0.01;
            return engine;
        }

        [Fact]
        public void CountsTheToneNearMarker1()
        {
            // The marker sits on the 100 kHz bucket nearest the tone; the count is the tone's own frequency.
            using (var engine = CounterOnPeak(Swept, 1.01234e9, -20.0))
            {
                // The marker alone misses the tone. The nearest 100 kHz bucket to 1,012,340,000 Hz
                // is 1,012,300,000 Hz, 40 kHz off. So an exact count in the next assert must come
                // from the counter.
                Assert.InRange(Math.Abs(engine.Markers[0].X - 1.01234e9), 1e3, 50e3);
                // The count is taken during a sweep, so Results only holds a value after one more
                // sweep with the counter on.
                Harness.Sweep(engine, Swept);
                Assert.Equal(1.01234e9, engine.FreqCntHandler.Results[0], 0);
            }
        }

        [Fact]
        public void DeltaCountSubtractsTheCountOfTheReferenceMarker()
        {
            // Peak search puts marker 1 on the louder tone (-20 dBm at 1.01234 GHz). The -30 dBm
            // tone is left for marker 2.
            using (var engine = CounterOnPeak(Swept, 1.01234e9, -20.0, 0.98765e9, -30.0))
            {
                engine.Markers[1].Mode = MarkerMode.Delta;
                engine.Markers[1].RefMarkerNum = 1;
                // Marker 2 sits 50 kHz from the second tone. Results is indexed by marker number
                // minus one. The delta count is 0.98765e9 - 1.01234e9 = -24.69 MHz.
                engine.Markers[1].X = 0.9877e9;
                engine.FreqCntHandler.SelectedMarker = 2;
                Harness.Sweep(engine, Swept);
                Assert.Equal(0.98765e9 - 1.01234e9, engine.FreqCntHandler.Results[1], 0);
                // Marker 1 keeps its own absolute count while marker 2 is the selected marker.
                Assert.Equal(1.01234e9, engine.FreqCntHandler.Results[0], 0);
            }
        }

        [Fact]
        public void SimulatedCountSitsOnTheSimulatedPeak()
        {
            // The simulation puts its peak (half width span/20, +-2 dB noise on its flat top) at the centre of each
            // sweep, so the zoom around marker 1 finds it within about 7 kHz of the marker (1.2 MHz zoom span); the
            // simulated counter adds up to 250 Hz.
            Action<SweepParms> simulated = p =>
            {
                p.DataSourceType = SweepSpec.DataSourceType.InternalSimulated;
                p.SimulationType = SweepSpec.SimulationType.Peak;
                p.CenterFrequency = 1e9;
                p.Span = 100e6;
            };
            // No tones are given: the simulated data source supplies the peak.
            using (var engine = CounterOnPeak(simulated))
            {
                Harness.Sweep(engine, simulated);
                // The 8 kHz bound is the 7 kHz zoom error plus the counter's 250 Hz, with some
                // margin.
                Assert.InRange(engine.FreqCntHandler.Results[0] - engine.Markers[0].X, -8e3, 8e3);
            }
        }

        [Fact]
        public void NoCountWithoutAMarkerOnAnUpdatingTrace()
        {
            using (var engine = CounterOnPeak(Swept, 1.01234e9, -20.0))
            {
                engine.Markers[0].Mode = MarkerMode.Off;
                Harness.Sweep(engine, Swept);
                // With marker 1 off, the count becomes NaN; the last value is not kept.
                Assert.True(double.IsNaN(engine.FreqCntHandler.Results[0]));

                engine.Markers[0].Mode = MarkerMode.Normal;
                Harness.Sweep(engine, Swept);
                Assert.Equal(1.01234e9, engine.FreqCntHandler.Results[0], 0);

                // A held trace clears the count it no longer stands for.
                engine.UserTraceHandler.UpdateChange(0, false);
                Harness.Sweep(engine, Swept);
                Assert.True(double.IsNaN(engine.FreqCntHandler.Results[0]));
            }
        }
    }
}
