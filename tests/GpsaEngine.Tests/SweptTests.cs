using System;
using System.Collections;
using System.Linq;
using Agilent.Physics;
using Agilent.SA.GPSA;
using Agilent.SA.Types;
using Agilent.SAPhysics.RealTimeSA;
using GpsaHost;
using Xunit;

namespace GpsaEngine.Tests
{
    /// <summary>
    /// The swept spectrum's branches (detectors, the impulse-bandwidth fix, wide zero span) and what the swept
    /// hardware reports (overloads, result information), on the stand-in's tones and its -150 dBm/Hz noise.
    /// </summary>
    public class SweptTests
    {
        /// <summary>Mean noise power (dBm) in a Gaussian RBW filter: -150 dBm/Hz over its noise bandwidth.</summary>
        internal static double NoiseDbm(double rbw)
        {
            // For a 1 MHz RBW this is -150 + 60 + 10 lg(GaussianNoiseBandwidth) dBm.
            return -150 + 10 * Math.Log10(SimulatedInput.GaussianNoiseBandwidth * rbw);
        }

        internal static double Median(ISpectrum trace)
        {
            double[] y = trace.Y.Take(trace.NumValidPoints).OrderBy(v => v).ToArray();
            // For an even count this takes the upper middle value. With 1001 points it is index
            // 500, which the few tone buckets barely move.
            return y[y.Length / 2];
        }

        /// <summary>Where each detector puts the noise relative to its mean power, in dB (min, max).</summary>
        private static double[] NoiseOffset(Detector detector)
        {
            switch (detector)
            {
                // The largest of a bucket's noise samples lies several dB above their mean power.
                case Detector.Peak: return new[] { 3.9, 5.5 };
                case Detector.Negative: return new[] { -10.1, -6.9 };
                case Detector.Average: return new[] { -0.5, 0.5 };
                default: return new[] { -2.6, 0.5 };   // a sampled noise power: its median is 1.6 dB under the mean
            }
        }

        [Theory]
        [InlineData(Detector.Peak, Detector.Average, Detector.Negative)]
        [InlineData(Detector.Negative, Detector.Sample, Detector.Peak)]
        public void EachDetectorFillsItsOwnTrace(Detector d1, Detector d2, Detector d3)
        {
            using (var engine = Harness.NewEngine(1.0123e9, -20.0))
            {
                Harness.Sweep(engine, p =>
                {
                    p.CenterFrequency = 1e9;
                    p.Span = 100e6;
                    p.ResolutionBW = 1e6;
                    // Three traces come from one sweep, each with its own detector, so the checks
                    // below compare detectors on the same data.
                    p.SimultaneousTraces = 3;
                    p.Detector1 = d1;
                    p.Detector2 = d2;
                    p.Detector3 = d3;
                });
                Detector[] detectors = { d1, d2, d3 };
                for (int i = 0; i < 3; i++)
                {
                    ISpectrum trace = engine.Sweep.Data[i];
                    Assert.Equal(1001, trace.NumValidPoints);
                    // 100 kHz buckets, far narrower than the RBW: every detector sees the tone whole in its bucket
                    Assert.InRange(trace.Y[623], -20.5, -19.5);
                    double[] offset = NoiseOffset(detectors[i]);
                    // Noise is checked by the median, relative to the mean noise in the 1 MHz RBW,
                    // so the tone's few buckets do not count.
                    Assert.InRange(Median(trace) - NoiseDbm(1e6), offset[0], offset[1]);
                }
            }
        }

        [Theory]
        [InlineData(75e3, Detector.Negative, 2, 1.744)]   // peak - negative >= 8 dB on noise: the full ratio
        [InlineData(75e3, Detector.Average, 2, 1.04)]     // peak - average ~4.8 dB: 4.8 / 8 of it
        [InlineData(100e3, Detector.Negative, 2, 0.0)]    // not the 75 kHz EMI bandwidth
        [InlineData(75e3, Detector.Negative, 1, 0.0)]     // no alternate detector
        public void ImpulseBandwidthFixRaisesPeakNoiseOnly(double rbw, Detector alternate, int traces, double boostDb)
        {
            using (var engine = Harness.NewEngine(1.0003e9, -20.0))
            {
                Harness.Sweep(engine, p =>
                {
                    p.CenterFrequency = 1e9;
                    p.Span = 10e6;
                    p.ResolutionBW = rbw;
                    // With the VBW equal to the RBW, video filtering leaves the detectors' noise
                    // spread in place.
                    p.VideoBW1 = rbw;
                    p.SimultaneousTraces = traces;
                    p.Detector1 = Detector.Peak;
                    p.Detector2 = alternate;
                });
                ISpectrum peak = engine.Sweep.Data[0];
                // Without the fix the peak trace's noise median lies 4.77 dB over the mean, so
                // what remains is the boost. With the average alternate that is 4.8 / 8 x 1.744 =
                // 1.04 dB.
                Assert.InRange(Median(peak) - NoiseDbm(rbw) - 4.77, boostDb - 0.3, boostDb + 0.3);
                // on the tone peak and alternate agree: no correction
                Assert.InRange(peak.Y[530], -20.3, -19.7);
            }
        }

