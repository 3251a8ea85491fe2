/*
 * Turns command-line argument pairs into a Settings object, feeds the given tones into a physics
 * request factory and builds a GPSA engine on it. It then runs a sweep, does a peak search and
 * prints marker 1 with the trace minimum and mean, plus meter, counter and channel-power results
 * when those were asked for. Settings.ApplyTo is handed to Sweep as the configure callback, so the
 * sweep parameters are written just before Setup and Execute. Resources are prepared before the
 * first sweep and released in a finally block, and the using block disposes the engine. The exit
 * code is 2 for bad arguments, 1 when a sweep does not complete within 60 seconds, and 0
 * otherwise.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using Agilent.Physics;
using Agilent.SA.GPSA;
using Agilent.SA.InstInterfaces;
using Agilent.SA.MAC;
using Agilent.SA.Types;
using Agilent.SAPhysics.Power;
using Agilent.SAPhysics.RealTimeSA;

namespace GpsaHost
{
    /// <summary>
    /// The host's part, as the analyzer application does it: registers the instrument services, builds the
    /// physics factory (here the stand-in, with the simulated RF input of the command line) and a GPSA engine,
    /// runs one sweep and reads the trace and marker 1 after a peak search.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            Settings settings;
            try
            {
                // Any ArgumentException from Parse (an unknown flag, a missing value, a bad number
                // or enum name, or an out-of-range value) ends the program with code 2 before any
                // service or engine is created.
                settings = Settings.Parse(args);
            }
            catch (ArgumentException e)
            {
                Console.Error.WriteLine("GpsaHost: " + e.Message);
                return 2;
            }

            RegisterServices();
            PhysicsRequestFactory physics = new PhysicsRequestFactory("localhost");
            // Each --tone adds a frequency in Hz and a power in dBm to the factory's input, in the
            // order given; with no tones nothing is added.
            foreach (KeyValuePair<double, double> tone in settings.Tones)
            {
                physics.Input.AddTone(tone.Key, tone.Value);
            }

            // The platform table with the wide zero-span option replaces the engine's own only
            // when --wide-zspan on was given; otherwise null is passed.
            using (GpsaEngine engine = NewEngine(physics, settings.WideZeroSpan ? WideZeroSpanPlatform() : null))
            {
                engine.PrepareResources();
                // Fast power is on only when at least one --channel was given, which matches
                // ApplyTo setting p.Channels only in that case.
                engine.Sweep.UseFastPower = settings.Channels.Count > 0;
                try
                {
                    // A false result (timeout) returns 1, and the finally block still releases the
                    // engine's resources.
                    if (!Sweep(engine, settings.ApplyTo, TimeSpan.FromSeconds(60)))
                    {
                        Console.Error.WriteLine("GpsaHost: the sweep did not complete");
                        return 1;
                    }
                    engine.Markers[0].Mode = MarkerMode.Normal;
                    engine.PeakSearch(1, PeakSearchType.MAX);
                    ISpectrum trace = engine.UserTraces[0].Result;
                    // Only the first NumValidPoints entries of Y are kept, so the printed minimum
                    // and mean cover just the filled points.
                    double[] y = trace.Y.Take(trace.NumValidPoints).ToArray();
                    // A span above zero makes marker X a frequency, printed in MHz (1e9 gives
                    // "1000 MHz"); a zero span makes it a time, printed in seconds.
                    string markerX = settings.Span > 0
                        ? string.Format(CultureInfo.InvariantCulture, "{0:0.######} MHz", engine.Markers[0].X / 1e6)
                        : string.Format(CultureInfo.InvariantCulture, "{0:0.######} s", engine.Markers[0].X);
                    Console.WriteLine(string.Format(CultureInfo.InvariantCulture,
                        "{0} sweep: {1} points, marker 1 at {2}, {3:0.00} dBm; trace min {4:0.00} dBm, mean {5:0.00} dBm",
                        settings.TechName, y.Length, markerX, engine.Markers[0].Y, y.Min(), y.Average()));
                    if (settings.Tech == AcquisitionTech.Meter)
                    {
                        // In meter mode ApplyTo sets SimultaneousTraces to 2, so index
                        // SimultaneousTraces - 1 = 1 selects the second trace, and Y[0] is the
                        // reading of its single detector.
                        Console.WriteLine(string.Format(CultureInfo.InvariantCulture, "meter 1 at {0:0.######} MHz: {1:0.00} dBm",
                            settings.CenterFrequency / 1e6, engine.Sweep.Data[engine.SweepParms.SimultaneousTraces - 1].Y[0]));
                    }
                    if (settings.CountGate.HasValue)
                    {
                        // The counter counts near marker 1 after each sweep: one more sweep with it on.
                        engine.FreqCntHandler.CounterOn = true;
                        engine.FreqCntHandler.SelectedMarker = 1;
                        engine.FreqCntHandler.GateTime = settings.CountGate.Value;
                        // The same settings are applied again and Setup runs before the counted
                        // sweep; a null callback would reuse the current setup without calling
                        // Setup.
                        if (!Sweep(engine, settings.ApplyTo, TimeSpan.FromSeconds(60)))
                        {
                            Console.Error.WriteLine("GpsaHost: the counted sweep did not complete");
                            return 1;
                        }
                        Console.WriteLine(string.Format(CultureInfo.InvariantCulture, "marker 1 count: {0:0.###} MHz",
                            engine.FreqCntHandler.Results[0] / 1e6));
                    }
                    if (engine.Sweep.ChannelPower != null)
                    {
                        Console.WriteLine("channel power (dBm): " + string.Join(", ", engine.Sweep.ChannelPower.Select(c => c.ToString("0.00", CultureInfo.InvariantCulture))));
                    }
                }
                finally
                {
                    // Runs on every path after PrepareResources, including the early returns with
                    // code 1.
                    engine.ReleaseResources();
                }
            }
            return 0;
        }

        /// <summary>The services the engine fetches from the instrument.</summary>
        public static void RegisterServices()
        {
            // Each service is registered under its interface type.
            InstrumentServiceProvider.Register<IPhysicsStatusProvider>(new PhysicsStatusProvider());
            InstrumentServiceProvider.Register<IInstrumentEventNotifier>(new InstrumentEventNotifier());
            InstrumentServiceProvider.Register<IPhysicsResourceLockProvider>(new PhysicsResourceLockProvider());
            InstrumentServiceProvider.Register<IUsbPreampService>(new UsbPreampService());
            InstrumentServiceProvider.Register<IRemoteConnectionInfoManager>(new RemoteConnectionInfoManager());
        }

        /// <summary>A GPSA engine on the given physics and platform database (null: the engine's own) with 7 user traces.</summary>
        public static GpsaEngine NewEngine(PhysicsRequestFactory physics, Hashtable platform = null)
        {
            // A new ArrayManagerObserver is created for each engine, and the engine gets 7 user
            // traces.
            return new GpsaEngine(physics, platform, new ArrayManagerObserver(), 7);
        }

        /// <summary>The engine's platform database on hardware with the wide zero-span option and its real-time acquisition times.</summary>
        public static Hashtable WideZeroSpanPlatform()
        {
            // Starts from the engine's built-in platform database and overrides two entries: the
            // wide zero-span flag, and one RTSA acquisition-time entry for standard FFT results
            // with a 510 MHz maximum IF bandwidth and a 0.5 ms minimum acquisition time.
            Hashtable platform = GpsaEngine.BuildFakePlatformDatabase();
            platform["WideZerospanAvailable"] = true;
            platform["MinRTSAAcquisitionTimes"] = new ArrayList
            {
                new Hashtable { { "ActiveResults", ActiveResults.StandardFft }, { "MaxIFBWSupported", 510e6 }, { "MinAcquisitionTime", 0.0005 } },
            };
            return platform;
        }

        /// <summary>
        /// Sets the measurement (none: the next sweep of the same one), runs one sweep and waits for it; false when it
        /// did not complete in time.
        /// </summary>
        public static bool Sweep(GpsaEngine engine, Action<SweepParms> configure, TimeSpan timeout)
        {
            // The handler is attached before Execute, so a completion raised while Execute is
            // still running still sets the event. It is removed in finally, so repeated calls on
            // one engine do not stack handlers.
            ManualResetEvent completed = new ManualResetEvent(false);
            EventHandler onCompleted = (sender, e) => completed.Set();
            engine.Completed += onCompleted;
            try
            {
                if (configure != null)
                {
                    configure(engine.SweepParms);
                    engine.Setup();
                }
                engine.Execute();
                // After the timeout WaitOne returns false without stopping the sweep.
                return completed.WaitOne(timeout);
            }
            finally
            {
                engine.Completed -= onCompleted;
            }
        }
    }

    /// <summary>The measurement asked for on the command line.</summary>
    public class Settings
    {
        /// <summary>
        /// The defaults describe a swept measurement at 1 GHz centre with a 100 MHz span, 1001
        /// points, a 1 MHz RBW and one acquisition, taken from hardware.
        /// </summary>
        public AcquisitionTech Tech = AcquisitionTech.Swept;
        /// <summary>
        /// Keeps the --tech text as typed, for printing.
        /// </summary>
        public string TechName = "Swept";
        public SweepSpec.SimulationType? Simulation;
        public double CenterFrequency = 1e9;
        public double Span = 100e6;
        public int Points = 1001;
        public double Rbw = 1e6;
        public OnOffAuto? Stepped;
        public double? CountGate;
        public int Acquisitions = 1;
        public List<KeyValuePair<double, double>> Tones = new List<KeyValuePair<double, double>>();
        public List<ChannelInfo> Channels = new List<ChannelInfo>();
        public bool WideZeroSpan;

        public void ApplyTo(SweepParms p)
        {
            p.AcquisitionTech = Tech;
            // A simulation type selects internally simulated data; without one the sweep reads
            // directly from hardware, and the simulation type is left untouched.
            p.DataSourceType = Simulation.HasValue ? SweepSpec.DataSourceType.InternalSimulated : SweepSpec.DataSourceType.HadsDirect;
            if (Simulation.HasValue)
            {
                p.SimulationType = Simulation.Value;
            }
            p.CenterFrequency = CenterFrequency;
            p.Span = Span;
            p.DataAmount = Points;
            p.ResolutionBW = Rbw;
            // The video bandwidth always follows the RBW.
            p.VideoBW1 = Rbw;
            if (Stepped.HasValue)
            {
                p.SteppedBucketEnable = Stepped.Value;
            }
            if (Tech == AcquisitionTech.IF_FFT_TIME)
            {
                // The EMC time-domain scan steps by its FFT bins, 4 per RBW, one trace point per step.
                p.StepSize = Rbw / 4;
                // This overrides --points. For example, a 100e6 span and a 1e6 RBW give a step of
                // 250e3 and 400 + 1 = 401 points; a zero span gives 1 point.
                p.DataAmount = (int)Math.Round(Span / p.StepSize) + 1;
            }
            else if (Tech == AcquisitionTech.Meter)
            {
                // The EMC meter measures with the RBW at the centre (one detector); its readings come in the next trace.
                p.MeterRBW = Rbw;
                p.NumDetectors = 1;
                p.SimultaneousTraces = 2;
            }
            // RTSA: spectrum and density of that many acquisitions (0 runs until aborted) with 1024-point FFTs
            p.AcquisitionCount = Acquisitions;
            // The chained assignment sets both DoHistogram and DoSpectrum[0], and both are true
            // only for RTSA. The acquisition count and window length are written for every
            // technique.
            p.DoSpectrum[0] = p.DoHistogram = Tech == AcquisitionTech.RTSA;
            p.FFTWindowLength = 1024;
            p.Channels = Channels.Count > 0 ? Channels.ToArray() : null;
        }

        public static Settings Parse(string[] args)
        {
            Settings s = new Settings();
            string source = "hw";
            // Arguments are read in flag/value pairs, and an odd count fails on the last flag. A
            // repeated flag overwrites the earlier value, except --tone and --channel, which add
            // to their lists.
            for (int i = 0; i < args.Length; i += 2)
            {
                if (i + 1 >= args.Length)
                {
                    throw new ArgumentException("no value after " + args[i]);
                }
                string value = args[i + 1];
                switch (args[i])
                {
                    case "--tech": s.Tech = ParseEnum<AcquisitionTech>(value, "technique"); s.TechName = value; break;
                    case "--source": source = value; break;
                    case "--sim": s.Simulation = ParseEnum<SweepSpec.SimulationType>(value, "simulation"); break;
                    case "--cf": s.CenterFrequency = ParseNumber(value, "centre frequency"); break;
                    case "--span": s.Span = ParseNumber(value, "span"); break;
                    // The cast truncates toward zero, so "1000.9" gives 1000 points.
                    case "--points": s.Points = (int)ParseNumber(value, "number of points"); break;
                    case "--rbw": s.Rbw = ParseNumber(value, "RBW"); break;
                    case "--stepped": s.Stepped = ParseEnum<OnOffAuto>(value, "stepped buckets setting"); break;
                    case "--counter": s.CountGate = ParseNumber(value, "counter gate time"); break;
                    case "--acquisitions": s.Acquisitions = (int)ParseNumber(value, "acquisition count"); break;
                    case "--tone":
                        string[] parts = value.Split(',');
                        if (parts.Length != 2)
                        {
                            throw new ArgumentException("a tone is Hz,dBm: " + value);
                        }
                        s.Tones.Add(new KeyValuePair<double, double>(ParseNumber(parts[0], "tone frequency"), ParseNumber(parts[1], "tone power")));
                        break;
                    case "--channel":
                        string[] channel = value.Split(',');
                        if (channel.Length != 2)
                        {
                            throw new ArgumentException("a channel is centre Hz,bandwidth Hz: " + value);
                        }
                        s.Channels.Add(new ChannelInfo(ParseNumber(channel[0], "channel centre"), ParseNumber(channel[1], "channel bandwidth")));
                        break;
                    // Any value other than exactly "on" leaves wide zero span off.
                    case "--wide-zspan": s.WideZeroSpan = value == "on"; break;
                    default: throw new ArgumentException("unknown argument " + args[i]);
                }
            }
            // --source sim without --sim selects the Peak simulation. An explicit --sim selects
            // simulated data even with --source hw, because ApplyTo looks only at Simulation.
            if (source == "sim" && !s.Simulation.HasValue)
            {
                s.Simulation = SweepSpec.SimulationType.Peak;
            }
            else if (source != "sim" && source != "hw")
            {
                throw new ArgumentException("unknown source " + source + " (hw or sim)");
            }
            if (s.Span < 0)
            {
                throw new ArgumentException("the span is below zero");
            }
            // When no gate was given, the lifted comparison of null with 0 is false, so the check
            // passes.
            if (s.CountGate < 0)
            {
                throw new ArgumentException("the counter gate time is below zero");
            }
            // A zero span (time domain) is allowed here, but the point count and RBW are not.
            if (s.Points < 1 || s.Rbw <= 0)
            {
                throw new ArgumentException("the number of points and the RBW must be above zero");
            }
            return s;
        }

        private static T ParseEnum<T>(string value, string what) where T : struct
        {
            T result;
            // TryParse is case-sensitive here but also accepts numbers and comma-separated names.
            // The IsDefined check on the string keeps only an exact member name, so "1" is
            // rejected.
            if (!Enum.TryParse(value, false, out result) || !Enum.IsDefined(typeof(T), value))
            {
                throw new ArgumentException("unknown " + what + " " + value);
            }
            return result;
        }

        private static double ParseNumber(string value, string what)
        {
            double result;
            // Invariant culture needs '.' as the decimal point, and Float style allows an exponent
            // but no thousands separators, so "1e9" parses and "1,000" fails.
            if (!double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out result))
            {
                throw new ArgumentException("not a number for the " + what + ": " + value);
            }
            return result;
        }
    }
}
