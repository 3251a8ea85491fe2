/*
 * Drives a SweepEngine through FFT sweeps at chosen settings and times them with a Stopwatch to
 * derive a compute coefficient, an acquisition overhead and hop times, which it stores in an
 * FftBenchResults. Each timed sweep goes through TakeSweepAndWait, which blocks on a
 * ManualResetEvent that the engine's Completed event sets. CommonInit applies the baseline FFT
 * settings, and Run then changes the settings and calls Setup before each timed sweep.
 * FftTimeEstimate keeps a results object and hands back that same reference.
 */
using System;
using System.Collections;
using System.Threading;
using System.Diagnostics;

using Agilent.Physics;
using Agilent.SA.Types;
using Agilent.SA.MAC;

namespace Agilent.SA.GPSA
{
    /// <summary>
    /// Holds the FftBenchResults passed to the constructor and returns that same reference from
    /// DIAGBenchResults.
    /// </summary>
    public class FftTimeEstimate
    {
        private FftBenchResults _coeff;

        public FftTimeEstimate(FftBenchResults speeds)
        {
            _coeff = speeds;
        }

        public void Run()
        {}

        public FftBenchResults DIAGBenchResults {
            get {
                return _coeff;
            }
        }
    }

    /// <summary>
    /// As computed in Run, HopTime and PreselectedHopTime are milliseconds per hop, AcqOverhead is
    /// seconds, and CompCoefficient comes from CValue.
    /// </summary>
    public class FftBenchResults
    {
        public double HopTime { get; set; }
        public double PreselectedHopTime { get; set; }
        public double CompCoefficient { get; set; }
        public double AcqOverhead { get; set; }
    }

    public class FftBenchmark
    {
        public bool RunHops
        {
            get;
            set;
        }

        /// <summary>
        /// RunComp defaults to true and RunHops to false, so Run measures only the coefficient
        /// unless hops are enabled.
        /// </summary>
        public bool RunComp
        {
            get;
            set;
        } = true;

        private SweepEngine          _sweep;
        /// <summary>
        /// True only when this object built the engine, so Dispose disposes only an engine it owns.
        /// </summary>
        private bool                 _ownSweep;
        private FftBenchResults      _results;
        /// <summary>
        /// Reset before each sweep and set by OnSweepComplete, so the benchmark can block until the
        /// engine reports completion.
        /// </summary>
        private ManualResetEvent     _acqDone;
        private TraceSwitch          _debug;

        private const string         _name = "FftBenchmark";

        public FftBenchmark(SweepEngine swp)
        {
            _sweep = swp;
            _ownSweep = false;

            CommonInit();
        }

        public FftBenchmark(PhysicsRequestFactory phys, Hashtable platform, IArrayManagerObserverImpl arr)
        {
            _sweep = new SweepEngine(phys, platform, arr, null, 100001, null);
            _ownSweep = true;

            CommonInit();
        }

        /// <summary>
        /// Needs _sweep already assigned, because it writes the engine's Inputs and calls Setup.
        /// The RBW here is 1 MHz / 106, about 9434 Hz.
        /// </summary>
        private void CommonInit()
        {
            _results = new FftBenchResults();
            _acqDone = new ManualResetEvent(false);
            _debug = new TraceSwitch(_name, _name);
            _debug.Level = TraceLevel.Verbose;

            SweepParms spec = _sweep.Inputs;

            spec.AcquisitionTech = AcquisitionTech.FFT;
            spec.Span = 1.0e6;
            spec.ResolutionBW = spec.Span/106.0;
            spec.VideoBW1 = 50.0e6;
            spec.CenterFrequency = 1.0e9;

            _sweep.Setup();

            _sweep.Completed += OnSweepComplete;
        }

        private void OnSweepComplete(object sender, EventArgs eventArgs)
        {
            _acqDone.Set();
        }

        /// <summary>
        /// Sets _sweep to null, so Run must not be called after Dispose.
        /// </summary>
        public void Dispose()
        {
            _sweep.Completed -= OnSweepComplete;
            if (_ownSweep)
                _sweep.Dispose();

            _sweep = null;
        }

