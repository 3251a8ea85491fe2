/*
 * Drives markers and peak search on a swept engine built by Bench from frequency and level pairs.
 * Each test sweeps first, then sets marker modes and positions. It calls
 * DataChanged(Data.BaseMarkers) or PeakSearch before reading X, Y and the delta values. Peak lists
 * come from PkSearchHandler.GetTracePeaks with a threshold and an excursion. Near lets those lists
 * be compared within a tolerance.
 */
using System.Collections.Generic;
using System.Linq;
using Agilent.SA.GPSA;
using Agilent.SA.Types;
using Xunit;
using Data = Agilent.SA.GPSA.GpsaEngine.Data;

namespace GpsaEngine.Tests
{
    /// <summary>
    /// Markers and peak search on swept sweeps of the physics stand-in. Buckets are 100 kHz apart and each tone sits
    /// on a bucket, so the (peak detected) bucket reads the tone's power; the noise floor is about -85 dBm.
    /// </summary>
    public class MarkerPeakTests
    {
        [Fact]
        public void NormalAndDeltaMarkersReadTheTones()
        {
            using (var b = new Bench(1.01e9, -20, 1.03e9, -35))
            {
                b.Sweep();
                Marker[] m = b.Engine.Markers;
                m[0].Mode = MarkerMode.Normal;
                m[0].X = 1.01e9;
                m[1].Mode = MarkerMode.Delta;
                m[1].RefMarkerNum = 1;
                m[1].X = 1.03e9;
                m[2].Mode = MarkerMode.Normal;
                m[2].X = 1.2e9;
                // The asserts below read the markers after this call, which tells the engine that
                // the base marker settings changed.
                b.Engine.DataChanged(Data.BaseMarkers);

                Assert.True(m[0].Valid);
                Assert.Equal(-20, m[0].Y, 0.1);
                Assert.Equal(-35, m[1].Y, 0.1);
                // RefMarkerNum is one-based, so the reference is m[0]: delta X is 1.03e9 - 1.01e9
                // = 20 MHz, and delta Y is -35 - (-20) = -15 dB.
                Assert.Equal(20e6, m[1].DeltaX, 3);
                Assert.Equal(-15, m[1].DeltaY, 0.2);
                // A normal marker has no delta, so its delta readings are NaN.
                Assert.True(double.IsNaN(m[0].DeltaY));
                Assert.False(m[2].Valid);               // beyond the span
                Assert.True(double.IsNaN(m[2].Y));
            }
        }

        [Fact]
        public void DeltaOnAnOffReferenceFixesTheReferenceUntilTheDeltaEnds()
        {
            using (var b = new Bench(1.01e9, -20))
            {
                b.Sweep();
                Marker[] m = b.Engine.Markers;
                m[0].Mode = MarkerMode.Normal;
                m[0].X = 1.01e9;
                // With its reference off, switching to delta turns marker 2 into a fixed marker at
                // marker 1's X, as checked next.
                m[0].Mode = MarkerMode.Delta;            // its reference, marker 2, is off
                b.Engine.DataChanged(Data.BaseMarkers);
                Assert.Equal(MarkerMode.Fixed, m[1].Mode);
                Assert.Equal(1.01e9, m[1].X);

                // Tones replaces the earlier tone, so the level drops 6 dB; the fixed reference
                // keeps -20, giving a delta of -26 - (-20) = -6.
                b.Tones(1.01e9, -26);
                b.Sweep();
                Assert.Equal(-26, m[0].Y, 0.1);
                Assert.Equal(-20, m[1].Y, 0.1);          // fixed: keeps the level it was fixed at
                Assert.Equal(-6, m[0].DeltaY, 0.2);

                // Leaving delta mode clears both delta readings to NaN.
                m[0].Mode = MarkerMode.Normal;
                b.Engine.DataChanged(Data.BaseMarkers);
                Assert.True(double.IsNaN(m[0].DeltaX));
                Assert.True(double.IsNaN(m[0].DeltaY));
            }
        }

