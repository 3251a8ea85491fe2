using System;
using Agilent.Physics;
using Agilent.SA.Types;
using Agilent.SA.MAC;
using Agilent.SA.SystemInternal;
using Agilent.SA.InstInterfaces;
using Agilent.SAPhysics.ExternalMixing;
using SweptBucketsRequest = Agilent.SAPhysics.SweptBuckets.SweptBucketsRequest;
using SteppedBucketsRequest = Agilent.SAPhysics.SteppedBuckets.SteppedBucketsRequest;
using CompatibleSource = Agilent.SAPhysics.CompatibleSource;
using GateMethod = Agilent.SA.Types.GateMethod;
using Detector = Agilent.SA.Types.Detector;
using LOMode = Agilent.Physics.LOMode;
using ImageProtectMode = Keysight.Physics.ImageProtectMode;

namespace Agilent.SA.GPSA.Rules
{
    /// <summary>
    /// Sweep time calculation helpers.
    /// </summary>
    public class SweepTimeRule : ISweepTimeRule
    {
        #region Private variables
        /// <summary>
        /// Reused for every swept-bucket preview, so any property not reassigned on a call keeps
        /// the value from the previous call.
        /// </summary>
        private Agilent.SAPhysics.SweptBuckets.SweptBucketsRequest m_req;
        /// <summary>
        /// Kept separate from m_req: the source-control methods set TGState and the TG properties
        /// on this request only, never on m_req.
        /// </summary>
        private Agilent.SAPhysics.SweptBuckets.SweptBucketsRequest m_reqTG;
        private SteppedBucketsRequest m_reqStep;
        /// <summary>
        /// Holds whichever preview ran last, whether from the swept or the source-control path.
        /// </summary>
        private Agilent.SAPhysics.SweptBuckets.CompleteEventArgs m_results;
        /// <summary>
        /// Error-margin tables indexed by (int)Detector. They are static, so every instance shares
        /// them and any constructor call fills them.
        /// </summary>
        private static double[] s_nerr;
        private static double[] s_aerr;
        private bool IsSteppedBucketUsed;
        #endregion Private variables

       /// <summary />
        public SweepTimeRule(PhysicsRequestFactory phys, DataSource.LocationType simulationOrLocal = DataSource.LocationType.Local, bool isSteppedBucketUsed = false)
        {
            // With no factory every request stays null. The swept path then returns 0, the
            // source-control sweep time falls back to MIN_SWEEPTIME, and the source-control
            // minimum returns 0.
            if (phys != null)
            {
                m_req = (SweptBucketsRequest)phys.ConstructRequest("SweptBuckets");
                m_req.DataSourceLocationType = simulationOrLocal;
                m_reqTG = (SweptBucketsRequest)phys.ConstructRequest("SweptBuckets");
                m_reqTG.DataSourceLocationType = simulationOrLocal;
                // Only the stepped request is null-checked after construction.
                m_reqStep = (SteppedBucketsRequest)phys.ConstructRequest("SteppedBuckets");
                if (m_reqStep != null)
                {
                    m_reqStep.DataSourceLocationType = simulationOrLocal;
                }
            }

            // Filled only once. Each array has one slot per Detector value, and any detector not
            // listed below keeps 0.0.
            if (s_nerr == null || s_aerr == null)
            {
                s_nerr = new double[Enum.GetValues(typeof(Detector)).Length];
                s_aerr = new double[Enum.GetValues(typeof(Detector)).Length];
                // None shares Peak's margins in both tables.
                s_nerr[(int)Detector.None] = s_nerr[(int)Detector.Peak] = 0.5;
                s_nerr[(int)Detector.Sample] = 0.1;
                s_nerr[(int)Detector.Negative] = 0.3;
                s_nerr[(int)Detector.Average] = 0.05;
                s_nerr[(int)Detector.EMIAverage] = 0.1;
                s_nerr[(int)Detector.QPeak] = 0.3;
                s_nerr[(int)Detector.EMIRMSAverage] = 0.001;

                s_aerr[(int)Detector.None] = s_aerr[(int)Detector.Peak] = 0.04;
                s_aerr[(int)Detector.Sample] = 0.1;
                s_aerr[(int)Detector.Negative] = 0.05;
                s_aerr[(int)Detector.Average] = 0.02;
                s_aerr[(int)Detector.EMIAverage] = 0.05;
                s_aerr[(int)Detector.QPeak] = 0.1;
                s_aerr[(int)Detector.EMIRMSAverage] = 0.001;
            }
            this.IsSteppedBucketUsed = isSteppedBucketUsed;
        }

        /// <summary>
        /// Gets the error margin for the specified detector
        /// </summary>
        /// <returns>the error margin for the specified detector</returns>
        public double GetMaxErrdB(Detector det, SwpTimeAutoRule rule)
        {
            // Only the Accuracy rule reads s_aerr; every other rule reads s_nerr. A constructor
            // must have run first, or the tables are still null.
            return SwpTimeAutoRule.Accuracy == rule ? s_aerr[(int)det] : s_nerr[(int)det];
        }

        #region Constants

        /// <summary>
        /// A stop frequency at or above this adds a preselector delay to every LO step in
        /// GetLOOverhead.
        /// </summary>
        private const double EndOfBandZero = 3.6E9;
        private const double PreselDelay = 0.015;
        private const double ExternalPreselDelay = 0.075;
        /// <summary>
        /// Sweep times are rounded to multiples of 1/1E12 s, which is one picosecond.
        /// </summary>
        private const double SweepTimeTruncation = 1E12;
        /// <summary>
        /// Added to every FFT acquisition in GetAcquisitionTime, in seconds.
        /// </summary>
        private const double PerAcquisitionOverhead = .0005;
        /// <summary>
        /// Scaled by FFT length and divided by the core count to give computation time per FFT.
        /// </summary>
        private const double Comp1024 = .0000418;

        /// <summary>
        /// Computed once at type load. It is 2 ms on a single core and 1 ms on two or more, because
        /// the core count is capped at 2.
        /// </summary>
        private static double DisplayOH = 0.002 / Math.Min(Environment.ProcessorCount, 2);

        private static double Sqrt2 = Math.Sqrt(2);
        private static double Log1024 = Math.Log(1024);

        #region Sweep time limits

        /// <summary>
        /// Maximum allowed sweep time for spans greater than zero span.
        /// </summary>
        public static double MAX_SWEEPTIME = 4000.0;

        /// <summary>
        /// Minimum allowed sweep time.
        /// </summary>
        public static double MIN_SWEEPTIME = 1e-3;

