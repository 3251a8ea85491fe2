/*
 * Checks the engine's rule classes against fixed inputs. Covered here are CISPR bandwidths and
 * sliding-integration VBWs by frequency, RBW type and shape conversions, and detector, gate and
 * trigger conversions to the physics enums. It also covers sweep-time quantizing, the
 * FFT-compatible sweep-time and sweep-rate estimates, and the choice of the slowest detector. Most
 * tests call static rule methods directly. Two build an engine through Harness, set its SweepParms
 * and call Setup, then read back the technique or sweep time the engine chose. A third checks that
 * Setup throws ArgumentException for settings with no physics counterpart.
 */
using System;
using Agilent.Physics;
using Agilent.SA.GPSA;
using Agilent.SA.GPSA.Rules;
using Agilent.SA.GpsaTypes;
using Agilent.SA.Types;
using Xunit;
using Detector = Agilent.SA.Types.Detector;
using GateMethod = Agilent.Physics.GateMethod;
using TriggerSource = Agilent.SA.Types.TriggerSource;

namespace GpsaEngine.Tests
{
    public class RulesTests
    {
        /// <summary>
        /// The frequencies step through the bands: 100 kHz gives 150 Hz, while both 150 kHz and 30
        /// MHz give 6200 Hz, so both ends of that range fall in one band. The peak detector keeps
        /// the quasi-peak widening of the next test out of these cases.
        /// </summary>
        [Theory]
        [InlineData(100e3, 150.0)]
        [InlineData(150e3, 6200.0)]
        [InlineData(30e6, 6200.0)]
        [InlineData(500e6, 75000.0)]
        [InlineData(2e9, 680000.0)]
        public void CisprBandwidthFollowsTheBand(double frequency, double bandwidth)
        {
            Assert.Equal(bandwidth, CISPRRules.GetCISPRBandwidth(frequency, Detector.Peak));
        }

        [Fact]
        public void CisprQuasiPeakWidensBandCToD()
        {
            // At 500 MHz the quasi-peak detector gets 91 kHz, where the peak detector gets 75 kHz.
            Assert.Equal(91000.0, CISPRRules.GetCISPRBandwidth(500e6, Detector.QuasiPeak));
        }

        [Theory]
        [InlineData(RbwFilterBw.F1_0, RbwType.Gauss_0_1)]
        [InlineData(RbwFilterBw._3_0dB, RbwType.Gauss_0_3)]
        [InlineData(RbwFilterBw._6dB, RbwType.Gauss_0_6)]
        [InlineData(RbwFilterBw.PCT99, RbwType.Gauss_PCT99)]
        public void RbwTypeRoundTripsThroughShapeAndFilterBandwidth(RbwFilterBw filterBw, RbwType type)
        {
            // ToRbwType and ToRbwShape must be exact inverses for every Gaussian filter bandwidth
            // listed, or the shape read back would differ from the one set.
            Assert.Equal(type, RbwTypeRule.ToRbwType(RbwShape.Gaussian, filterBw));
            RbwTypeRule.ToRbwShape(type, out RbwShape shape, out RbwFilterBw back);
            Assert.Equal(RbwShape.Gaussian, shape);
            Assert.Equal(filterBw, back);
        }

        [Fact]
        public void RbwTypeRejectsAShapeWithoutAServiceType()
        {
            // The one-argument overload has no filter bandwidth to go with the impulse shape, and
            // it throws rather than returning a type.
            Assert.Throws<ArgumentException>(() => RbwTypeRule.ToRbwType(RbwShape.IMPULSE));
        }

        /// <summary>
        /// Under Minimize, only the 5 MHz span, 10 kHz RBW, peak detector and no-preselector case
        /// picks IF_FFT. Zero span, the Rms detector or the RF preselector each turn it back to
        /// Swept. Fastest compares the swept time of each case.
        /// </summary>
        [Theory]
        [InlineData(SwpTypeAutoRule.Minimize, 100e6, 1e6, Detector.Peak, false, AcquisitionTech.Swept)]     // wider than one FFT
        [InlineData(SwpTypeAutoRule.Minimize, 5e6, 10e3, Detector.Peak, false, AcquisitionTech.IF_FFT)]
        [InlineData(SwpTypeAutoRule.Minimize, 0.0, 10e3, Detector.Peak, false, AcquisitionTech.Swept)]      // zero span
        [InlineData(SwpTypeAutoRule.Minimize, 5e6, 10e3, Detector.Rms, false, AcquisitionTech.Swept)]       // EMI detector
        [InlineData(SwpTypeAutoRule.Minimize, 5e6, 10e3, Detector.Peak, true, AcquisitionTech.Swept)]       // RF preselector
        [InlineData(SwpTypeAutoRule.Fastest, 100e6, 1e6, Detector.Peak, false, AcquisitionTech.Swept)]      // swept: 1 ms
        [InlineData(SwpTypeAutoRule.Fastest, 1e6, 1e3, Detector.Peak, false, AcquisitionTech.IF_FFT)]      // swept: 2.5 s
        public void AutoTechniqueFollowsTheRule(SwpTypeAutoRule rule, double span, double rbw, Detector detector,
            bool preselector, AcquisitionTech expected)
        {
            using (var engine = Harness.NewEngine())
            {
                SweepParms p = engine.SweepParms;
                p.DataSourceType = SweepSpec.DataSourceType.InternalSimulated;   // the engine chooses, the simulation sweeps
                p.AutoTech = true;
                p.AutoTechRule = rule;
                p.CenterFrequency = 1e9;
                p.Span = span;
                p.ResolutionBW = rbw;
                p.VideoBW1 = rbw;
                p.Detector1 = detector;
                // Embedding the settings in the data makes the preselector flag set on the next
                // line part of this setup.
                p.CopyFromSystemOnSetup = CopyFromSystemOnSetupType.EmbedInData;
                p.SAInputOutputs.UseRFPreselector = preselector;
                engine.Setup();
                Assert.Equal(expected, p.AcquisitionTech);
                // The choice must be recorded both in the parameters and in the first trace of the
                // sweep.
                Assert.Equal(expected, engine.Sweep.Data[0].AcquisitionTech);
            }
        }

