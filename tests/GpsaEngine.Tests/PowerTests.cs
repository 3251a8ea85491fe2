using System;
using System.Linq;
using Agilent.SA.GPSA;
using Agilent.SA.Types;
using Agilent.SAPhysics.Power;
using Xunit;

namespace GpsaEngine.Tests
{
    /// <summary>Zero-span power acquisition and multi-channel power, from the engine's setup to its results.</summary>
    public class PowerTests
    {
        [Theory]
        [InlineData(false)]
        [InlineData(true)]   // a gate a quarter of the sweep long: the points come in four acquisitions
        public void ZeroSpanPowerAcquisitionHoldsThePowerAtTheCentre(bool gated)
        {
            // A -20 dBm tone at 1 GHz and a -10 dBm tone at 1.01 GHz.
            using (var engine = Harness.NewEngine(1e9, -20.0, 1.01e9, -10.0))
            {
                Harness.Sweep(engine, p =>
                {
                    p.AcquisitionTech = AcquisitionTech.PowerAcq;
                    // 300 kHz above the 1 GHz tone.
                    p.CenterFrequency = 1.0003e9;
                    p.Span = 0;
                    p.ResolutionBW = 1e6;
                    p.SweepTime = 0.02;
                    p.DataAmount = 401;
                    p.GateState = gated;
                    // 0.005 s of a 0.02 s sweep: the quarter-length gate of the gated case.
                    p.GateLength = 0.005;
                });
                ISpectrum trace = engine.Sweep.Data[0];
                Assert.Equal(401, trace.NumValidPoints);
                // 300 kHz off a 1 MHz Gaussian RBW: -4 ln2 0.3^2 = -1.08 dB; the tone 9.7 MHz off is filtered out
                double[] y = trace.Y.Take(401).ToArray();
                // Both the lowest and the highest point fall within 0.2 dB of -21.08 dBm, so the
                // level is flat over the whole sweep, gated or not.
                Assert.InRange(y.Min(), -21.2, -21.0);
                Assert.InRange(y.Max(), -21.2, -21.0);
            }
        }

        [Fact]
        public void MultiChannelPowerMeasuresEachChannel()
        {
            // Tones at 1 GHz (-20 dBm), 1.0052 GHz (-30 dBm) and 1.00755 GHz (-10 dBm).
            using (var engine = Harness.NewEngine(1e9, -20.0, 1.0052e9, -30.0, 1.00755e9, -10.0))
            {
                engine.Sweep.UseFastPower = true;
                Harness.Sweep(engine, p =>
                {
                    p.AcquisitionTech = AcquisitionTech.MCP;
                    p.CenterFrequency = 1.005e9;
                    // 0.9995 to 1.0105 GHz: exactly the outer edges of the three channels.
                    p.Span = 11e6;
                    p.ResolutionBW = 100e3;
                    p.SweepTime = 0.01;
                    // Each channel is 1 MHz wide. The 1.0052 GHz tone falls in the middle channel.
                    // The 1.00755 GHz tone lies between the second and third channels, so the
                    // third holds only noise.
                    p.Channels = new[] { new ChannelInfo(1e9, 1e6), new ChannelInfo(1.005e9, 1e6), new ChannelInfo(1.01e9, 1e6) };
                });
                double[] power = engine.Sweep.ChannelPower;
                Assert.Equal(3, power.Length);
                Assert.InRange(power[0], -20.05, -19.95);
                Assert.InRange(power[1], -30.05, -29.95);
                Assert.InRange(power[2], -90.05, -89.95);   // only noise: -150 dBm/Hz over 1 MHz

                // the spectrum across the channels (between two of them, the -10 dBm tone) reaches the user traces;
                // its buckets are one RBW wide: a tone at a bucket centre averages 0.91 dB under its power
                engine.Markers[0].Mode = MarkerMode.Normal;
                Assert.True(engine.PeakSearch(1, PeakSearchType.MAX));
                // -10 dBm less 0.91 dB is -10.91 dBm, inside this range.
                Assert.InRange(engine.Markers[0].Y, -11.2, -10.6);
            }
        }

        [Fact]
        public void SimulatedMultiChannelPowerSweepCompletes()
        {
            using (var engine = Harness.NewEngine())
            {
                Harness.Sweep(engine, p =>
                {
                    p.AcquisitionTech = AcquisitionTech.MCP;
                    p.DataSourceType = SweepSpec.DataSourceType.InternalSimulated;
                    p.SimulationType = SweepSpec.SimulationType.Peak;
                    p.CenterFrequency = 1e9;
                    p.Span = 100e6;
                });
                // DataAmount is not set, so this checks the count the engine uses when none is
                // given.
                Assert.Equal(1001, engine.Sweep.Data[0].NumValidPoints);
            }
        }
    }
}