        /// <summary>
        /// Maximum sweep time for zero span.
        /// </summary>
        public static double MAX_SWEEPTIME_ZEROSPAN = 6000.0; // 100 minutes.

        /// <summary>
        /// Minimum sweep time for zero span.
        /// </summary>
        public static double MIN_SWEEPTIME_ZEROSPAN = 1e-6;

        #endregion // Sweep time limits.

        #endregion // Constants.

        /// <summary>
        /// Used both ways: SweepTime is read as the starting value for the swept preview, and then
        /// all three properties are overwritten with the outcome.
        /// </summary>
        public class SweepTimeResult
        {
            /// <summary>
            /// The sweep time to be calculated by the sweep time rule.
            /// </summary>
            public double SweepTime
            {
                get;
                set;
            }

            /// <summary>
            /// The estimated sweep time; if it's different from sweepTime then this one will be more accurate.
            /// </summary>
            public double Estimated
            {
                get;
                set;
            }

            /// <summary>
            /// Whether estimated sweep time is worth using.
            /// This is false when the results are from FFT, because of various reasons.
            /// </summary>
            public bool EstimatedIsUseful
            {
                get;
                set;
            }
        }

        /// <summary>
        /// Computes sweep time in Swept mode.
        /// </summary>
        /// <param name="result">Receives the computed and estimated sweep times</param>
        /// <param name="startFreq">Unmodified startFreq></param>
        /// <param name="stopFreq">Unmodified stopFreq</param>
        /// <param name="rbwx">Actual effective rbw</param>
        /// <param name="vbw">Actual video bandwidth</param>
        /// <param name="numPts">Points</param>
        /// <param name="detector">Detector</param>
        /// <param name="autoRule">SwpTimeAutoRule</param>
        /// <param name="gateMethod">GateMethod</param>
        /// <param name="gateOn">Indicates whether there is a gate</param>
        /// <param name="gateDelay">Gate Delay</param>
        /// <param name="gateControl">Gate Control</param>
        /// <param name="physicsLOMode">Local Oscillator Mode</param>
        /// <param name="useRfPreselector">Use rf preselection</param>
        /// <param name="rfpreselBandLock">The rf preselection band lock</param>
        /// <param name="input">RF input type </param>
        /// <param name="inputPort">RF input port type</param>
        /// <param name="mixer">External mixing setup</param>
        /// <param name="usePreselector">Use preselection</param>
        /// <param name="chirpSweepParams">Parameters for using CHIRP</param>
        /// <param name="imageProtect">Image protection mode</param>
        /// <returns>the sweep time in seconds</returns>
        public double CalcSweptAcqSweepTime(
            SweepTimeResult result,
            double startFreq,
            double stopFreq,
            double rbwx,
            double vbw,
            int numPts,
            Detector detector,
            SwpTimeAutoRule autoRule,
            GateMethod gateMethod,
            bool gateOn,
            double gateDelay,
            GateControl gateControl,
            LOMode physicsLOMode,
            bool useRfPreselector,
            RFPreselBandLock rfpreselBandLock = RFPreselBandLock.OFF,
            RFSignalInput input = RFSignalInput.RFInput,
            RfInputPort inputPort = RfInputPort.Standard,
            MixerSetup mixer = null,
            bool usePreselector = true,
            ChirpSweepParams chirpSweepParams = null,
            ImageProtectMode imageProtect = ImageProtectMode.Off,
            bool ifDithering = false,
            bool imageProtection = false)
        {
            // These zeros are returned unchanged when the request for the chosen path is null.
            double sweepTime = 0;
            double estimatedSweepTime = 0;
            bool estimatedResultUseful = false;

            // calculate center and span
            double span = stopFreq - startFreq;
            double center = (startFreq + stopFreq) / 2.0;

            // get services
            System.Collections.Hashtable platformDatabase = null;
            ISystemDataService systemDataService = InstrumentServiceProvider.GetService<ISystemDataService>();
            if (systemDataService != null)
            {
                platformDatabase = systemDataService.DataDictionary.SafeGet<System.Collections.Hashtable>("PlatformDatabase");
            }

            // Three exclusive paths. A sweeping LO uses the swept-bucket preview. Otherwise the
            // stepped-bucket preview runs if this instance was built for it, and the FFT estimate
            // is the final fallback.
            if (Utils.PlatformUtils.LOCanSweep(platformDatabase))
            {
                if (m_req != null)
                {
                    m_req.CenterFrequency = center;
                    m_req.Span = span;
                    m_req.DataAmount = numPts;
                    m_req.SweepAccuracyMode = (SwpTimeAutoRule.Accuracy == autoRule);
                    m_req.StimulusResponse = (SwpTimeAutoRule.Stimulus == autoRule);
                    m_req.ResolutionBW = rbwx;
                    m_req.VideoBW1 = vbw;
                    m_req.DetectorMode1 = PhysicsTypeRules.ToPhysics(detector);
                    // The same detector is applied to all three detector modes.
                    m_req.DetectorMode2 = PhysicsTypeRules.ToPhysics(detector);
                    m_req.DetectorMode3 = PhysicsTypeRules.ToPhysics(detector);
                    m_req.GateDelay = gateDelay;
                    // With the gate off the physics gate method is always OFF, whatever gateMethod
                    // holds.
                    m_req.GateMethod = gateOn ? PhysicsTypeRules.GateMethodToPhysics(gateMethod) : Agilent.Physics.GateMethod.OFF;
                    m_req.LOMode = physicsLOMode;

                    m_req.SignalInput = PhysicsTypeRules.ToPhysics(input, inputPort);
                    m_req.MixerSetup = mixer;
                    m_req.UseRFPreselector = useRfPreselector;
                    m_req.UsePreSelector = usePreselector;
                    m_req.RFPresel_BandLock = PhysicsTypeRules.ToPhysics(rfpreselBandLock);
                    m_req.MixerSetup = mixer;
                    m_req.SignalInput = PhysicsTypeRules.ToPhysics(input, inputPort);
                    m_req.ImageProtect = imageProtect;

                    // With no result object, the reused request keeps the SweepTime left from its
                    // previous call.
                    if (result != null)
                    {
                        m_req.SweepTime = result.SweepTime;
                    }
                    // This is reset to Computed on every call, before the chirp branch can switch
                    // it to None. Without the reset, a previous chirp call would leave None in
                    // place.
                    m_req.AutoSweepTime = AutoSweepTimeRule.Computed;
                    // Chirp parameters are applied only for a local data source. RBWType and the
                    // VBW average types are set only here, so they keep their last values on later
                    // calls without chirp parameters.
                    if (   chirpSweepParams != null
                        && m_req.DataSourceLocationType == DataSource.LocationType.Local)
                    {
                        m_req.RBWType = PhysicsTypeRules.ToPhysics(chirpSweepParams.RbwShape);
                        m_req.VBWAverageType1 = PhysicsTypeRules.ToPhysics(chirpSweepParams.VbwAverageType1);
                        m_req.VBWAverageType2 = PhysicsTypeRules.ToPhysics(chirpSweepParams.VbwAverageType2);
                        m_req.VBWAverageType3 = PhysicsTypeRules.ToPhysics(chirpSweepParams.VbwAverageType3);
                        m_req.AutoSweepTime = AutoSweepTimeRule.None;
                    }

                    // The preview result also replaces m_results, which the source-control methods
                    // write as well.
                    m_results = m_req.PreviewSettings();
                    sweepTime = m_results.AutoSweepTimeSec;
                    estimatedSweepTime = m_results.EstimatedTotalSweepTime;
                    // The estimate is flagged useful only for multi-segment sweeps.
                    estimatedResultUseful = m_results.MultiSegmentSweep; // multi-segment sweep results are accurate.
                }
            }
            else if (IsSteppedBucketUsed)
            {
                if (m_reqStep != null)
                {
                    m_reqStep.CenterFrequency = center;
                    m_reqStep.Span = span;
                    m_reqStep.DataAmount = numPts;
                    m_reqStep.SweepAccuracyMode = (SwpTimeAutoRule.Accuracy == autoRule);
                    m_reqStep.ResolutionBW = rbwx;
                    m_reqStep.VideoBW1 = vbw;
                    m_reqStep.DetectorMode1 = PhysicsTypeRules.ToPhysics(detector);
                    m_reqStep.DetectorMode2 = PhysicsTypeRules.ToPhysics(detector);
                    m_reqStep.DetectorMode3 = PhysicsTypeRules.ToPhysics(detector);
                    m_reqStep.GateDelay = gateDelay;
                    m_reqStep.SignalInput = PhysicsTypeRules.ToPhysics(input, inputPort);
                    // The stepped path always previews with AutoSweepTime set to None.
                    m_reqStep.AutoSweepTime = AutoSweepTimeRule.None;
                    m_reqStep.FreqConversion = PhysicsTypeRules.FreqConversionToPhysics(imageProtection);
                    m_reqStep.LODither = ifDithering;

                    // When preview is disabled this path reports 0 for both the sweep time and the
                    // estimate.
                    if (Utils.IoUtils.IsSteppedBucketsPreviewDisabled)
                    {
                        sweepTime = 0.0;
                    }
                    else
                    {
                        // The cast throws InvalidCastException if the preview returns any other
                        // event-args type.
                        sweepTime = ((Agilent.SAPhysics.SteppedBuckets.NewDataEventArgs)m_reqStep.PreviewSettings()).EquivalentSweepTime;
                    }

                    estimatedSweepTime = sweepTime;
                    estimatedResultUseful = false; // stepped bucket results are not accurate.
                }
            }
            else
            {
                Agilent.Physics.GateMethod gateMethodTemp;
                // A gate that is on is never passed to the estimate as OFF. A method that maps to
                // OFF is promoted to LO.
                if (gateOn)
                {
                    gateMethodTemp = PhysicsTypeRules.GateMethodToPhysics(gateMethod);
                    if (Agilent.Physics.GateMethod.OFF == gateMethodTemp)
                    {
                        gateMethodTemp = Agilent.Physics.GateMethod.LO;
                    }
                }
                else
                {
                    gateMethodTemp = Agilent.Physics.GateMethod.OFF;
                }

                // The maximum sweep rate is computed first and fed into the sweep-time estimate,
                // which is given zero overhead.
                double maxSweepRate = FftAutoSweepTimeRules.EstimateMXACompatibleMaxSweepRate(
                    SwpTimeAutoRule.Accuracy == autoRule, center, span, gateMethodTemp, physicsLOMode);
                {
                    sweepTime = FftAutoSweepTimeRules.EstimateMXACompatibleSweepTime(
                        SwpTimeAutoRule.Accuracy == autoRule, center, span, rbwx, vbw, numPts,
                        PhysicsTypeRules.ToPhysics(detector), gateMethodTemp, gateDelay,
                        PhysicsTypeRules.GateControlToPhysics(gateControl),
                        SwpTimeAutoRule.Stimulus == autoRule,
                        0.0 /*overhead*/,
                        maxSweepRate);
                }
                estimatedSweepTime = sweepTime;
                estimatedResultUseful = false; // FFT estimated result is not accurate.
            }

            // Whatever the path, the return value equals result.SweepTime when a result object is
            // given.
            if (result != null)
            {
                result.SweepTime = sweepTime;
                result.Estimated = estimatedSweepTime;
                result.EstimatedIsUseful = estimatedResultUseful;
            }

            return sweepTime;
        }