        [Theory]
        [InlineData(300e3, 100e3)]
        public void AutoSweepTimeIsTheHardwaresForSpanRbwAndVbw(double rbw, double vbw)
        {
            using (var engine = Harness.NewEngine())
            {
                Harness.Sweep(engine, p =>
                {
                    p.SweepTimeAuto = true;
                    p.CenterFrequency = 1e9;
                    p.Span = 100e6;
                    p.ResolutionBW = rbw;
                    p.VideoBW1 = vbw;
                });
                // the stand-in swept hardware's auto coupling: 2.5 span / (RBW min(RBW, VBW))
                double expected = 2.5 * 100e6 / (rbw * Math.Min(rbw, vbw));
                Assert.Equal(expected, engine.SweepParms.SweepTime, 9);
                Assert.Equal(expected, engine.Sweep.Data[0].SweepTime, 9);
            }
        }

        [Fact]
        public void SettingsWithoutAPhysicsCounterpartFailTheSetup()
        {
            Action<SweepParms>[] unconvertible =
            {
                p => p.Detector1 = Detector.QuasiPeak2,
                p => p.RbwShape = RbwShape.Chirp,
                p => p.TriggerType = TriggerSource.SingleManual,
            };
            // Each setting gets a fresh engine, so a setting that failed earlier cannot be what
            // makes a later Setup fail.
            foreach (Action<SweepParms> set in unconvertible)
            {
                using (var engine = Harness.NewEngine())
                {
                    set(engine.SweepParms);
                    Assert.Throws<ArgumentException>(() => engine.Setup());
                }
            }
        }

        [Theory]
        [InlineData(Detector.Peak, DetectorMode.PosPeak)]
        [InlineData(Detector.Negative, DetectorMode.NegativePeak)]
        [InlineData(Detector.Average, DetectorMode.Average)]
        [InlineData(Detector.Normal, DetectorMode.Norm)]
        [InlineData(Detector.QuasiPeak, DetectorMode.Quasi)]
        [InlineData(Detector.RMSAverage, DetectorMode.RMS)]
        public void DetectorsConvertToTheirPhysicsDetector(Detector detector, DetectorMode physics)
        {
            Assert.Equal(physics, PhysicsTypeRules.ToPhysics(detector));
        }

        [Theory]
        [InlineData(GateDelayCompensation.Off)]
        [InlineData(GateDelayCompensation.On)]
        [InlineData(GateDelayCompensation.Backwards)]
        public void GateDelayCompensationRoundTrips(GateDelayCompensation compensation)
        {
            // The value is converted to the physics type and back, and it must return unchanged
            // for all three settings.
            Assert.Equal(compensation, PhysicsTypeRules.GateDelayCompensationFromPhysics(
                PhysicsTypeRules.GateDelayCompensationToPhysics(compensation)));
        }

        [Theory]
        [InlineData(0.01, 0.01)]                   // a whole number of quanta (1000 points: 66.7 us)
        [InlineData(0.01001, 151 * 1000 / 1.5e7)]  // otherwise the next whole quantum
        public void SweepTimeIsQuantizedToThePointClock(double candidate, double expected)
        {
            // The quantum is 1000 / 1.5e7 s ≈ 66.7 µs. 0.01 s is exactly 150 quanta and is kept.
            // 0.01001 s is 150.15 quanta and rounds up to 151.
            Assert.Equal(expected, SweepTimeRule.CalcQuantizedSweepTime(candidate, 1001, 1e6), 12);
        }

