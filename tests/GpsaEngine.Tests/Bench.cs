using System;
using System.Collections;
using Agilent.Physics;
using Agilent.SA.GPSA;
using Agilent.SA.MAC;
using Agilent.SA.Types;
using GpsaHost;

namespace GpsaEngine.Tests
{
    /// <summary>
    /// A prepared engine on the physics stand-in whose input tones a test can change between sweeps, as the
    /// host example builds it. Sweeps default to 1 GHz +- 50 MHz, 1001 points (100 kHz apart), RBW = VBW = 1 MHz.
    /// </summary>
    internal sealed class Bench : IDisposable
    {
        public const double Cf = 1e9, Span = 100e6, Rbw = 1e6;

        /// <summary>
        /// Services are registered once per test process, before any Bench builds an engine.
        /// </summary>
        static Bench()
        {
            Program.RegisterServices();
        }

        public Bench(params double[] tones)
            : this(null, tones)
        {
        }

        /// <summary>An engine on the host's own platform database (null: the engine's default one).</summary>
        public Bench(Hashtable platform, params double[] tones)
        {
            Physics = new PhysicsRequestFactory("localhost");
            Tones(tones);
            Engine = Program.NewEngine(Physics, platform);
            Engine.PrepareResources();
        }

        public PhysicsRequestFactory Physics { get; }

        public Agilent.SA.GPSA.GpsaEngine Engine { get; }

        /// <summary>Replaces the tones at the input (Hz, dBm pairs).</summary>
        public void Tones(params double[] tones)
        {
            Physics.Input.ClearTones();
            // Values are read in (Hz, dBm) pairs. A trailing odd value is ignored, and no values
            // leave the input with no tones.
            for (int i = 0; i + 1 < tones.Length; i += 2)
            {
                Physics.Input.AddTone(tones[i], tones[i + 1]);
            }
        }

        /// <summary>One swept sweep; the default measurement on the first call, then what the test changes.</summary>
        public void Sweep(Action<SweepParms> configure = null)
        {
            Harness.Sweep(Engine, p =>
            {
                // The defaults are set on the first call only. configure runs after them, so it
                // can override them, and later sweeps keep what earlier calls set.
                if (!_configured)
                {
                    p.AcquisitionTech = AcquisitionTech.Swept;
                    p.CenterFrequency = Cf;
                    p.Span = Span;
                    p.ResolutionBW = Rbw;
                    p.VideoBW1 = Rbw;
                    _configured = true;
                }
                configure?.Invoke(p);
            });
        }

        /// <summary>The next sweep of the same measurement, as a continuous measurement runs it: no new Setup.</summary>
        public void Again()
        {
            // A null configure changes nothing. The call returns false when the sweep does not
            // complete within 60 s, and that fails the test.
            Xunit.Assert.True(Program.Sweep(Engine, null, TimeSpan.FromSeconds(60)), "the sweep did not complete");
        }

        /// <summary>The user trace's value at the bucket of frequency x.</summary>
        public double TraceAt(int trace, double x)
        {
            ISpectrum t = Engine.UserTraces[trace].Result;
            return t.Y[t.FindIFromVal(x)];
        }

        public void Dispose()
        {
            // This undoes PrepareResources from the constructor, before the engine itself is
            // disposed.
            Engine.ReleaseResources();
            Engine.Dispose();
        }

        private bool _configured;
    }
}
