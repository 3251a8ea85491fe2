using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Agilent.SA.GPSA;
using Agilent.SA.Types;
using Xunit;

namespace GpsaEngine.Tests
{
    /// <summary>
    /// FFT spectrum (several FFT chunks per span), stepped buckets, the EMC FFT time-domain scan and meter spectrum,
    /// the FFT benchmark and the FFT data record, on the physics stand-in's I/Q.
    /// </summary>
    public class FftTests
    {
        private const double Tone = -20.0;

        /// <summary>Level of a tone of Tone dBm seen offset Hz away through a Gaussian RBW filter (3 dB at RBW / 2).</summary>
        private static double Skirt(double offset, double rbw)
        {
            return Tone - 3.0 * Math.Pow(2.0 * offset / rbw, 2.0);
        }

        /// <summary>IF_FFT over 100 MHz around 1 GHz with a 1 MHz RBW and VBW (100 kHz buckets).</summary>
        private static void Wide(SweepParms p)
        {
            p.AcquisitionTech = AcquisitionTech.IF_FFT;
            p.CenterFrequency = 1e9;
            p.Span = 100e6;
            p.ResolutionBW = 1e6;
            p.VideoBW1 = 1e6;
        }

        private static double YAt(ISpectrum trace, double x)
        {
            int i = Enumerable.Range(0, trace.NumValidPoints).OrderBy(k => Math.Abs(trace.X[k] - x)).First();
            return trace.Y[i];
        }

        private static void AssertPeak(Agilent.SA.GPSA.GpsaEngine engine, double toneHz, double bucket)
        {
            engine.Markers[0].Mode = MarkerMode.Normal;
            Assert.True(engine.PeakSearch(1, PeakSearchType.MAX));
            Assert.InRange(engine.Markers[0].X, toneHz - bucket, toneHz + bucket);
            Assert.InRange(engine.Markers[0].Y, Tone - 1.0, Tone + 1.0);
        }

        // 100 MHz takes at least 4 FFT chunks of at most 25 MHz (MaxInfoBWForFftSweep); the chunk edges fall every
        // ~20 MHz from 950 MHz (969.97, 989.99, ... MHz). The RBW filter is symmetric, also across a chunk edge.
        [Theory]
        [InlineData(1.0123e9)]
        [InlineData(0.9899e9)]
        [InlineData(1.0451e9)]
        public void FftToneLandsOnItsBucketInEveryChunk(double toneHz)
        {
            using (var engine = Harness.NewEngine(toneHz, Tone))
            {
                Harness.Sweep(engine, Wide);

                Assert.IsType<FftBucketProvider>(engine.Sweep.DIAGProvider);
                Assert.InRange(engine.Sweep.DIAGFftConfig.Spec.fftPerSpan, 4, 10);
                ISpectrum trace = engine.UserTraces[0].Result;
                Assert.Equal(1001, trace.NumValidPoints);
                AssertPeak(engine, toneHz, 100e3);
                foreach (double offset in new[] { 0.5e6, 1.0e6 })
                {
                    double left = YAt(trace, toneHz - offset), right = YAt(trace, toneHz + offset);
                    Assert.InRange(left, Skirt(offset + 50e3, 1e6) - 1.0, Skirt(offset - 50e3, 1e6) + 1.0);
                    Assert.InRange(right - left, -0.5, 0.5);
                }
            }
        }

        // A tone halfway between two 100 kHz buckets: the peak detector of the bucket next but one reads the
        // skirt at its near edge, 200 kHz from the tone (the FFT peak fix draws it from the signal's bin fit).
        [Fact]
        public void FftPeakDetectorReadsTheSkirtAtTheBucketEdge()
        {
            using (var engine = Harness.NewEngine(1.01005e9, Tone))
            {
                Harness.Sweep(engine, p =>
                {
                    Wide(p);
                    p.Detector1 = Detector.Peak;
                });
                double expected = Skirt(200e3, 1e6);
                Assert.InRange(YAt(engine.UserTraces[0].Result, 1.0098e9), expected - 0.1, expected + 0.1);
            }
        }

        // With a second bin buffer (any FFT configuration but the engine's Normal one, chosen before the first
        // Setup), a VBW of RBW / 100 averages the FFT passes of each chunk in power: the noise trace lies flat at
        // the noise power in the RBW (-150 dBm/Hz over 1.06 MHz) instead of scattering over tens of dB.
        [Fact]
        public void FftVbwAveragesTheNoiseToItsPower()
        {
            using (var engine = Harness.NewEngine())
            {
                engine.Sweep.FftConfigType = FftConfigType.CSAS_None;
                Harness.Sweep(engine, p =>
                {
                    Wide(p);
                    p.VideoBW1 = 10e3;
                    p.Detector1 = Detector.Sample;
                });
                Assert.True(engine.Sweep.DIAGFftConfig.Spec.averagePasses > 10);
                double[] y = engine.UserTraces[0].Result.Y.Take(1001).ToArray();
                Assert.InRange(y.Average(), -90.7, -88.7);
                Assert.InRange(y.Max() - y.Min(), 0.0, 8.0);
            }
        }

        [Fact]
        public void SteppedBucketsToneLandsOnItsBucket()
        {
            using (var engine = Harness.NewEngine(1.0123e9, Tone))
            {
                Harness.Sweep(engine, p =>
                {
                    Wide(p);
                    p.SteppedBucketEnable = OnOffAuto.On;
                });
                Assert.IsType<SteppedBucketProvider>(engine.Sweep.DIAGProvider);
                Assert.Equal(1001, engine.UserTraces[0].Result.NumValidPoints);
                AssertPeak(engine, 1.0123e9, 100e3);
            }
        }

