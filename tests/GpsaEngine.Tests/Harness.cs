using System;
using Agilent.Physics;
using Agilent.SA.GPSA;
using GpsaHost;
using Xunit;

// The engine and its stand-ins share static state (service registry, system settings): one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace GpsaEngine.Tests
{
    /// <summary>Builds and runs the engine the way the host example does.</summary>
    internal static class Harness
    {
        static Harness()
        {
            Program.RegisterServices();
        }

        /// <summary>A prepared engine on the stand-in physics whose input carries the given tones (Hz, dBm pairs).</summary>
        public static Agilent.SA.GPSA.GpsaEngine NewEngine(params double[] tones)
        {
            PhysicsRequestFactory physics = new PhysicsRequestFactory("localhost");
            for (int i = 0; i + 1 < tones.Length; i += 2)
            {
                physics.Input.AddTone(tones[i], tones[i + 1]);
            }
            Agilent.SA.GPSA.GpsaEngine engine = Program.NewEngine(physics);
            engine.PrepareResources();
            return engine;
        }

        /// <summary>Runs one sweep of the measurement the test sets and waits for it.</summary>
        public static void Sweep(Agilent.SA.GPSA.GpsaEngine engine, Action<SweepParms> configure)
        {
            Assert.True(Program.Sweep(engine, configure, TimeSpan.FromSeconds(60)), "the sweep did not complete");
        }
    }
}