        /// <summary>
        /// Computes sweep time in Swept mode.
        /// </summary>
        /// <param name="startFreq">Unmodified startFreq></param>
        /// <param name="stopFreq">Unmodified stopFreq</param>
        /// <param name="rbwx">Actual effective rbw</param>
        /// <param name="vbw">Actual video bandwidth</param>
        /// <param name="numPts">Points</param>
        /// <param name="detector">Detector</param>
        /// <param name="autoRule">SwpTimeAutoRule</param>
        /// <param name="gateMethod">GateMethod</param>
        /// <param name="gateOn">Indicates whether there is a gate</param>
        /// <param name="gateDelay">Gate Delay</param>
        /// <param name="gateControl">Gate Control</param>
        /// <param name="physicsLOMode">Local Oscillator Mode</param>
        /// <param name="useRfPreselector">Use rf preselection</param>
        /// <param name="rfpreselBandLock">The rf preselection band lock</param>
        /// <param name="input">RF input type </param>
        /// <param name="inputPort">RF input port type</param>
        /// <param name="mixer">External mixing setup</param>
        /// <param name="usePreselector">Use preselection</param>
        /// <param name="chirpSweepParams">Parameters for using CHIRP</param>
        /// <param name="imageProtect">Image protection mode</param>
        /// <returns>the sweep time in seconds</returns>
        public double CalcSweptAcqSweepTime(
            double startFreq,
            double stopFreq,
            double rbwx,
            double vbw,
            int numPts,
            Detector detector,
            SwpTimeAutoRule autoRule,
            GateMethod gateMethod,
            bool gateOn,
            double gateDelay,
            GateControl gateControl,
            LOMode physicsLOMode,
            bool useRfPreselector,
            RFPreselBandLock rfpreselBandLock = RFPreselBandLock.OFF,
            RFSignalInput input = RFSignalInput.RFInput,
            RfInputPort inputPort = RfInputPort.Standard,
            MixerSetup mixer = null,
            bool usePreselector = true,
            ChirpSweepParams chirpSweepParams = null,
            ImageProtectMode imageProtect = ImageProtectMode.Off,
            bool ifDithering = false,
            bool imageProtection = false)
        {
            // Same calculation with no result object, so the request's SweepTime is not seeded and
            // only the sweep time comes back.
            return CalcSweptAcqSweepTime(
                null,
                startFreq,
                stopFreq,
                rbwx,
                vbw,
                numPts,
                detector,
                autoRule,
                gateMethod,
                gateOn,
                gateDelay,
                gateControl,
                physicsLOMode,
                useRfPreselector,
                rfpreselBandLock,
                input,
                inputPort,
                mixer,
                usePreselector,
                chirpSweepParams,
                imageProtect,
                ifDithering,
                imageProtection);
        }

