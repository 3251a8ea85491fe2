using System;
using Agilent.SA.GPSA;
using Agilent.SA.Types;
using Xunit;

namespace GpsaEngine.Tests
{
    /// <summary>
    /// Band functions and N dB points of markers on swept sweeps of the physics stand-in: Gaussian 1 MHz RBW (noise
    /// bandwidth 1.0645 RBW), thermal noise -150 dBm/Hz.
    /// </summary>
    public class BandNdBTests
    {
        /// <summary>
        /// Averaged buckets 100 kHz apart integrate the RBW response: band power over a band much wider than the RBW is
        /// the tone's power, band density and band noise of a band holding only noise are the noise density.
        /// </summary>
        [Fact]
        public void BandFunctionsIntegrateTheTraceOverTheMarkerBand()
        {
            using (var b = new Bench(1.01e9, -20))
            {
                var e = b.Engine;
                Marker[] m = e.Markers;
                b.Sweep(p => { p.Detector1 = Detector.Average; p.VbwAvgType1 = AverageType.Power; });
                // A 5 MHz band is five RBWs wide, so it holds almost all of the tone's response.
                SetBand(e, 0, BandFunctionMode.BandPower, 1.01e9, 5e6);
                // 965 to 975 MHz lies at least 35 MHz below the tone, so this band holds only
                // noise.
                SetBand(e, 1, BandFunctionMode.BandDensity, 0.97e9, 10e6);
                SetBand(e, 2, BandFunctionMode.BandNoise, 0.97e9, 10e6);
                SetBand(e, 3, BandFunctionMode.BandOff, 1.01e9, 5e6);
                // 1.043 to 1.053 GHz ends past the 1.05 GHz stop frequency, so the result is
                // invalid.
                SetBand(e, 4, BandFunctionMode.BandPower, 1.048e9, 10e6);     // reaches past the span
                // The band results are read only after this DataChanged, so they reflect the
                // markers set above.
                e.DataChanged(Agilent.SA.GPSA.GpsaEngine.Data.BandFunctions);

                IBandFunction[] f = e.BandFunctions;
                Assert.True(f[0].Valid);
                Assert.Equal(-20, f[0].Result, 0.2);
                // 1.0645 * 1 MHz / 5 MHz = 0.2129, or -6.72 dB, so the marker reads about -26.72
                // dBm.
                Assert.Equal(-20 + 10 * Math.Log10(1.0645 * Bench.Rbw / 5e6), m[0].Y, 0.2);  // mean bucket power in the band
                Assert.Equal(-150, f[1].Result, 0.2);
                Assert.Equal(-150, f[2].Result, 0.2);
                Assert.False(f[3].Valid);
                Assert.Equal(-20, m[3].Y, 0.2);                                   // the trace's value
                Assert.False(f[4].Valid);
            }
        }

        [Fact]
        public void InZeroSpanBandPowerIsTheMeanPowerOverTheInterval()
        {
            using (var b = new Bench(1.01e9, -20))
            {
                var e = b.Engine;
                // In zero span the marker X and width are in seconds: 5 ms +- 2 ms, which lies
                // inside the 10 ms sweep, so a steady tone averages to -20 dBm.
                b.Sweep(p => { p.CenterFrequency = 1.01e9; p.Span = 0; p.Detector1 = Detector.Average; p.SweepTime = 0.01; });
                SetBand(e, 0, BandFunctionMode.BandPower, 0.005, 0.004);
                e.DataChanged(Agilent.SA.GPSA.GpsaEngine.Data.Markers);

                Assert.False(e.UserTraces[0].Result.IsFreqDomain);
                Assert.True(e.BandFunctions[0].Valid);
                Assert.Equal(-20, e.BandFunctions[0].Result, 0.2);
            }
        }

        /// <summary>The Gaussian RBW response is N dB down at +-RBW/2 * sqrt(N / 3.01).</summary>
        [Theory]
        [InlineData(-6.0)]
        public void NdBPointsMeasureTheResponseWidthAroundTheMarker(double n)
        {
            using (var b = new Bench(1.01e9, -20))
            {
                var e = b.Engine;
                b.Sweep(p => { p.CenterFrequency = 1.01e9; p.Span = 20e6; p.Detector1 = Detector.Sample; }); // 20 kHz buckets
                e.Markers[0].Mode = MarkerMode.Normal;
                Assert.True(e.PeakSearch(1, PeakSearchType.MAX));
                NdBPoint ndb = e.NdBPoints[0];
                ndb.Active = true;
                ndb.Threshold = n;
                e.DataChanged(Agilent.SA.GPSA.GpsaEngine.Data.NdBPoints);

                // 10 log10(0.5) = -3.0103 dB. For n = -6: sqrt(1.993) = 1.4118, so halfWidth =
                // 705.9 kHz and the width is about 1.412 MHz.
                double halfWidth = Bench.Rbw / 2 * Math.Sqrt(n / (10 * Math.Log10(0.5)));
                Assert.True(ndb.Valid);
                Assert.Equal(2 * halfWidth, ndb.PulseWidth, 1e3);                // within 1 kHz
                Assert.Equal(1.01e9 - halfWidth, ndb.LeftPointX, 1e3);
                Assert.Equal(1.01e9 + halfWidth, ndb.RightPointX, 1e3);
                // The points lie n dB below the marker: -20 + (-6) = -26 dBm.
                Assert.Equal(-20 + n, ndb.LeftPointY, 0.05);
            }
        }

        [Theory]
        [InlineData(-100.0)]    // below the noise floor: the trace never crosses it
        [InlineData(3.0)]       // above the marker
        public void NdBPointsWithoutACrossingAreInvalid(double n)
        {
            using (var b = new Bench(1.01e9, -20))
            {
                var e = b.Engine;
                e.NdBPoints[0].Active = true;
                e.NdBPoints[0].Threshold = n;
                e.Markers[0].Mode = MarkerMode.Normal;
                b.Sweep();
                Assert.True(e.PeakSearch(1, PeakSearchType.MAX));

                Assert.False(e.NdBPoints[0].Valid);
                // An invalid result reports its width as NaN, not 0.
                Assert.True(double.IsNaN(e.NdBPoints[0].PulseWidth));
            }
        }

        /// <summary>
        /// The marker index is also the index of its band function mode.
        /// </summary>
        private static void SetBand(Agilent.SA.GPSA.GpsaEngine e, int marker, BandFunctionMode mode, double x, double width)
        {
            e.Markers[marker].Mode = MarkerMode.Normal;
            e.BandFunctionModes[marker] = mode;
            e.Markers[marker].Width = width;
            e.Markers[marker].X = x;
        }
    }
}
