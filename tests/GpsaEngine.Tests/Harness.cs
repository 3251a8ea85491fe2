using System;
using System.Threading;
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
        /// <summary>A prepared engine on the stand-in physics whose input carries the given tones (Hz, dBm pairs).</summary>
        public static Agilent.SA.GPSA.GpsaEngine NewEngine(params double[] tones)
        {
            // Only the engine is kept. The tests dispose it themselves with using.
            return new Bench(tones).Engine;
        }

        /// <summary>Waits up to 30 s for a condition that another thread brings about.</summary>
        public static void WaitFor(Func<bool> condition)
        {
            // SpinUntil returns false on timeout, so a condition that never holds fails the test
            // instead of hanging it.
            Assert.True(SpinWait.SpinUntil(condition, TimeSpan.FromSeconds(30)));
        }

        /// <summary>Runs one sweep of the measurement the test sets and waits for it.</summary>
        public static void Sweep(Agilent.SA.GPSA.GpsaEngine engine, Action<SweepParms> configure)
        {
            // Program.Sweep returns false when the sweep does not finish within 60 s. The assert
            // turns that into a failure with a message.
            Assert.True(Program.Sweep(engine, configure, TimeSpan.FromSeconds(60)), "the sweep did not complete");
        }
    }
}
