/*
 * Checks limit lines against trace 1 of swept sweeps. Lines are built from (frequency, level)
 * pairs by the Line helper, set on the engine's limit handler and turned on. After each sweep, or
 * after a change to a line or its margin, PassFail and the handler's combined result are read.
 * Bench supplies the engine, the tones, a sweep with optional settings, and Again to sweep again
 * once the tones change.
 */
using System.Collections.Generic;
using System.Linq;
using Agilent.SA.GPSA;
using Xunit;

namespace GpsaEngine.Tests
{
    /// <summary>Limit lines against trace 1 of swept sweeps of the physics stand-in (noise floor about -85 dBm).</summary>
    public class LimitTests
    {
        [Fact]
        public void UpperAndLowerLinesPassFailAndMargin()
        {
            using (var b = new Bench(1.01e9, -20))
            {
                var e = b.Engine;
                Limit upper = e.LimitHandler[0];
                // Outside 0.95–1.05 GHz the upper line takes the value 1000, and the lower line
                // below takes -1000, so neither limits anything there.
                upper.XY = Line(1000, 0.95e9, -30, 1.05e9, -30);
                upper.On = true;
                Limit lower = e.LimitHandler[1];
                // The lower line fails where the trace drops below it; at -100 dBm the noise near
                // -85 dBm stays above it.
                lower.Upper = false;
                lower.XY = Line(-1000, 0.95e9, -100, 1.05e9, -100);
                lower.On = true;

                b.Sweep();
                Assert.Equal(LimitPassEnum.Fail, upper.PassFail);
                Assert.Equal(LimitPassEnum.Pass, lower.PassFail);
                // As these asserts expect, the combined result is 2 while a line fails and 1 once
                // every line passes.
                Assert.Equal(2, e.LimitHandler.CLimit(false));

                b.Tones(1.01e9, -40);
                b.Again();
                Assert.Equal(LimitPassEnum.Pass, upper.PassFail);
                Assert.Equal(1, e.LimitHandler.CLimit(false));

                upper.Margin = 15;                                   // -40 dBm is within 15 dB of -30
                // Setting the margin changes PassFail with no new sweep, because the stored trace
                // is evaluated again.
                Assert.Equal(LimitPassEnum.FailMargin, upper.PassFail);
                lower.XY = Line(-1000, 0.95e9, -80, 1.05e9, -80);    // above the noise
                // The noise near -85 dBm is now under the -80 dBm lower line, so it fails without
                // a sweep.
                Assert.Equal(LimitPassEnum.Fail, lower.PassFail);
                Assert.Equal(2, e.LimitHandler.CLimit(false));
            }
        }

        /// <summary>RBW 100 kHz, buckets 1 MHz apart: the tone is above the noise in one bucket only.</summary>
        [Theory]
        [InlineData(-20.0, 0.0, LimitPassEnum.Fail)]
        [InlineData(-45.0, 0.0, LimitPassEnum.Pass)]
        [InlineData(-45.0, 6.0, LimitPassEnum.FailMargin)]
        [InlineData(-55.0, 6.0, LimitPassEnum.Pass)]
        public void OnePointDecides(double tone, double margin, LimitPassEnum expected)
        {
            using (var b = new Bench(1.01e9, tone))
            {
                var e = b.Engine;
                Limit upper = e.LimitHandler[0];
                upper.XY = Line(1000, 0.5e9, -40, 1.5e9, -40);
                upper.Margin = margin;
                upper.On = true;
                // A 1 GHz span over 1001 points puts buckets 1 MHz apart, and a 100 kHz RBW keeps
                // the tone in a single bucket.
                b.Sweep(p => { p.Span = 1e9; p.ResolutionBW = 100e3; p.VideoBW1 = 100e3; });

                // Confirms that only one point rises above -80 dBm, so the verdict rests on that
                // point alone.
                Assert.Equal(1, e.UserTraces[0].Result.Y.Take(1001).Count(y => y > -80));
                // With margin 6, a tone at -45 dBm lies within 6 dB under the -40 dBm line, giving
                // FailMargin; at -55 dBm it is 15 dB clear and passes.
                Assert.Equal(expected, upper.PassFail);
            }
        }

