using System;
using System.Diagnostics;
using System.Threading;
using Agilent.Physics;
using Agilent.SA.GPSA;
using Agilent.SA.Types;
using GpsaHost;
using Xunit;

namespace GpsaEngine.Tests
{
    /// <summary>Tune and listen: once after each sweep, or continuously beside the sweeps.</summary>
    public class AnalogDemodTests
    {
        private const double Tone = 1.0123e9;

        /// <summary>
        /// The 1 GHz +-50 MHz span holds the 1.0123 GHz tone; the other sweep settings stay as the
        /// engine has them.
        /// </summary>
        private static void Swept(SweepParms p)
        {
            p.AcquisitionTech = AcquisitionTech.Swept;
            p.CenterFrequency = 1e9;
            p.Span = 100e6;
        }

        /// <summary>A prepared engine whose listener is tuned to the tone for demodTime; physics is its hardware.</summary>
        private static Agilent.SA.GPSA.GpsaEngine Listener(PhysicsRequestFactory physics, double demodTime, bool continuous)
        {
            // Services are registered before NewEngine, and the tone is added first so the
            // engine's hardware already carries it.
            Program.RegisterServices();
            physics.Input.AddTone(Tone, -20.0);
            var engine = Program.NewEngine(physics);
            engine.PrepareResources();
            engine.AnalogDemod.CenterFrequency = Tone;
            engine.AnalogDemod.DemodTime = demodTime;
            engine.AnalogDemod.Continuous = continuous;
            return engine;
        }

        [Fact]
        public void SingleListenFollowsEachSweep()
        {
            var physics = new PhysicsRequestFactory("localhost");
            using (var engine = Listener(physics, 0.3, false))
            {
                int completed = 0;
                engine.AnalogDemod.Completed += (s, e) => completed++;
                engine.AnalogDemod.Active = true;
                for (int sweep = 1; sweep <= 2; sweep++)
                {
                    Stopwatch time = Stopwatch.StartNew();
                    Harness.Sweep(engine, Swept);
                    // A sweep lasting at least the 0.3 s demod time shows the single listen runs
                    // within each sweep; Completed is counted by waiting, as it may be raised
                    // after the sweep returns.
                    Assert.InRange(time.Elapsed.TotalSeconds, 0.3, 5.0);
                    Harness.WaitFor(() => completed == sweep);
                    // Once a single listen is done, the input is no longer tuned.
                    Assert.Null(physics.Input.ListeningAt);
                }
                engine.ReleaseResources();
            }
        }

        [Fact]
        public void ContinuousListenRunsFromActivationUntilOff()
        {
            var physics = new PhysicsRequestFactory("localhost");
            using (var engine = Listener(physics, 10.0, true))
            {
                engine.AnalogDemod.Active = true;
                // A continuous listen starts on activation alone, before any sweep runs.
                Harness.WaitFor(() => physics.Input.ListeningAt == Tone);

                // The sweeps go on beside it: no sweep waits for the 10 s demodulation.
                Stopwatch time = Stopwatch.StartNew();
                Harness.Sweep(engine, Swept);
                Assert.InRange(time.Elapsed.TotalSeconds, 0.0, 5.0);
                Assert.Equal(Tone, physics.Input.ListeningAt);

                // The check follows at once, without waiting: turning the listener off untunes the
                // input before Active returns.
                engine.AnalogDemod.Active = false;
                Assert.Null(physics.Input.ListeningAt);
                engine.ReleaseResources();
            }
        }

        [Fact]
        public void AbortEndsASingleListen()
        {
            var physics = new PhysicsRequestFactory("localhost");
            using (var engine = Listener(physics, 10.0, false))
            {
                int completed = 0, aborted = 0, sweepsCompleted = 0;
                engine.AnalogDemod.Completed += (s, e) => completed++;
                engine.AnalogDemod.Aborted += (s, e) => aborted++;
                engine.Completed += (s, e) => sweepsCompleted++;
                engine.AnalogDemod.Active = true;

                engine.Setup();
                engine.Execute();
                // Waiting for the input to be tuned makes Abort cut a listen in progress, not the
                // sweep before it.
                Harness.WaitFor(() => physics.Input.ListeningAt == Tone);
                engine.Abort();   // returns once the engine is idle again

                Assert.Equal(0, sweepsCompleted);
                Assert.Equal(0, completed);
                Assert.Equal(1, aborted);
                Assert.Null(physics.Input.ListeningAt);
                Assert.Equal("Idle", engine.StateName);
                engine.ReleaseResources();
            }
        }
    }
}