        [Fact]
        public void PeakSearchWalksThePeaksAndTheTableListsThem()
        {
            using (var b = new Bench(0.98e9, -30, 1.01e9, -20, 1.03e9, -40))
            {
                b.Sweep();
                var e = b.Engine;
                Marker m = e.Markers[0];
                m.Mode = MarkerMode.Normal;

                // Marker numbers are one-based: 1 is Markers[0]. MAX lands on the strongest tone,
                // -20 dBm at 1.01 GHz.
                Assert.True(e.PeakSearch(1, PeakSearchType.MAX));
                Assert.Equal(1.01e9, m.X);
                Assert.Equal(-20, m.Y, 0.1);
                // From -20 the closest lower peak is -30 at 0.98 GHz, not -40.
                Assert.True(e.PeakSearch(1, PeakSearchType.NEXTMIN));     // the next lower peak
                Assert.Equal(0.98e9, m.X);
                Assert.Equal(-30, m.Y, 0.1);
                Assert.True(e.PeakSearch(1, PeakSearchType.NEXTPK_RT));
                Assert.Equal(1.01e9, m.X);
                Assert.True(e.PeakSearch(1, PeakSearchType.NEXTPK_RT));
                Assert.Equal(1.03e9, m.X);
                // A false return leaves the marker where it was.
                Assert.False(e.PeakSearch(1, PeakSearchType.NEXTPK_RT));  // none further right: stays
                Assert.Equal(1.03e9, m.X);
                Assert.True(e.PeakSearch(1, PeakSearchType.NEXTPK));      // the next higher peak
                Assert.Equal(0.98e9, m.X);
                // 0.98 GHz is the leftmost tone, so a search further left finds nothing.
                Assert.True(e.PeakSearch(1, PeakSearchType.NEXTPK_LEFT) == false);
                Assert.True(e.PeakSearch(1, PeakSearchType.MIN));
                Assert.True(m.Y < -80);

                var peaks = new List<XYPair>();
                // A -50 dBm threshold with a 6 dB excursion admits all three tones and leaves out
                // the floor near -85; the peaks come back in frequency order.
                e.PkSearchHandler.GetTracePeaks(peaks, e.UserTraces[0], -50, 6);
                Assert.Equal(new[] { 0.98e9, 1.01e9, 1.03e9 }, peaks.Select(p => p.X));
                Assert.Equal(new[] { -30.0, -20, -40 }, peaks.Select(p => p.Y), new Near(0.1));
            }
        }

        /// <summary>A tone 2 dB above the floor rises about 5 dB over the noise: a peak for a 3 dB excursion, not for 6.</summary>
        [Theory]
        [InlineData(-90, 6, 1)]
        [InlineData(-90, 3, 2)]
        [InlineData(-50, 3, 1)]
        [InlineData(-10, 3, 0)]
        public void ThresholdAndExcursionDecideWhatIsAPeak(double threshold, double excursion, int count)
        {
            using (var b = new Bench(0.98e9, -83, 1.01e9, -20))
            {
                b.Sweep();
                var e = b.Engine;
                var peaks = new List<XYPair>();
                e.PkSearchHandler.GetTracePeaks(peaks, e.UserTraces[0], threshold, excursion);
                Assert.Equal(count, peaks.Count);

                e.Markers[0].Mode = MarkerMode.Normal;
                e.Markers[0].X = 1.04e9;
                e.PkSearchHandler.SetThreshold(threshold);
                e.PkSearchHandler.SetExcursion(excursion);
                // MaxThr succeeds only when the -20 dBm tone is above the threshold; on failure
                // the marker stays at its 1.04 GHz start.
                Assert.Equal(threshold < -20, e.PeakSearch(1, PeakSearchType.MaxThr));
                Assert.Equal(threshold < -20 ? 1.01e9 : 1.04e9, e.Markers[0].X);
                // From -20, NEXTMIN reaches the -83 dBm tone only when threshold and excursion let
                // it count as a peak, which is the count == 2 case.
                Assert.Equal(count == 2, e.PeakSearch(1, PeakSearchType.NEXTMIN));
            }
        }