        /// <summary>
        /// Computes sweep time in Swept mode.
        /// </summary>
        /// <param name="startFreq">Unmodified startFreq></param>
        /// <param name="stopFreq">Unmodified stopFreq</param>
        /// <param name="rbwx">Actual effective rbw</param>
        /// <param name="vbw">Actual video bandwidth</param>
        /// <param name="numPts">Points</param>
        /// <param name="detector">Detector</param>
        /// <param name="autoRule">SwpTimeAutoRule</param>
        /// <param name="chirpSweepParams">Parameters for using CHIRP</param>
        /// <returns>the sweep time in seconds</returns>
        public double CalcSweptAcqSweepTime(
            double startFreq,
            double stopFreq,
            double rbwx,
            double vbw,
            int numPts,
            Detector detector,
            SwpTimeAutoRule autoRule,
            ChirpSweepParams chirpSweepParams = null)
        {
            // Defaults: gate off (so GateMethod.LO and Edge have no effect), LOWPN, no RF
            // preselector, standard RF input, preselector on, image protect off, no dithering.
            return CalcSweptAcqSweepTime(
                startFreq,
                stopFreq,
                rbwx,
                vbw,
                numPts,
                detector,
                autoRule,
                GateMethod.LO,
                false,
                0.0,
                GateControl.Edge,
                LOMode.LOWPN,
                false,
                RFPreselBandLock.OFF,
                RFSignalInput.RFInput,
                RfInputPort.Standard,
                null,
                true,
                chirpSweepParams);
        }

        /// <summary>
        /// Computes sweep time in Swept mode.
        /// Used for both saPhysics object and TG timing.
        /// </summary>
        /// <param name="startFreq">Unmodified startFreq></param>
        /// <param name="stopFreq">Unmodified stopFreq</param>
        /// <param name="rbwx">Actual effective rbw</param>
        /// <param name="vbw">Actual video bandwidth</param>
        /// <param name="numPts">Points</param>
        /// <param name="detector">Detector</param>
        /// <param name="autoRule">SwpTimeAutoRule rule</param>
        /// <param name="gateMethod">GateMethod</param>
        /// <param name="gateOn">Indicates whether there is a gate</param>
        /// <param name="gateDelay">Gate Delay</param>
        /// <param name="gateControl">Gate Control</param>
        /// <param name="physicsLOMode">Local Oscillator Mode</param>
        /// <param name="chirpSweepParams">Parameters for using CHIRP</param>
        /// <returns>the sweep time in seconds</returns>
        public double CalcSweptAcqSweepTime(
            double startFreq,
            double stopFreq,
            double rbwx,
            double vbw,
            int numPts,
            Detector detector,
            SwpTimeAutoRule autoRule,
            GateMethod gateMethod,
            bool gateOn,
            double gateDelay,
            GateControl gateControl,
            LOMode physicsLOMode,
            ChirpSweepParams chirpSweepParams = null)
        {
            // Keeps the caller's gate and LO settings. It defaults the RF preselector off,
            // standard RF input, no mixer and the preselector on.
            return CalcSweptAcqSweepTime(
                startFreq,
                stopFreq,
                rbwx,
                vbw,
                numPts,
                detector,
                autoRule,
                gateMethod,
                gateOn,
                gateDelay,
                gateControl,
                physicsLOMode,
                false,
                RFPreselBandLock.OFF,
                RFSignalInput.RFInput,
                RfInputPort.Standard,
                null,
                true,
                chirpSweepParams);
        }