        /// <summary>A line of offsets from the centre frequency and the reference level covers CF +- 5 MHz only.</summary>
        [Fact]
        public void RelativeLineFollowsTheCentreAndTheReferenceLevel()
        {
            using (var b = new Bench(1.022e9, -25))
            {
                var e = b.Engine;
                Limit upper = e.LimitHandler[0];
                // Each x is an offset from the centre frequency and each y is added to RL, so -10
                // dB on RL -20 becomes -30 dBm over CF ± 5 MHz.
                upper.XY = Line(1000, -5e6, -10, 5e6, -10);
                upper.RelToCF = true;
                upper.RelToRL = true;
                upper.RL = -20;
                upper.On = true;

                b.Sweep();
                Assert.Equal(LimitPassEnum.Pass, upper.PassFail);    // the tone is 22 MHz off centre
                ISpectrum line = upper.Spectrum;
                // The Spectrum object read here is the same one checked after the next sweep,
                // where it shows the line moved with the new centre.
                Assert.Equal(-30, line.Y[line.FindIFromVal(1.002e9)]);
                Assert.Equal(1000, line.Y[line.FindIFromVal(1.022e9)]);

                // At a 1.02 GHz centre the line covers 1.015–1.025 GHz and takes in the -25 dBm
                // tone, which is above -30.
                b.Sweep(p => p.CenterFrequency = 1.02e9);
                Assert.Equal(LimitPassEnum.Fail, upper.PassFail);
                Assert.Equal(-30, line.Y[line.FindIFromVal(1.022e9)]);
            }
        }

        /// <summary>
        /// A line built as the upper envelope of a sweep passes that sweep and fails a louder tone; the peak table
        /// reports each peak's distance to it.
        /// </summary>
        [Fact]
        public void EnvelopeOfASweepBoundsItAndThePeakTableMeasuresAgainstIt()
        {
            using (var b = new Bench(0.98e9, -30, 1.01e9, -20))
            {
                var e = b.Engine;
                b.Sweep();
                var envelope = new XYList(1000);
                // Builds the line from the trace itself, as the upper envelope the summary
                // describes; its value outside the trace is 1000.
                envelope.Build(e.UserTraces[0].Result, true);
                Limit upper = e.LimitHandler[0];
                upper.XY = envelope;
                upper.On = true;
                Assert.Equal(LimitPassEnum.Pass, upper.PassFail);

                var peaks = new List<XYPair>();
                var deltas = new List<XYPair>();
                // Only peaks above -90 dBm that rise at least 6 dB are reported, which leaves just
                // the two tones over the noise.
                e.PkSearchHandler.SetThreshold(-90);
                e.PkSearchHandler.SetExcursion(6);
                e.PkSearchHandler.GetTracePeaks(peaks, e.UserTraces[0], deltas, upper);
                // The deltas list holds one entry per peak, the peak's distance to the line, in
                // frequency order.
                Assert.Equal(new[] { 0.98e9, 1.01e9 }, deltas.Select(d => d.X));
                Assert.All(deltas, d => Assert.InRange(d.Y, -1.0, -0.1));  // just under the envelope

                // Raising the 1.01 GHz tone by 3 dB lifts it above the envelope taken from the
                // quieter sweep.
                b.Tones(0.98e9, -30, 1.01e9, -17);
                b.Again();
                Assert.Equal(LimitPassEnum.Fail, upper.PassFail);
            }
        }

        /// <summary>
        /// Reads xy as (frequency, level) pairs; a trailing odd value is skipped by the loop test.
        /// The value outside is passed to the XYList constructor, and the tests show it as the
        /// line's level beyond its ends.
        /// </summary>
        private static XYList Line(double outside, params double[] xy)
        {
            var line = new XYList(outside);
            for (int i = 0; i + 1 < xy.Length; i += 2)
            {
                line.Add(new XYPair(xy[i], xy[i + 1]));
            }
            return line;
        }
    }
}
