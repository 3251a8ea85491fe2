using System.Linq;
using Agilent.SA.GPSA;
using Agilent.SA.Types;
using Xunit;

namespace GpsaEngine.Tests
{
    /// <summary>Noise floor extension on a swept trace, from the DANL prediction of the physics.</summary>
    public class NoiseCorrectionTests
    {
        /// <summary>
        /// Only the valid points count. For an even count this takes the upper of the two middle
        /// values. One tone lifts only the points near it, so the median stays on the noise floor.
        /// </summary>
        private static double Median(ISpectrum trace)
        {
            double[] y = trace.Y.Take(trace.NumValidPoints).OrderBy(v => v).ToArray();
            return y[y.Length / 2];
        }

        // With the average detector the trace shows the mean noise (within +-0.5 dB) that the DANL prediction
        // gives: the correction takes the floor down by several dB (10 to 15 dB, by the taper of the averaging scale), while a tone
        // 70 dB above the noise loses less than 0.01 dB.
        [Theory]
        [InlineData(AverageType.Power)]
        [InlineData(AverageType.Log)]
        [InlineData(AverageType.Voltage)]
        public void NoiseFloorDropsAndAStrongToneKeepsItsLevel(AverageType averageType)
        {
            using (var engine = Harness.NewEngine(1.0123e9, -20.0))
            {
                double[] tone = new double[2];
                double[] floor = new double[2];
                // Pass 0 runs without noise correction and pass 1 with it, on the same engine and
                // settings, so the correction is the only difference.
                for (int pass = 0; pass < 2; pass++)
                {
                    Harness.Sweep(engine, p =>
                    {
                        p.AcquisitionTech = AcquisitionTech.Swept;
                        p.CenterFrequency = 1e9;
                        p.Span = 100e6;
                        p.ResolutionBW = 1e6;
                        p.Detector1 = Detector.Average;
                        p.VbwAvgType1 = averageType;
                        p.NoiseCorrections = pass == 1;
                    });
                    engine.Markers[0].Mode = MarkerMode.Normal;
                    Assert.True(engine.PeakSearch(1, PeakSearchType.MAX));
                    tone[pass] = engine.Markers[0].Y;
                    floor[pass] = Median(engine.UserTraces[0].Result);
                }

                Assert.Equal(-20.0, tone[0], 1);
                // Two decimal places: the tone moves by less than 0.005 dB between the passes.
                Assert.Equal(tone[0], tone[1], 2);
                // This leaves room on both sides of the expected 10 to 15 dB drop.
                Assert.InRange(floor[1] - floor[0], -16.0, -6.0);
            }
        }
    }
}