        /// <summary>
        /// Computes sweep time in Swept mode taking both TG and SA into account.
        /// </summary>
        /// <param name="saSweepTime">SA sweep time in seconds</param>
        /// <param name="startFreq">StartFreq</param>
        /// <param name="curSpan">curSpan</param>
        /// <param name="effRbwx">Actual effective rbw</param>
        /// <param name="vbw">Actual video bandwidth</param>
        /// <param name="points">Points</param>
        /// <param name="tgCutOffPoint">TG solidstate cutoff point</param>
        /// <param name="tgOverSweptLimitFreq">TG oversweep limit freq</param>
        /// <returns>sweep time in seconds for TG</returns>
        public double CalcTgSweepTime(
            double saSweepTime,
            double startFreq,
            double curSpan,
            double effRbwx,
            double vbw,
            int points,
            double tgCutOffPoint,
            double tgOverSweptLimitFreq)
        {
            double tgSweepTime = saSweepTime;
            // The TG sweep time never drops below 50 ms, even when the SA sweep is faster.
            tgSweepTime = Math.Max(tgSweepTime, 0.050);

            // Settling time per RBW and VBW. Example: RBW 1 kHz and VBW 1 kHz give 1.28e-3 +
            // 0.159e-3 = 1.439 ms.
            double term1 = 1.280 / effRbwx + 0.159 / vbw;
            // Settling scaled by span over the oversweep limit. Example: a 1 GHz span with a 100
            // MHz limit gives 10 × 1.439 ms = 14.39 ms, which the 50 ms floor still exceeds.
            // tgOverSweptLimitFreq must be nonzero.
            double term3 = curSpan / tgOverSweptLimitFreq * term1;

            tgSweepTime = Math.Max(tgSweepTime, term3);
            // The extra terms apply only when the start frequency clears 2.5 RBW plus half a point
            // spacing. points must be at least 2, since every term here divides by points - 1.
            if (startFreq >= 2.5 * effRbwx + 0.5 * curSpan / (points - 1))
            {
                double term4 = (6.283185307179587E-05 * effRbwx * vbw - 6.283185307179586E-07 * effRbwx * vbw + 4.023123552187089 * vbw + effRbwx)
                    * curSpan / (startFreq - tgCutOffPoint - curSpan / (points - 1))
                    / Math.PI / effRbwx / vbw;

                double term5 = 1.2806 / effRbwx + 0.3183098861837907 / vbw - term4 / (points - 1) - 0.0;
                double term6 = startFreq - 2.0 * curSpan / (points - 1) - tgCutOffPoint;

                double term7 = Math.Max(0.002, 1.2806 / effRbwx + 0.3183098861837907 / vbw);
                double term8;

                // A positive term4 is used directly when term5 is non-negative. Otherwise term6
                // chooses between the 1.4-scaled settling bound and the term7 bound. A
                // non-positive term4 always takes the 1.4-scaled bound.
                if (term4 > 0.0)
                {
                    if (term5 >= 0.0)
                    {
                        term8 = term4;
                    }
                    else if (term6 >= 0.0)
                    {
                        term8 = (1.2806 / effRbwx + 1.0 / (Math.PI * vbw) + 0.000144) * 1.4 * curSpan / (startFreq - tgCutOffPoint);
                    }
                    else
                    {
                        // term7 floors the per-point settling at 2 ms before it is scaled by span
                        // over the offset from the cutoff.
                        double term9 = curSpan * term7 / (startFreq - tgCutOffPoint);
                        term8 = term9;
                    }
                }
                else
                {
                    term8 = (1.2806 / effRbwx + 1.0 / (Math.PI * vbw) + 0.000144) * 1.4 * curSpan / (startFreq - tgCutOffPoint);
                }

                tgSweepTime = Math.Max(tgSweepTime, term8);
            }

            // Now quantize the SA sweep width
            double sweepTime = CalcQuantizedSweepTime(tgSweepTime, points, curSpan);
            return sweepTime;
        }

        /// <summary>
        /// Computes the minimum sweep time for source control mode.
        /// </summary>
        /// <param name="span">Span frequency</param>
        /// <param name="rbw">Actual effective rbw</param>
        /// <param name="numPts">Points</param>
        /// <param name="compatibleSource">the compatible source</param>
        /// <param name="sourceAmptStart">the start amplitude</param>
        /// <param name="sourceAmptStop">the stop amplitude</param>
        /// <param name="sourceFreqStart">the start frequency</param>
        /// <param name="sourceFreqStop">the stop frequency</param>
        /// <param name="sourceTrigger">Trigger type</param>
        /// <param name="uwPreselector">Use preselector</param>
        /// <returns>the minimum tg sweep time</returns>
        public double CalcSourceControlSweepTime(
            double span,
            double rbw,
            int numPts,
            CompatibleSource compatibleSource,
            double sourceAmptStart,
            double sourceAmptStop,
            double sourceFreqStart,
            double sourceFreqStop,
            ExternalSourceTrigger sourceTrigger,
            bool uwPreselector)
        {
            // Stays 0 if the preview throws or m_reqTG is null. The clamp below then returns
            // MIN_SWEEPTIME (1 ms) in those cases.
            double sweepTime = 0;
            if (m_reqTG != null)
            {
                try
                {
                    m_reqTG.TGSelectedSource = compatibleSource;
                    m_reqTG.TGState = true;
                    m_reqTG.TGTriggerSource = ExtSourceRules.ToPhysics(sourceTrigger);
                    m_reqTG.Span = span;
                    m_reqTG.ResolutionBW = rbw;
                    m_reqTG.DataAmount = numPts;

                    m_reqTG.TGFrequencyStart = sourceFreqStart;
                    m_reqTG.TGFrequencyStop = sourceFreqStop;
                    m_reqTG.TGAmplitudeStart = sourceAmptStart;
                    m_reqTG.TGAmplitudeStop = sourceAmptStop;

                    m_reqTG.UsePreSelector = uwPreselector;

                    m_results = m_reqTG.PreviewSettings();

                    sweepTime = TruncateSweepTime(m_results.AutoSweepTimeSec);
                }
                catch (Exception ex)
                {
                    // Exceptions are logged and swallowed, so callers always get a number back.
                    MessageLogger.Instance.PublishException(ex);
                }
            }

            if (sweepTime < MIN_SWEEPTIME)
            {
                sweepTime = MIN_SWEEPTIME;
            }

            return sweepTime;
        }

        /// <summary>
        /// Computes the minimum sweep time for source control mode.
        /// </summary>
        /// <param name="span">Span frequency</param>
        /// <param name="rbw">Actual effective rbw</param>
        /// <param name="numPts">Points</param>
        /// <param name="compatibleSource">the compatible source</param>
        /// <param name="sourceAmptStart">the start amplitude</param>
        /// <param name="sourceAmptStop">the stop amplitude</param>
        /// <param name="sourceFreqStart">the start frequency</param>
        /// <param name="sourceFreqStop">the stop frequency</param>
        /// <param name="sourceTrigger">Trigger type</param>
        /// <param name="uwPreselector">Use preselector</param>
        /// <returns>the minimum tg sweep time</returns>
        public double CalcSourceControlMinTime(
            double span,
            double rbw,
            int numPts,
            CompatibleSource compatibleSource,
            double sourceAmptStart,
            double sourceAmptStop,
            double sourceFreqStart,
            double sourceFreqStop,
            ExternalSourceTrigger sourceTrigger,
            bool uwPreselector)
        {
            // Unlike CalcSourceControlSweepTime, this returns 0 with no MIN_SWEEPTIME clamp when
            // the source is null, the request is null, or the preview throws.
            double sweepTime = 0.0;
            if (compatibleSource != null && m_reqTG != null)
            {
                try
                {
                    m_reqTG.TGSelectedSource = compatibleSource;
                    m_reqTG.TGState = true;
                    m_reqTG.TGTriggerSource = ExtSourceRules.ToPhysics(sourceTrigger);
                    m_reqTG.Span = span;
                    m_reqTG.ResolutionBW = rbw;
                    m_reqTG.DataAmount = numPts;

                    m_reqTG.TGFrequencyStart = sourceFreqStart;
                    m_reqTG.TGFrequencyStop = sourceFreqStop;
                    m_reqTG.TGAmplitudeStart = sourceAmptStart;
                    m_reqTG.TGAmplitudeStop = sourceAmptStop;

                    m_reqTG.UsePreSelector = uwPreselector;

                    m_results = m_reqTG.PreviewSettings();

                    // Reads the TG minimum sweep time rather than the auto sweep time.
                    sweepTime = TruncateSweepTime(m_results.TGMinSweepTimeSec);
                }
                catch (Exception ex)
                {
                    MessageLogger.Instance.PublishException(ex);
                }
            }

            return sweepTime;
        }