        [Fact]
        public void SearchSkipsTheLoFeedthroughAndTheExcludedRange()
        {
            using (var b = new Bench(1e6, -10, 20e6, -30, 40e6, -35))
            {
                b.Sweep(p => { p.CenterFrequency = 25e6; p.Span = 50e6; });   // 0 to 50 MHz, 50 kHz buckets
                var e = b.Engine;
                e.Markers[0].Mode = MarkerMode.Normal;
                Assert.True(e.PeakSearch(1, PeakSearchType.MAX));          // 1 MHz is within 2.5 RBW of 0 Hz
                // The -10 dBm tone at 1 MHz is skipped, so the -30 dBm tone at 20 MHz wins.
                Assert.Equal(20e6, e.Markers[0].X);

                e.PkSearchHandler.SetLimitSearchState(true);
                // With 50 kHz buckets, bucket 600 is 600 × 50 kHz = 30 MHz and bucket 1000 is 50
                // MHz, so only the 40 MHz tone is in range.
                e.PkSearchHandler.SetLimitSearchStart(600);                  // 30 MHz on
                e.PkSearchHandler.SetLimitSearchStop(1000);
                Assert.True(e.PeakSearch(1, PeakSearchType.MAX));
                Assert.Equal(40e6, e.Markers[0].X);

                e.PkSearchHandler.SetLimitSearchState(false);
                // With the limit off and the LO exclusion off on the first item, the 1 MHz tone at
                // -10 dBm is the maximum.
                e.PkSearchHandler.Items[0].EnableLoExclude = false;
                Assert.True(e.PeakSearch(1, PeakSearchType.MAX));
                Assert.Equal(1e6, e.Markers[0].X);
            }
        }

        /// <summary>Peak-to-peak: the marker goes to its trace's minimum, its reference to the peak of the reference's trace.</summary>
        [Fact]
        public void PeakToPeakTakesTheReferencePeakFromTheReferenceTrace()
        {
            using (var b = new Bench(0.98e9, -25))
            {
                var e = b.Engine;
                e.UserTraceHandler.UpdateChange(1, true);          // trace 2 takes this sweep, then holds it
                b.Sweep();
                e.UserTraceHandler.UpdateChange(1, false);
                // Trace 1 now sees only -30 dBm at 1.02 GHz, while trace 2 still holds -25 dBm at
                // 0.98 GHz.
                b.Tones(1.02e9, -30);
                b.Sweep();

                Marker[] m = e.Markers;
                m[0].Mode = MarkerMode.Delta;
                m[0].RefMarkerNum = 2;
                m[1].Mode = MarkerMode.Normal;
                m[1].TraceNum = 2;
                e.DataChanged(Data.BaseMarkers);
                // Marker 2 goes to the held -25 dBm peak on trace 2, and marker 1 goes to its own
                // trace's minimum on the floor; the delta is that minimum minus -25.
                Assert.True(e.PeakSearch(1, PeakSearchType.PKTOPK));

                Assert.Equal(0.98e9, m[1].X);
                Assert.Equal(-25, m[1].Y, 0.1);
                Assert.True(m[0].Y < -80);
                Assert.Equal(m[0].Y + 25, m[0].DeltaY, 0.1);
            }
        }

        [Fact]
        public void ContinuousPeakFollowsTheStrongestTone()
        {
            using (var b = new Bench(1.01e9, -20))
            {
                var e = b.Engine;
                e.Markers[0].Mode = MarkerMode.Normal;
                // With continuous peak on, each sweep moves marker 1 to the maximum without a
                // PeakSearch call.
                e.ContPkOn = true;
                b.Sweep();
                Assert.Equal(1.01e9, e.Markers[0].X);

                // Tones replaces the earlier tone, so the maximum moves to 0.97 GHz.
                b.Tones(0.97e9, -30);
                b.Sweep();
                Assert.Equal(0.97e9, e.Markers[0].X);
                Assert.Equal(-30, e.Markers[0].Y, 0.1);
            }
        }
    }

    /// <summary>
    /// Tolerance comparer used by Assert.Equal on sequences of doubles: two values match when they
    /// differ by at most the tolerance.
    /// </summary>
    internal sealed class Near : IEqualityComparer<double>
    {
        private readonly double _tolerance;

        public Near(double tolerance)
        {
            _tolerance = tolerance;
        }

        public bool Equals(double a, double b)
        {
            return System.Math.Abs(a - b) <= _tolerance;
        }

        public int GetHashCode(double value)
        {
            // A constant hash sends every hash-based comparison on to Equals, since two values
            // inside the tolerance can have different exact bits and so different natural hashes.
            return 0;
        }
    }
}