        [Fact]
        public void FftCompatibleSweepTimeFollowsSpanOverRbwSquared()
        {
            // Only span, RBW and maximum sweep rate vary. VBW equals RBW, there are 1001 points,
            // the detector is positive peak and gating is off.
            Func<double, double, double, double> time = (span, rbw, maxRate) => FftAutoSweepTimeRules.EstimateMXACompatibleSweepTime(
                false, 1e9, span, rbw, rbw, 1001, DetectorMode.PosPeak, GateMethod.OFF, 0, GateType.Edge, false, 0, maxRate);

            double t = time(100e6, 10e3, 1e15);
            Assert.InRange(t, 1.0, 1.5);
            // Doubling the span doubles the time, and doubling the RBW quarters it: time scales as
            // span / RBW². At 1e8 / 1e8 = 1, that factor lands between 1 and 1.5 s.
            Assert.InRange(time(200e6, 10e3, 1e15) / t, 1.99, 2.01);
            Assert.InRange(t / time(100e6, 20e3, 1e15), 3.98, 4.02);
            Assert.Equal(1e-3, time(100e6, 1e6, 1e15), 9);             // never under 1 ms
            // A 1e6 Hz/s rate limit over a 100 MHz span forces about 100 s.
            Assert.InRange(time(100e6, 10e3, 1e6), 99.9, 100.1);       // no faster than the sweep rate allows
            Assert.Equal(0, time(0, 10e3, 1e15));
        }

        [Theory]
        [InlineData(1e9, 1e9, false, GateMethod.OFF, 1500e9)]
        [InlineData(1e9, 1e9, false, GateMethod.LO, 100e9)]      // gated
        [InlineData(3e9, 2e9, false, GateMethod.OFF, 600e9)]     // spans the 3.5 GHz band break
        public void MaxSweepRateIsTheSlowestBandCrossed(double centre, double span, bool accuracy, GateMethod gate, double rate)
        {
            // Gating drops the rate from 1500e9 to 100e9 Hz/s. A 2 GHz span centred at 3 GHz runs
            // from 2 to 4 GHz, and the slower band above the break sets 600e9.
            Assert.Equal(rate, FftAutoSweepTimeRules.EstimateMXACompatibleMaxSweepRate(accuracy, centre, span, gate, LOMode.Wideband));
        }

        [Fact]
        public void SlowestDetectorIsTheMostAccurateActiveOne()
        {
            SweepTimeRule rule = new SweepTimeRule(null);
            Detector[] detectors = { Detector.Peak, Detector.Average, Detector.Negative };
            // Only active traces count. Average wins over Peak and Negative, and with Average's
            // trace off, Negative wins over Peak.
            Assert.Equal(Detector.Average, rule.GetSlowestDetector(new[] { true, true, true }, detectors, SwpTimeAutoRule.Normal));
            Assert.Equal(Detector.Negative, rule.GetSlowestDetector(new[] { true, false, true }, detectors, SwpTimeAutoRule.Normal));
            Assert.Equal(Detector.EMIRMSAverage, rule.GetSlowestDetector(new[] { true, true },
                new[] { Detector.Peak, Detector.EMIRMSAverage }, SwpTimeAutoRule.Normal));
            // The Accuracy rule tolerates less error for a detector than the Normal rule.
            Assert.True(rule.GetMaxErrdB(Detector.Peak, SwpTimeAutoRule.Accuracy) < rule.GetMaxErrdB(Detector.Peak, SwpTimeAutoRule.Normal));
        }

        [Fact]
        public void DetectorFamiliesAreRecognised()
        {
            Assert.True(DetectorRule.IsEmi(Detector.QuasiPeak2));
            Assert.False(DetectorRule.IsEmi(Detector.Peak));
            // AnyEmi treats Rms as EMI, but only when that trace is active.
            Assert.True(DetectorRule.AnyEmi(new[] { false, true }, new[] { Detector.Peak, Detector.Rms }));
            Assert.False(DetectorRule.AnyEmi(new[] { true, false }, new[] { Detector.Peak, Detector.Rms }));
            // QuasiPeak wins although Sample sits in the first trace, so the choice goes by
            // detector, not by trace position.
            Assert.Equal(Detector.QuasiPeak, DetectorRule.LowestNumberedDetector(new[] { true, true }, new[] { Detector.Sample, Detector.QuasiPeak }));
            Assert.Equal(TraceType.Sample, DetectorRule.ToRtsaTraceType(Detector.Sample));
            Assert.True(DetectorUIRules.IsDetectorCispr(new[] { false, true }, new[] { Detector.Peak, Detector.CisprQuasiPeak }));
            Assert.False(DetectorUIRules.IsDetectorCispr(new[] { true, false }, new[] { Detector.Peak, Detector.CisprQuasiPeak }));
        }

        [Theory]
        [InlineData(10e6, 3.18)]
        [InlineData(500e6, 31.8)]
        [InlineData(2e9, 318.0)]
        public void CisprSlidingIntegrationVbwFollowsTheBand(double frequency, double vbw)
        {
            // Each band's VBW is ten times the one below it.
            Assert.Equal(vbw, CISPRRules.GetSlidingIntegrationVBWFilter(frequency));
        }

        [Theory]
        [InlineData(ExternalSourceTrigger.Free, SourceTriggerSource.Free)]
        [InlineData(ExternalSourceTrigger.Line, SourceTriggerSource.Line)]
        [InlineData(ExternalSourceTrigger.External, SourceTriggerSource.External)]
        public void ExternalSourceTriggerConvertsToPhysics(ExternalSourceTrigger trigger, SourceTriggerSource physics)
        {
            Assert.Equal(physics, ExtSourceRules.ToPhysics(trigger));
        }
    }
}