        #region STQM calculation

        /// <summary>
        /// Computes the sweep time quantization multipler.
        /// </summary>
        /// <param name="pts">Number of points in this sweep.</param>
        /// <returns>Sweep time quantization multiplier.</returns>
        public static double GetSTQM(int pts)
        {
            // One quantum is (pts - 1) / 1.5e7 s, with pts at or below 2 treated as 2. Example:
            // 1001 points give 1000 / 1.5e7 ≈ 66.67 µs.
            double STQM = Math.Max(1, pts - 1) / 1.50E7;
            return STQM;
        }

        /// <summary>
        /// Computes sweep time and quantizes it if needed.
        ///
        /// @param candidate uncorrected sweep time
        /// @param pts number of trace points
        /// @param span
        /// @return corrected sweep time
        /// </summary>
        public static double CalcQuantizedSweepTime(double candidate, int pts, double span)
        {
            double STQM = GetSTQM(pts);

            double sweepTime;
            // In zero span, candidates shorter than 10 quanta are kept unquantized.
            if (span == 0.0 && candidate < STQM * 10.0)
            {
                sweepTime = candidate;
            }
            else
            {
                double scaled = candidate / STQM;
                var whole = (int)(scaled);
                double fraction = scaled - whole;
                // The candidate is kept when its fraction of a quantum is below whole × 1e-7.
                // Example: with 1001 points, 0.1 s is 1500 quanta with fraction about 0, so it
                // stays 0.1 s.
                double limit = whole / 10000000.0;
                var sweepTimeMaxLimit = span == 0.0 ? MAX_SWEEPTIME_ZEROSPAN : MAX_SWEEPTIME;
                if (fraction < limit)
                {
                    sweepTime = candidate;
                    // When the sweep time delta between 2 successive whole number multiples of STQM is less than
                    // 10 sample clocks, these 2 values are considered to be close enough for the fractional value
                    // to be ignored. In this case, the sweep time corresponding to the larger of the 2 whole
                    // numbers is selected if that is less than max sweep time, otherwise the smaller number is
                    // selected. - At this point it's not obvious how one of those 2 successive multiples can ever
                    // exceed max sweep time!
                }
                else
                {
                    // Otherwise it is rounded up to the next whole quantum. Example: 0.1001 s is
                    // 1501.5 quanta, which becomes 1502 × 66.67 µs ≈ 0.100133 s.
                    long scaledl = (long)(candidate / STQM);
                    sweepTime = (scaledl + 1) * STQM;
                    // If the rounded-up value passes the limit, it steps back down at most two
                    // quanta: first to the floor, then one below it.
                    if (sweepTime > sweepTimeMaxLimit)
                    {
                        sweepTime = scaledl * STQM;
                    }

                    if (sweepTime > sweepTimeMaxLimit)
                    {
                        sweepTime = (scaledl - 1) * STQM;
                    }
                }
            }

            return TruncateSweepTime(sweepTime);
        }

        /// <summary>
        /// Computes sweep time and quantizes it if needed with a max and min limit.
        /// </summary>
        /// <param name="candidate">uncorrected sweep time</param>
        /// <param name="pts">number of trace points</param>
        /// <param name="span"></param>
        /// <param name="sweepMinTime"></param>
        /// <param name="sweepMaxTime"></param>
        /// <returns>corrected sweep time</returns>
        public static double CalcQuantizedSweepTime(double candidate, int pts, double span, double sweepMaxTime, double sweepMinTime)
        {
            double STQM = GetSTQM(pts);

            double sweepTime;
            // Same zero-span bypass as the overload without explicit limits.
            if (span == 0.0 && candidate < STQM * 10.0)
            {
                sweepTime = candidate;
            }
            else
            {
                double scaled = candidate / STQM;
                var whole = (int)(scaled);
                double fraction = scaled - whole;
                double limit = whole / 10000000.0;

                if (fraction < limit)
                {
                    sweepTime = candidate;
                    // When the sweep time delta between 2 successive whole number multiples of STQM is less than
                    // 10 sample clocks, these 2 values are considered to be close enough for the fractional value
                    // to be ignored. In this case, the sweep time corresponding to the larger of the 2 whole
                    // numbers is selected if that is less than max sweep time, otherwise the smaller number is
                    // selected. - At this point it's not obvious how one of those 2 successive multiples can ever
                    // exceed max sweep time!
                }
                else
                {
                    long scaledl = (long)(candidate / STQM);
                    // scaledl now holds floor + 1, so the fallbacks below are the floor itself and
                    // floor + 2 quanta.
                    scaledl++;
                    sweepTime = scaledl * STQM;

                    if (sweepTime > sweepMaxTime)
                    {
                        sweepTime = (scaledl - 1) * STQM;
                    }

                    // If we go under the min sweep time, then up the quanta and try it again
                    if (sweepTime < sweepMinTime)
                    {
                        sweepTime = (scaledl + 1) * STQM;
                    }
                }
            }

            return TruncateSweepTime(sweepTime);
        }

        private static double TruncateSweepTime(double i)
        {
            // Math.Round rounds halves to even. Example: 0.1000000000004 s becomes 0.1 s.
            return Math.Round(i * SweepTimeTruncation) / SweepTimeTruncation;
        }
        #endregion // STQM calculation.

        /// <summary>
        /// Estimates the sweep time in FFT mode.
        /// </summary>
        /// <param name="chunks"></param>
        /// <param name="span"></param>
        /// <param name="maxFreq"></param>
        /// <param name="rbw"></param>
        /// <param name="vbw"></param>
        /// <param name="phOpt"></param>
        /// <param name="lo"></param>
        /// <returns></returns>
        public static double EstimateFftSweepTime(int chunks, double span, double maxFreq, double rbw, double vbw,
            PhaseNoiseOpt phOpt, LOTechnology lo = LOTechnology.SYTH)
        {
            // Total is display overhead + LO retune overhead + FFT computation + acquisition time.
            double LOOH = GetLOOverhead(chunks, maxFreq, phOpt, false, lo);

            double compTime = GetComputationTime(chunks, span, rbw, vbw);
            double acqTime = GetAcquisitionTime(chunks, rbw, vbw);
            double estimate = DisplayOH + LOOH + compTime + acqTime;
            return estimate;
        }

