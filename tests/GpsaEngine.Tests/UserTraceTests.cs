using System;
using System.Collections;
using Agilent.SA.GPSA;
using Agilent.SA.Types;
using Xunit;

namespace GpsaEngine.Tests
{
    /// <summary>User traces over several swept sweeps of the physics stand-in, the host setting trace modes and math.</summary>
    public class UserTraceTests
    {
        [Fact]
        public void HoldTracesKeepTheExtremesOfTheSweeps()
        {
            using (var b = new Bench(1.01e9, -20))
            {
                IUserTraces traces = b.Engine.UserTraceHandler;
                // Traces 2 and 3 must be set to update, or they would keep their empty content.
                traces.UpdateChange(1, true);
                traces.ModeChange(1, TraceTypes.Maxhold);
                traces.UpdateChange(2, true);
                traces.ModeChange(2, TraceTypes.Minhold);
                b.Sweep();
                b.Tones(1.03e9, -30);
                b.Again();

                Assert.True(b.TraceAt(0, 1.01e9) < -80);            // clear/write: the last sweep
                Assert.Equal(-30, b.TraceAt(0, 1.03e9), 0.1);
                Assert.Equal(-20, b.TraceAt(1, 1.01e9), 0.1);       // max hold: both tones
                Assert.Equal(-30, b.TraceAt(1, 1.03e9), 0.1);
                Assert.True(b.TraceAt(2, 1.01e9) < -80);            // min hold: neither
                Assert.True(b.TraceAt(2, 1.03e9) < -80);
            }
        }

        /// <summary>
        /// The host counts the sweeps: CurrentCount k before sweep k+1 averages it in with weight 1/(k+1). A tone at
        /// -20 then -30 dBm averages to -25 dB in log, 10 lg(5.5 mW/1000) in power, 20 lg((0.1+0.0316)/2) in voltage.
        /// </summary>
        [Theory]
        [InlineData(TraceTypes.Avglog, -25.0)]
        [InlineData(TraceTypes.Avgpow, -22.596)]
        [InlineData(TraceTypes.Avgvolt, -23.634)]
        public void AveragingCombinesTheSweepsInItsDomain(TraceTypes mode, double expected)
        {
            using (var b = new Bench(1.01e9, -20))
            {
                IUserTraces traces = b.Engine.UserTraceHandler;
                traces.ModeChange(0, mode);
                // A Count of 10 keeps both sweeps inside the average.
                traces.Count = 10;
                // CurrentCount 0 gives the first sweep weight 1, so the trace equals it.
                traces.CurrentCount = 0;
                b.Sweep();
                Assert.Equal(-20, b.TraceAt(0, 1.01e9), 0.1);

                b.Tones(1.01e9, -30);
                // CurrentCount 1 averages the second sweep in with weight 1/2.
                traces.CurrentCount = 1;
                b.Again();
                Assert.Equal(expected, b.TraceAt(0, 1.01e9), 0.1);
            }
        }

        /// <summary>Trace 1 = live sweep (tone at -20 dBm) op trace 2 (held, tone at -26 dBm), constant 10 dB.</summary>
        [Theory]
        [InlineData(TraceMathMode.PwrDiff, -21.256)]
        [InlineData(TraceMathMode.PwrSum, -19.027)]
        [InlineData(TraceMathMode.LogOff, -10.0)]
        [InlineData(TraceMathMode.LogDiff, 16.0)]
        [InlineData(TraceMathMode.MinOfTwo, -26.0)]
        public void TraceMathCombinesTheLiveSweepWithAHeldTrace(TraceMathMode mode, double expected)
        {
            using (var b = new Bench(1.01e9, -26))
            {
                var e = b.Engine;
                IUserTraces traces = e.UserTraceHandler;
                traces.UpdateChange(1, true);
                b.Sweep();
                // Trace 2 is frozen so that it keeps the -26 dBm tone as the held operand.
                traces.UpdateChange(1, false);

                traces.MathModeChange(0, mode);
                e.UserTraces[0].MathOp1 = e.Sweep.Data[0];
                e.UserTraces[0].MathOp2 = e.UserTraces[1].Result;
                e.UserTraces[0].MathConst = 10;
                b.Tones(1.01e9, -20);
                b.Sweep();

                // PwrDiff: 10 lg(10^-2 - 10^-2.6) = -21.256. LogDiff: -20 - (-26) + 10 = 16.
                // LogOff: -20 + 10 = -10.
                Assert.Equal(expected, b.TraceAt(0, 1.01e9), 0.1);
                Assert.Equal(-26, b.TraceAt(1, 1.01e9), 0.1);
            }
        }

        [Fact]
        public void NormalizeSubtractsTheReferenceTrace()
        {
            using (var b = new Bench(1.01e9, -26))
            {
                IUserTraces traces = b.Engine.UserTraceHandler;
                traces.UpdateChange(2, true);                         // trace 3 is the reference
                b.Sweep();
                // The reference is frozen, so the second sweep's -20 dBm is compared with the held
                // -26 dBm.
                traces.UpdateChange(2, false);
                traces.NormalizeState = true;
                b.Tones(1.01e9, -20);
                b.Again();

                // -20 - (-26) = 6 dB at the tone.
                Assert.Equal(6, b.TraceAt(0, 1.01e9), 0.1);
                Assert.Equal(0, b.TraceAt(0, 0.97e9), 2.0);          // noise over noise
            }
        }

        /// <summary>With a LegacyEmuMode in the platform database the engine keeps its traces the legacy way.</summary>
        [Fact]
        public void LegacyTracesHoldAndSubtractLikeTheEmulatedAnalyzer()
        {
            var platform = Agilent.SA.GPSA.GpsaEngine.BuildFakePlatformDatabase();
            platform["LegacyEmuMode"] = new Agilent.Common.Data.EnumParameter();
            using (var b = new Bench(platform, 1.01e9, -26))
            {
                IUserTraces traces = b.Engine.UserTraceHandler;
                // The legacy trace handler must also expose the legacy interface used below.
                var legacy = Assert.IsAssignableFrom<ILegacyUserTraces>(traces);
                traces.UpdateChange(1, true);                         // B takes this sweep
                traces.UpdateChange(2, true);
                traces.ModeChange(2, TraceTypes.Maxhold);             // C: max hold
                b.Sweep();
                // Freezing B keeps the first sweep, with the tone at 1.01 GHz.
                traces.UpdateChange(1, false);
                b.Tones(1.03e9, -20);
                b.Again();
                Assert.Equal(-26, b.TraceAt(2, 1.01e9), 0.1);
                Assert.Equal(-20, b.TraceAt(2, 1.03e9), 0.1);
                // B was frozen, so it still shows the first sweep's tone.
                Assert.Equal(-26, b.TraceAt(1, 1.01e9), 0.1);

                traces.UpdateChange(2, false);
                legacy.EmulatedModel = LegacyEmulationMode.HP8560E;
                legacy.LogLinMode = ScaleType.LOG;
                legacy.LegacyMathMode = LegacyTraceMathMode.AminusB;  // A - B -> A
                b.Again();
                // B is only noise at 1.03 GHz, so A is the -20 dBm tone less that noise.
                Assert.Equal(-20 - b.TraceAt(1, 1.03e9), b.TraceAt(0, 1.03e9), 0.1);
                // At 1.01 GHz, A's noise less B's -26 dBm tone lands near -60.
                Assert.InRange(b.TraceAt(0, 1.01e9), -62.0, -57.0);  // noise less B's -26 dBm tone
            }
        }
    }
}