        [Theory]
        [InlineData(true, -3.01)]    // the 10 MHz IF of the wide zero span: 5 MHz off is its 3 dB point
        [InlineData(false, -4.70)]   // swept: the RBW stops at 8 MHz
        public void WideZeroSpanMeasuresThroughTheWideIf(bool wideZeroSpanOption, double responseDb)
        {
            Harness.NewEngine().Dispose();   // the services
            PhysicsRequestFactory physics = new PhysicsRequestFactory("localhost");
            physics.Input.AddTone(1.005e9, -20.0);
            // Only WideZeroSpanPlatform enables the option; null leaves the swept path, which
            // limits the RBW.
            using (var engine = Program.NewEngine(physics, wideZeroSpanOption ? Program.WideZeroSpanPlatform() : null))
            {
                engine.PrepareResources();
                Harness.Sweep(engine, p =>
                {
                    p.CenterFrequency = 1e9;
                    // At zero span the trace runs over time at 1 GHz. The tone 5 MHz off gives a
                    // constant level, so both Min and Max equal the filter's response to it.
                    p.Span = 0;
                    p.ResolutionBW = 10e6;
                    p.VideoBW1 = 10e6;
                    p.SweepTime = 0.02;
                    p.DataAmount = 501;
                });
                ISpectrum trace = engine.Sweep.Data[0];
                Assert.Equal(501, trace.NumValidPoints);
                Assert.InRange(trace.Y.Take(501).Min(), -20 + responseDb - 0.1, -20 + responseDb + 0.1);
                Assert.InRange(trace.Y.Take(501).Max(), -20 + responseDb - 0.1, -20 + responseDb + 0.1);
            }
        }

        [Fact]
        public void WideZeroSpanTakesTheSmallestAcquisitionTimeThatFitsTheRbw()
        {
            // Both entries serve StandardFft. The 40 MHz IF one is faster, so it must win whenever
            // the RBW fits in it.
            Hashtable platform = Program.WideZeroSpanPlatform();
            platform["MinRTSAAcquisitionTimes"] = new ArrayList
            {
                new Hashtable { { "ActiveResults", ActiveResults.StandardFft }, { "MaxIFBWSupported", 510e6 }, { "MinAcquisitionTime", 0.0005 } },
                new Hashtable { { "ActiveResults", ActiveResults.StandardFft }, { "MaxIFBWSupported", 40e6 }, { "MinAcquisitionTime", 0.0002 } },
            };
            using (var calc = new WideZSpanCalc(null, platform))
            {
                // one slice of points takes one acquisition
                Assert.Equal(0.0002, calc.MinSweepTime(10e6, 1));
                // 100 MHz does not fit the 40 MHz IF, so only the 510 MHz entry, at 0.5 ms,
                // remains.
                Assert.Equal(0.0005, calc.MinSweepTime(100e6, 1));
            }
        }

        [Theory]
        [InlineData(-20.0, false, false, false)]
        [InlineData(25.0, false, true, false)]    // 15 dBm at the mixer behind 10 dB: over the ADC's 10 dBm
        [InlineData(15.0, true, false, true)]     // 5 dBm at the RF preselector: over its 0 dBm, not the ADC's
        public void OverloadsReachTheCaller(double toneDbm, bool preselector, bool adcOverload, bool preselectorOverload)
        {
            using (var engine = Harness.NewEngine(1e9, toneDbm))
            {
                int overloads = 0, preselectorOverloads = 0;
                // The handlers are attached before the sweep so each event raised during it is
                // counted.
                engine.Sweep.Overload += (s, e) => overloads++;
                engine.Sweep.RFPreselOverload += (s, e) => preselectorOverloads++;
                Harness.Sweep(engine, p =>
                {
                    p.CenterFrequency = 1e9;
                    p.Span = 100e6;
                    p.MechAttenuation = 10;
                    p.CopyFromSystemOnSetup = CopyFromSystemOnSetupType.EmbedInData;   // its own input settings
                    p.SAInputOutputs.UseRFPreselector = preselector;
                });
                // One sweep raises the overload event at most once.
                Assert.Equal(adcOverload ? 1 : 0, overloads);
                // OverloadState agrees with the event. A preselector overload alone leaves it
                // false.
                Assert.Equal(adcOverload, engine.Sweep.OverloadState);
                Assert.Equal(preselectorOverload ? 1 : 0, preselectorOverloads);
            }
        }

        [Theory]
        [InlineData(1e9, false)]
        [InlineData(26.48e9, true)]   // the sweep ends above the hardware's 26.5 GHz
        public void ResultInformationReachesTheCaller(double centre, bool outOfRange)
        {
            using (var engine = Harness.NewEngine())
            {
                PhysicsInformation[] errors = null;
                // The last call keeps its errors. With no call errors stays null, which the
                // in-range case asserts.
                engine.Sweep.AcquisitionError += (s, e) => errors = e.Errors;
                Harness.Sweep(engine, p =>
                {
                    // 26.48 GHz plus half of the 100 MHz span ends the sweep at 26.53 GHz.
                    p.CenterFrequency = centre;
                    p.Span = 100e6;
                });
                if (!outOfRange)
                {
                    Assert.Null(errors);
                    return;
                }
                PhysicsInformation error = Assert.Single(errors);
                Assert.Equal(1202, error.Number);
                Assert.Equal(InformationType.Error, error.Severity);
            }
        }
    }
}