        /// <summary>
        /// Mimics the firmware computation of sweep time in FFT mode.
        /// </summary>
        /// <param name="span"></param>
        /// <param name="stopFreq"></param>
        /// <param name="rbw"></param>
        /// <param name="rbwType"></param>
        /// <param name="vbw"></param>
        /// <param name="sweepPoints"></param>
        /// <param name="detector"></param>
        /// <param name="chunks"></param>
        /// <param name="gateState"></param>
        /// <param name="gateLength"></param>
        /// <param name="phOpt"></param>
        /// <param name="lo"></param>
        /// <returns></returns>
        public static double EstimateFftSweepTime
            (double span, double stopFreq, double rbw, RbwShape rbwType, double vbw, int sweepPoints,
            Detector detector, int chunks, bool gateState, double gateLength, PhaseNoiseOpt phOpt, LOTechnology lo)
        {
            double relbwScaleFactor = 1.8258373701281112;

            // Gaussian RBW uses a larger per-RBW capture-time factor than the other shapes.
            if (rbwType == RbwShape.GAUSSIAN)
                relbwScaleFactor = 3.7658941024368535;

            double dtPoverRBW = relbwScaleFactor / rbw;       // Calculate what belongs in the denominator

            // Span is widened by pts/(pts-1) and split across chunks, then floored at 16 RBW.
            // Example: 10 MHz, 1001 points and 2 chunks give 5.005 MHz per chunk. sweepPoints must
            // be at least 2.
            double chunkFreqStep = span * ((double)sweepPoints / (double)(sweepPoints - 1)) / chunks;
            chunkFreqStep = Math.Max(chunkFreqStep, rbw * 16.0);
            double inputRate = chunkFreqStep * 1.25;           // First over-sample
            double NCaptIdeal = (int)(Math.Ceiling(dtPoverRBW * inputRate));
            int oversample = 32;

            // With fewer than 32 capture samples, the chunk step is widened by 32/N, capped at
            // 7.99 MHz, and the sample count is recomputed.
            if (NCaptIdeal < oversample && rbw <= span && chunkFreqStep <= 7.99E6)
            {
                chunkFreqStep *= oversample / NCaptIdeal;
                if (chunkFreqStep > 7.99E6)
                    chunkFreqStep = 7.99E6;

                inputRate = chunkFreqStep * 1.25;           // First over-sample
                NCaptIdeal = (int)(Math.Ceiling(dtPoverRBW * inputRate));
            }

            // Truncated to an int. RBW = VBW gives 1.68, so 1. RBW = 3 × VBW gives 2.44, so 2.
            int iDyn = (int)(1.3 + (rbw / vbw) * 0.38);
            double inputTime = dtPoverRBW * iDyn;
            // With the gate on, capture lasts at least the gate length.
            if (gateState && inputTime < gateLength)
                inputTime = gateLength;

            double outLoss = 0.0;
            if (inputTime > dtPoverRBW)
            {
                // For Average, Peak and Sample, iDyn of 1 makes inputTime exactly one RBW period.
                // So the 0.75 overlap loss applies to them only when the gate length stretched the
                // capture.
                if (detector == Detector.Average || detector == Detector.Peak || detector == Detector.Sample)
                {
                    if (iDyn <= 1)
                        outLoss = 0.75;
                }
                else
                    outLoss = 0.75;

            }

            // Compute Effective Ratio of Measured Frequency Span divided by FFT while CF Sweep time
            double fftDtOverRbw = NCaptIdeal / inputRate;
            // An outLoss of 0.75 advances each FFT by a quarter of its capture, which multiplies
            // acqCounts.
            double fftDt = (1.0 - outLoss) * fftDtOverRbw;
            int acqCounts = 1 + (int)(Math.Ceiling((inputTime - fftDtOverRbw) / fftDt));

            int fftLen = 32;
            // FFT length is the next power of two at or above the capture size, minimum 32.
            while (fftLen < NCaptIdeal)
            {
                fftLen += fftLen; // == *2
            }

            // Cost scales as length × log1024(length) relative to a 1024-point FFT. Example: 1024
            // points give 10 × Comp1024 per core count.
            double dtComp = (fftLen * 10) / 1024.0 * (Math.Log(fftLen) / Log1024);
            dtComp *= (Comp1024 / Environment.ProcessorCount);
            double oneChunkCompTime = dtComp * acqCounts;

            double fullCycleComp = oneChunkCompTime * chunks;

            double TotalXferLatency = inputTime * chunks;

            // External mixing is never assumed here, so the LO overhead uses the internal
            // preselector delay.
            return fullCycleComp + TotalXferLatency + GetLOOverhead(chunks, stopFreq, phOpt, false, lo);
        }

        /// <summary>
        /// This version computes estimated sweep time using FftDirective, which seems to take all parameters into consideration.
        /// </summary>
        /// <param name="directive">The FftDirective object</param>
        /// <param name="sp">SweepParms</param>
        /// <param name="loTech">The LO technology type</param>
        /// <returns></returns>
        public static double EstimateFftSweepTime(FftDirective directive, /* in */ SweepParms sp, /* in */ LOTechnology loTech)
        {
            // Configure is called first because it sets InpLength, FftPerSpan, Spec and Acqtime on
            // the directive, which are read below.
            directive.Configure(sp, 0.0, 0.0);

            // def computation time; DirectivePacking is taken into consideration
            double computationTime = directive.InpLength * 10 / 1024.0 * (Math.Log(directive.InpLength) / Log1024);
            computationTime *= (Comp1024 / Environment.ProcessorCount);
            int numOfChunks = directive.FftPerSpan;
            double totalComputationTime = numOfChunks * directive.Spec.averagePasses * computationTime;

            // def total transfer latency
            double totalTransferLatency = numOfChunks * directive.Acqtime;

            int chunks = directive.FftPerSpan;
            double maxFreq = sp.StopFrequency;
            // The cast throws InvalidCastException if SAInputOutputs does not implement
            // ISAInputOutputProperties.
            bool externalMixing = ((ISAInputOutputProperties)sp.SAInputOutputs).RFSignalInput == RFSignalInput.ExtMixer;
            double LoOverhead = GetLOOverhead(chunks, maxFreq/*stop frequency*/, sp.PhaseNoiseOpt, externalMixing, loTech);

            return totalComputationTime + totalTransferLatency + LoOverhead;
        }