        /// <summary>
        /// Changes the engine's settings in place and does not restore them afterwards.
        /// </summary>
        public void Run()
        {
            SweepParms   spec = _sweep.Inputs;

            // For good measure, make something special.
            spec.Span = 4.0e6;
            spec.VideoBW1 = 50.0e6; // diable VBW
            spec.NumDetectors = 1;
            spec.Detector1 = Detector.PosPeak;
            spec.FftWidth = 7e6; // sometimes the smallest 
            spec.FftPerSpan = 1;
            _sweep.Setup();

            // dir is read after each Setup inside the loop to record that RBW's input length, FFT
            // length and acquisition time.
            FftDirective dir = _sweep.DIAGFftConfig;
            Stopwatch stopper = new Stopwatch();
            
            // Get a baseline time
            if (RunComp)
            {
                // The RBWs run from widest to narrowest, and index 0 also serves as the baseline.
                // For i = 0, coefTime reduces to minus that entry's acquisition time.
                double[]  rbws = {2.0e6, 90.0e3, 75.0e3, 60.0e3, 25.0e3, 10.0e3, 5.0e3, 2.5e3, 1.0e3, 
                              750, 600, 500, 400, 250, 175, 100, 75, 60, 55, 52, 50};
                int len = rbws.Length;
                double[] elapsed = new double[len];
                double[] times = new double[len];
                int[] lens = new int[len];
                int[] fftlens = new int[len];
                double[] acquires = new double[len];
                double[] coeffcients = new double[len];

                spec.ResolutionBW = rbws[0];
                _sweep.Setup();
                TakeSweepAndWait(); // Trash warm-up on this one.

                // Run the largest FFT acq to determine time constant
                for (int i = 0; i < rbws.Length; i++)
                {
                    spec.ResolutionBW = rbws[i];

                    // Throw away 1st and average the rest.
                    stopper.Reset();
                    // Start on a running Stopwatch has no effect, so the timer spans all three
                    // Setup-and-sweep cycles, and the total is divided by 3 below.
                    for (int j = 0; j < 3; j++)
                    {
                        stopper.Start();
                        _sweep.Setup(); // well, Update() for this case
                        lens[i] = dir.Spec.inpLength;
                        fftlens[i] = dir.Spec.fftLength;
                        acquires[i] = dir.Acqtime;
                        TakeSweepAndWait();
                    }
                    stopper.Stop();

                    elapsed[i] = stopper.ElapsedMilliseconds/3.0;
                    // Acqtime is in seconds and is scaled to ms before the baseline is subtracted.
                    // Example: elapsed 120 ms, acquisition 0.05 s and baseline 40 ms give
                    // (120-50-40)/1000 = 0.03 s.
                    double coefTime = (elapsed[i] - acquires[i]*1000.0 - elapsed[0])/1000.0;
                    times[i] = coefTime;

                    coeffcients[i] = CValue(coefTime, lens[i]);
                    if (_debug.TraceVerbose)
                        Debug.WriteLine("size {0}, length {1}, acq time {2}, time {3}, calc {4}", lens[i], fftlens[i], acquires[i], times[i], coeffcients[i]);
                }

                // Only the narrowest RBW (50 Hz) supplies the coefficient, and the per-RBW values
                // are used only for trace output.
                _results.CompCoefficient = coeffcients[len - 1];
                _results.AcqOverhead = elapsed[0]/1000.0;
            }

            if (RunHops)
            {
                spec.Span = 1.0e6;
                spec.CenterFrequency = 1.1e9;
                spec.ResolutionBW = spec.Span/4;
                _sweep.Setup();
                TakeSweepAndWait(); // make sure FFT size doesn't change

                // Take hop time with small FFT size so that overhead is
                // roughly the same as calc time.
                stopper.Reset();
                // Times ten retunes alternating between 1.0 and 1.2 GHz, each with its Setup and
                // sweep.
                stopper.Start();
                const int numHops = 10;
                for (int i = 0; i < numHops; i++)
                {
                    spec.CenterFrequency = (i%2 == 0) ? 1.0e9 : 1.2e9;
                    _sweep.Setup(); // well, Update() for this case
                    TakeSweepAndWait();
                }
                stopper.Stop();
                double normalHops = stopper.ElapsedMilliseconds;

                // Do preselected hops.
                spec.CenterFrequency = 4.2e6; // 1st LO is 3.9 GHz.
                spec.UsePreselector = true;
                _sweep.Setup();
                stopper.Reset();
                stopper.Start();
                for(int i = 0; i < numHops; i++)
                {
                    spec.CenterFrequency = (i%2 == 0) ? 6.0e9 : 7.0e9;;
                    _sweep.Setup(); // well, Update() for this case
                    TakeSweepAndWait();
                }
                stopper.Stop();
                double presels = stopper.ElapsedMilliseconds;

                // Now do numHops with small FFT sizes to get precalc and posts.
                stopper.Reset();
                stopper.Start();
                // Repeats identical settings, so this total is the sweep cost without retuning and
                // is subtracted from both hop totals.
                for(int i = 0; i < numHops; i++)
                {
                    _sweep.Setup(); // These are the same, so Preselector should be disengaged
                    TakeSweepAndWait();
                }
                stopper.Stop();
                double fftsonly = stopper.ElapsedMilliseconds;

                // Example: 500 ms of normal hops minus 300 ms of repeats, over 10 hops, gives 20
                // ms per hop.
                _results.HopTime = (normalHops-fftsonly)/(double)numHops;
                _results.PreselectedHopTime = (presels-fftsonly)/(double)numHops;
                if (_debug.TraceVerbose)
                    Debug.WriteLine("hop:{0}, preselected:{1} from {2} for {3} hops", _results.HopTime, _results.PreselectedHopTime, fftsonly, numHops);
            }
        }

        /// <summary>
        /// Scales time by 512·ln1024 / (5·N·lnN). For N = 1024 this is time × 0.1, so 0.03 s gives
        /// 0.003. With N = 1, ln N is 0 and the divisor is zero.
        /// </summary>
        private static double CValue(double time, int points)
        {
            return (512.0*time*Math.Log(1024.0))/(5.0*points*Math.Log((double)points));
        }

        /// <summary>
        /// Resets first so that a Set left by an earlier sweep cannot release the wait. WaitOne has
        /// no timeout, so it blocks until Completed fires.
        /// </summary>
        private void TakeSweepAndWait()
        {
            _acqDone.Reset();
            _sweep.TakeSweep();
            _acqDone.WaitOne();
        }

        /// <summary>
        /// Fields of a section left disabled in Run keep their default of zero.
        /// </summary>
        public FftBenchResults Results
        {
            get { return _results; }
        }
    }
}