        // The time-domain scan steps by its FFT bins (RBW / 4 = 25 kHz), one trace point per step; 10 MHz takes
        // several FFTs of at most 256 bins, so the tone near the top sits in a later one.
        [Fact]
        public void EmcTimeDomainScanToneLandsOnItsStep()
        {
            using (var engine = Harness.NewEngine(1.0041e9, Tone))
            {
                Harness.Sweep(engine, p =>
                {
                    p.AcquisitionTech = AcquisitionTech.IF_FFT_TIME;
                    p.CenterFrequency = 1e9;
                    p.Span = 10e6;
                    p.ResolutionBW = 100e3;
                    p.StepSize = 25e3;
                    p.DataAmount = 401;
                });
                Assert.Equal(401, engine.UserTraces[0].Result.NumValidPoints);
                AssertPeak(engine, 1.0041e9, 25e3);
            }
        }

        // The meter reads the centre frequency through the meter RBW; the spectrum shows the tone where it is.
        [Theory]
        [InlineData(100e3)]
        public void EmcMeterReadsTheCentreAndTheSpectrumTheTone(double offset)
        {
            using (var engine = Harness.NewEngine(1e9 + offset, Tone))
            {
                Harness.Sweep(engine, p =>
                {
                    p.AcquisitionTech = AcquisitionTech.Meter;
                    p.CenterFrequency = 1e9;
                    p.Span = 1e6;
                    p.ResolutionBW = 120e3;
                    p.MeterRBW = 120e3;
                    p.NumDetectors = 1;
                    p.SimultaneousTraces = 2;
                });
                Assert.InRange(engine.Sweep.Data[1].Y[0], Skirt(offset, 120e3) - 0.5, Skirt(offset, 120e3) + 0.5);
                AssertPeak(engine, 1e9 + offset, 1e3);
            }
        }

        // One engine switching between the FFT techniques builds the provider of each (41 points: the scan's steps).
        [Fact]
        public void SwitchingFftTechniquesBuildsTheirOwnProvider()
        {
            using (var engine = Harness.NewEngine(1.0001e9, Tone))
            {
                foreach (AcquisitionTech tech in new[] { AcquisitionTech.IF_FFT, AcquisitionTech.Meter, AcquisitionTech.IF_FFT_TIME, AcquisitionTech.IF_FFT })
                {
                    Harness.Sweep(engine, p =>
                    {
                        p.AcquisitionTech = tech;
                        p.CenterFrequency = 1e9;
                        p.Span = 1e6;
                        p.ResolutionBW = 100e3;
                        p.VideoBW1 = 100e3;
                        p.MeterRBW = 100e3;
                        p.StepSize = 25e3;
                        p.DataAmount = 41;
                        p.NumDetectors = 1;
                        p.SimultaneousTraces = tech == AcquisitionTech.Meter ? 2 : 1;
                    });
                    Assert.Equal(tech, ((IBucketProvider)engine.Sweep.DIAGProvider).AcquisitionTech);
                    AssertPeak(engine, 1.0001e9, 25e3);
                }
            }
        }

        // The benchmark hops the FFT sweep of the engine it is given between frequencies and reports the hop times.
        [Fact]
        public void FftBenchmarkRunsItsHops()
        {
            using (var engine = Harness.NewEngine(1e9, Tone))
            {
                var bench = new FftBenchmark(engine.Sweep) { RunComp = false, RunHops = true };
                Assert.True(Task.Run(() => bench.Run()).Wait(TimeSpan.FromSeconds(30)), "the benchmark did not finish");
                Assert.False(double.IsNaN(bench.Results.HopTime) || double.IsInfinity(bench.Results.HopTime));
                Assert.False(double.IsNaN(bench.Results.PreselectedHopTime) || double.IsInfinity(bench.Results.PreselectedHopTime));
                Assert.IsType<FftBucketProvider>(engine.Sweep.DIAGProvider);
                bench.Dispose();
            }
        }

        // Timing the FFT sweep over falling RBWs gives the computation coefficient of its largest FFT.
        [Fact]
        public void FftBenchmarkMeasuresItsComputation()
        {
            using (var engine = Harness.NewEngine(1e9, Tone))
            {
                var bench = new FftBenchmark(engine.Sweep);
                Assert.True(Task.Run(() => bench.Run()).Wait(TimeSpan.FromSeconds(60)), "the benchmark did not finish");
                Assert.True(bench.Results.CompCoefficient > 0);
                bench.Dispose();
            }
        }

        // An FFT sweep's settings, buckets and signal locks stored as a data bundle come back from the file.
        [Fact]
        public void FftDataBundleRecallsWhatWasStored()
        {
            using (var engine = Harness.NewEngine(1.0123e9, Tone))
            {
                Harness.Sweep(engine, Wide);
                FftSweepSpec spec = engine.Sweep.DIAGFftConfig.Spec;
                var bundle = new FftDataBundle();
                bundle.Setup(engine.SweepParms.DataStore, spec);
                bundle.AppendBuckets(engine.Sweep.Data[0].Y, 1001);
                bundle.AppendSiglocks(new[] { Tuple.Create(1.5f, (float)Tone) }.ToList());
                string file = Path.GetTempFileName();
                try
                {
                    bundle.Store(file, true);
                    FftDataBundle recalled = FftDataBundle.Recall(file, true);
                    Assert.Equal(spec.fftPerSpan, recalled.FftConfig.fftPerSpan);
                    Assert.Equal(1e9, recalled.SweepConfig.centerFrequency);
                    Assert.Equal(engine.Sweep.Data[0].Y.Take(1001), recalled.Buckets[0]);
                    Assert.Equal(Tone, recalled.Siglocks[0][0].Item2);
                }
                finally
                {
                    File.Delete(file);
                }
            }
        }
    }
}