        /// <summary>
        /// Estimates the minimum time one chunk takes
        /// </summary>
        /// <param name="rbw"></param>
        /// <param name="vbw"></param>
        /// <returns></returns>
        public static double EstimatedMinimumFftTimePerChunk(double rbw, double vbw)
        {
            // Uses the same truncated-count formula as iDyn in the FFT estimate. At least one
            // count is taken whenever rbw/vbw is non-negative.
            int oh = (int)(1.3 + (.38 * rbw / vbw));
            double dtPoverRBW = (1.8258376362435575 / rbw);       // Calculate what belongs in the denominator

            double est = oh * dtPoverRBW;
            return est;
        }

        /// <summary>
        /// Returns the slowest detector
        /// </summary>
        /// <param name="trActive">Indicates which trace is active.</param>
        /// <param name="det">All trace's detectors.</param>
        public Detector GetSlowestDetector(bool[] trActive, Detector[] det, SwpTimeAutoRule rule)
        {
            // Returned when no trace is active.
            Detector detectorOut = Detector.Average;

            // The slowest detector is taken to be the active one with the smallest margin in the
            // table chosen by rule.
            double[] arr = SwpTimeAutoRule.Accuracy == rule ? s_aerr : s_nerr;

            double minErr = 100.0;
            for (int i = 0; i < trActive.Length; i++)
            {
                if (trActive[i])
                {
                    Detector thisDet = det[i];
                    // EMIRMSAverage ends the search at once. Its 0.001 margin is the smallest in
                    // both tables anyway.
                    if (thisDet == Detector.EMIRMSAverage)
                    {
                        return Detector.EMIRMSAverage;
                    }

                    double trErr = arr[(int)thisDet];
                    // The comparison is strict, so among equal margins the earliest active trace
                    // wins. det must be at least as long as trActive.
                    if (trErr < minErr)
                    {
                        minErr = trErr;
                        detectorOut = thisDet;
                    }
                }
            }

            return detectorOut;
        }

        /// <summary>
        /// Determines whether manual mode is available.
        /// No fastswp and no SBM simulator.
        /// </summary>
        /// <returns>true if fft manual mode is available.</returns>
        public static bool FftManualSweepTimeEnabled()
        {
            System.Collections.Hashtable platformDatabase = null;
            ISystemDataService systemDataService = InstrumentServiceProvider.GetService<ISystemDataService>();
            if (systemDataService != null)
            {
                platformDatabase = systemDataService.DataDictionary.SafeGet<System.Collections.Hashtable>("PlatformDatabase");
                if (platformDatabase != null)
                {
                    return !Utils.PlatformUtils.LOCanSweep(platformDatabase);
                }
            }

            // A missing service or platform database yields false. The swept path, by contrast,
            // passes a null database straight to LOCanSweep.
            return false;
        }

        /// <summary>
        /// Computes the LO overhead for the given number of chunks.
        /// </summary>
        /// <param name="chunks"></param>
        /// <param name="stopFreq"></param>
        /// <param name="phaseNoiseOpt"></param>
        /// <param name="externalMixing"></param>
        /// <param name="lo"></param>
        /// <returns></returns>
        private static double GetLOOverhead
            (int chunks, /* in */ double stopFreq, /* in */ PhaseNoiseOpt phaseNoiseOpt, /* in */ bool externalMixing, /* in */ LOTechnology lo)
        {
            bool add78 = stopFreq >= EndOfBandZero;
            double laPerStep;
            // Preselected LO steps cost roughly four to six times more than the other LO
            // technologies for the same option.
            if (lo == LOTechnology.Preselected)
            {
                switch (phaseNoiseOpt)
                {
                    case PhaseNoiseOpt.Opt1:
                        laPerStep = .053;
                        break;
                    case PhaseNoiseOpt.Opt2:
                        laPerStep = .0465;
                        break;
                    default: /*Opt36 = default*/
                        laPerStep = .0719;
                        break;
                }
            }
            else
            {
                switch (phaseNoiseOpt)
                {
                    case PhaseNoiseOpt.Opt1:
                        laPerStep = .0118;
                        break;
                    case PhaseNoiseOpt.Opt2:
                        laPerStep = .01195;
                        break;
                    default: /*Opt36 = default*/
                        laPerStep = .01267;
                        break;
                }
            } // if(PreselectorLockLO)

            // At or above 3.6 GHz each step adds 15 ms, or 75 ms with external mixing.
            if (add78)
            {
                if (!externalMixing)
                {
                    laPerStep += PreselDelay;
                }
                else
                {
                    laPerStep += ExternalPreselDelay;
                }
            }

            // There are chunks - 1 retunes, so one chunk costs nothing and zero chunks goes
            // negative. Example: Opt1, non-preselected, 6 GHz stop, internal, 4 chunks gives
            // (0.0118 + 0.015) × 3 = 0.0804 s.
            int oneLess = chunks - 1;
            laPerStep *= oneLess;
            return laPerStep;
        }

        /// <summary>
        /// Computation time of the FFT chunks.
        /// </summary>
        /// <param name="fftCount"></param>
        /// <param name="span"></param>
        /// <param name="rbw"></param>
        /// <param name="vbw"></param>
        /// <returns></returns>
        private static double GetComputationTime(int fftCount, double span, double rbw, double vbw)
        {
            // fftCount must be nonzero.
            double chunkSpan = span / fftCount;

            // Example: a 10 MHz chunk at 10 kHz RBW gives 1000 × 1.83 × 10 × 1.414 ≈ 25,880 input
            // points.
            double inputLength = chunkSpan / rbw * 1.83 * 10 * Sqrt2;// Number of input points needed.
            double dtComp =   Comp1024;

            double dtLength = inputLength / 1024.0 * (Math.Log(inputLength) / Log1024);

            dtLength *= (dtComp / Environment.ProcessorCount);

            int iCounting = (int)(1.3 + (.38 * rbw / vbw));
            // acqAverage already includes fftCount, so the computation time covers all chunks.
            int acqAverage = iCounting * fftCount;

            double computationTime = dtLength * acqAverage;
            return computationTime;
        }

        private static double GetAcquisitionTime(int fftCount, double rbw, double vbw)
        {
            int iCounting = (int)(1.3 + (.38 * rbw / vbw));
            int acqAverage = iCounting * fftCount;
            // Example: RBW 10 kHz, one count and 2 chunks give 2 × (183 µs + 500 µs) = 1.366 ms.
            double acqTime = acqAverage * (1.83 / rbw + PerAcquisitionOverhead);
            return acqTime;
        }
    }//SweepTimeRule

}
