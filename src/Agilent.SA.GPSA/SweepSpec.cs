/*
 * Holds, as one serializable value, the settings that describe a sweep: frequency axis,
 * attenuation and gain, detectors and averaging, triggering and gating, spectrum and demodulation
 * options, data source, source or tracking generator, and RF preselector state. Nearly everything
 * is a public field with no checks, so callers must keep the values consistent. The one method,
 * Detector, turns a trace index into one of the three detector fields. Because this is a struct,
 * assignment copies the scalar fields, but array, list and interface fields still point at the
 * same objects in every copy. Nested enums list data-source kinds, simulation signals and LISN
 * options.
 */
using System; 
using System.Collections.Generic;
using System.Linq.Expressions;
using Agilent.SA.GPSA;
using Agilent.Physics;
using Agilent.SA.Types;
using Agilent.SAPhysics; 
using Agilent.SAPhysics.Interfaces3;
using Agilent.SAPhysics.Interfaces17;
using Agilent.SAPhysics.Interfaces20;
using Agilent.SAPhysics.Interfaces20_5;
using Agilent.SA.MAC;
using TriggerSource = Agilent.SA.Types.TriggerSource;
using GateMethod = Agilent.SA.Types.GateMethod;
using TVTriggerField = Agilent.SA.Types.TVTriggerField;
using TVTriggerStandard = Agilent.SA.Types.TVTriggerStandard;

namespace Agilent.SA.GPSA
{ 
    /// <summary>
    /// Serializers that honor this attribute write every field except those marked [NonSerialized].
    /// After a round trip, rfInputPowerRange and the three ampcor handler fields come back null and
    /// must be set again before use.
    /// </summary>
    [Serializable]
    public struct SweepSpec
    {
        /// <summary>
        /// Scale factors for literals: 10 * MHz gives 1.0e7 and 5 * msec gives 0.005. Frequencies
        /// are then in hertz and times in seconds.
        /// </summary>
        public const double MHz = 1.0e6;
        public const double msec = 1.0e-3;

        #region Fields

        /// <summary>
        /// Sets whether a spectrum result is produced alongside the power measurement configured by
        /// the next three fields.
        /// </summary>
        public bool includeSpectrum; // IsSpectrum;
        public Agilent.Physics.PowerMeasurementMethod measurementMethod;
        /// <summary>
        /// This array reference is shared between copies of the struct, so changing an element
        /// through one copy changes it for all of them. A default-constructed SweepSpec leaves it
        /// null.
        /// </summary>
        public Agilent.SAPhysics.Power.ChannelInfo[] channels;
        public Agilent.Physics.PowerResolutionBandwidthMode resolutionBandwidthMode;

        // ADC specific settings
        public int ifGainOffset;

        // Frequency Axis
        public AcquisitionTech acquisitionTech;
        /// <summary>
        /// Used together with autoTech. The rule is stored here, and the choice it leads to is made
        /// elsewhere.
        /// </summary>
        public SwpTypeAutoRule autoTechRule;
        public double refLevel;
        public double scalePerDiv;
        public bool scaleTypeLog;
        /// <summary>
        /// When true, acquisitionTech is expected to be chosen automatically rather than taken as
        /// set.
        /// </summary>
        public bool autoTech; // AUTO-POINT/BUCKET/SC-FFT
        
        /// <summary>
        /// Center and span together define the frequency axis. For example, 1 GHz center and 100
        /// MHz span cover 950 MHz to 1050 MHz.
        /// </summary>
        public double centerFrequency; // FA CENTerFREQ
        public double span; // FA SPAN
        public double resolutionBW;
        /// <summary>
        /// videoBW1, videoBW2 and videoBW3 follow the same 1-2-3 numbering as detector1 to
        /// detector3 and vbwAvgType1 to vbwAvgType3.
        /// </summary>
        public double videoBW1; // VBW

        public double videoBW2; // VBW
        public double videoBW3; // VBW

        public bool allowChirpSweep;
        /// <summary>
        /// When true, sweepTimeRule governs the sweep time. When false, sweepTime is used as set.
        /// </summary>
        public bool sweepTimeAuto;
        public double sweepTime; // SWP actual swp time
        public SwpTimeAutoRule sweepTimeRule;

        /// <summary>
        /// When true, increasing trigger delay will also increase trace time.  False (default) leaves pretrigger time constant.
        /// </summary>
        public bool traceTimeUsesTriggerDelay;

        // Power Gain block
        public double mechAttenuation;
        public bool updateMechAttenInExtMixing;
        /// <summary>
        /// The pending, current and previous mechanical attenuation are kept as three separate
        /// values, so any code that steps the attenuator must keep all three in step.
        /// </summary>
        public double pendingMechAttenuation;
        public double prevMechAttenuatuion;

        // Numbers to keep track of Preamp
        public double FeGain; // Fe gain in units of dB.
        /// <summary>
        /// Mode that goes with the front-end gain in FeGain.
        /// </summary>
        public ManualAutoOff FeGainMode;
        public Agilent.Physics.SignalPathOptimizationMode SignalPathOptimizationMode;
         
        // Electrical attenuation
        public double elecAttenuation;
        public bool bypassElecAttenuation;

        public bool bypassMechAttenuation;  // mechanical both in and out
        public double secondInputAttenuation;
        public double maxMixerLevel;
        /// <summary>
        /// As an interface reference, this is shared by every copy of the struct rather than
        /// duplicated.
        /// </summary>
        [NonSerialized]
        public MAC.IRFInputPowerRange rfInputPowerRange; // Not value type

        // Data Recording 
        public int dataAmount; 
        /// <summary>
        /// Number of traces recorded at once. It pairs with detector1 to detector3 and with
        /// Detector(int).
        /// </summary>
        public int simultaneousTraces; // SIM1/2
        public Detector detector1;
        public Detector detector2;
        public Detector detector3;
        /// <summary>
        /// A detector kept apart from the three per-trace detectors, so Detector(int) never returns
        /// it.
        /// </summary>
        public Detector IFFFTDetector;
        /// <summary>
        /// Also known as Stats Array Size.
        /// </summary>
        public int numDetectors;
        public AverageType vbwAvgType1;
        public AverageType vbwAvgType2;
        public AverageType vbwAvgType3;
        /// <summary>
        /// activeTraceTypes and detectorNums are parallel per-trace arrays that are shared across
        /// struct copies. activeTraces is kept as a separate count.
        /// </summary>
        public TraceType[] activeTraceTypes;
        public int[] detectorNums;
        public int activeTraces;
        public RbwShape rbwShape; 
        public OnOffHighAuto adcDither;
        public OnOffAuto YtfLowNoise;
        // Wideband preselector
        public bool usePreselector;
        public double preselectorOffset;
        public bool bypassLowbandSwitch;
        /// <summary>
        /// When adcAutorange or ifGainAuto is true, the matching gain choice is expected to be made
        /// automatically instead of using ifHighGain as set.
        /// </summary>
        public bool adcAutorange;
        public bool ifGainAuto;
        public bool ifHighGain; // First IF high gain
        public bool applyAmplCorrections;
        public bool applyMPAdapterAmplCorrections;


        // Noise floor correction
        public bool noiseCorrections;
        /// <summary>
        /// Four separate noise-floor correction switches. Nothing here stops more than one from
        /// being true.
        /// </summary>
        public bool noiseCorrectionsAlt;
        public bool noiseCorrectionsEMIMS;
        public bool noiseCorrectionsAdaptive;

        public bool signalIdActive;

        public bool imageShiftMixing;
        public ImageShiftMixingLockEnum imageShiftMixingLock;
        /// <summary>
        /// off = no image protection, on = always image protect, auto.
        /// </summary>
        public Keysight.Physics.ImageProtectMode imageProtect;
        public LOMode loMode;
        public PreAmpMode preampMode;

        /// <summary>
        /// This is for RF band only, without LO band.
        /// -1 = auto, 0+ = RBAND number
        /// </summary>
        public int bandLock;

        /// <summary>
        /// This is for LO band only, for instruments with a LO-only band.
        /// </summary>
        public int loBandLock;

        /// <summary>
        /// Park LO parameters.
        /// </summary>
        public ParkLOMode parkLOMode;
        /// <summary>
        /// parkLOFrequency and parkPreselector go with parkLOMode above.
        /// </summary>
        public double parkLOFrequency;
        public bool parkPreselector;

        public double updateInterval;
        public bool autoTrigger;
        public double autoTriggerTime;
        public TriggerSource triggerType;
        public Slope triggerSlope;
        public double triggerLevel;
        /// <summary>
        /// triggerDelay takes effect only together with triggerDelayState. The same pairing holds
        /// for holdoff and timer delay with their State flags.
        /// </summary>
        public double triggerDelay; // TRIG:DEL value
        public bool triggerDelayState; 
        public double triggerHoldoff;
        public bool triggerHoldoffState;
        public double triggerGlitchMaskLow;
        public double triggerGlitchMaskHigh;
        public double triggerTimerPeriod;
        public double triggerTimerOffset;
        /// <summary>
        /// Typed with Agilent.SA.Types.PeriodTrigSyncSource, while frameTrigSync below uses
        /// Agilent.Physics.PeriodTrigSyncSource, so values cannot be assigned between them
        /// directly.
        /// </summary>
        public Agilent.SA.Types.PeriodTrigSyncSource triggerSyncSource;
        public double triggerTimerDelay; // TRIG:TIMER:DEL value
        public bool triggerTimerDelayState; // TRIG:TIMER:DEL:STATE on|off|0|1
        public RfBurstTriggerLevelType rfBurstTriggerLevelType;
        public RfBurstTriggerBandwidth rfBurstTriggerBandwidth;

        public bool forceFrameTrigSync;
        public double frameTrigPeriod;
        public Agilent.Physics.PeriodTrigSyncSource frameTrigSync;
        public RfBurstTriggerBandwidth frameTrigSyncRfBurstBandwidth;
        /// <summary>
        /// The frame-trigger glitch mask high and low pair, separate from triggerGlitchMaskLow and
        /// triggerGlitchMaskHigh.
        /// </summary>
        public double frameTrigSyncGlichMaskHi;
        public double frameTrigSyncGlichMaskLo;
        public double frameTrigOffsetOnce;
        public int tvTrigLine;
        public TVTriggerField tvTrigField;
        public TVTriggerStandard tvTrigStandard;
        public bool stripChartMode;

        public int iobCustomOutput;
        public int pxiBackplaneTrigInLine;
        
        /// <summary>
        /// This field is typed with Agilent.Physics.LISNUserPortDirection. That is a distinct type
        /// from the nested LISNUserPortDirection enum declared below, even though both have the
        /// same name and members.
        /// </summary>
        public Agilent.Physics.LISNUserPortDirection UserPort1Direction;

        public bool emiDetInitialSettlingMode;


        // Segmented sweep state variables.
        public List<FilterSegment> segments;
        public bool zeroSpanTrigDelayCompensation;
        public Agilent.SAPhysics.FrequencyMaskTrigger.FrequencyMaskTriggerSetup fmtSetup;
        public int updatesPerTrigger;
        /// <summary>
        /// tqtTime1, tqtTime2 and tqtCriteria together describe a time-qualified trigger.
        /// </summary>
        public double tqtTime1;
        public double tqtTime2;
        public TimeQualifiedCriteria tqtCriteria;
        /// <summary>
        /// The gate fields below only matter when gateState is true. gateSource, gateLevel and
        /// gatePolarity describe the gate edge, while gateDelay and gateLength set its timing.
        /// </summary>
        public bool gateState;  //GATE state u(on|off|1|0)
        public GateControl gateControl;
        public Slope gatePolarity;  //GATE:POL POS, NEG
        public double gateDelay;
        public GateDelayCompensation gateDelayCompensation;
        public double gateLength;  //GATE:LENGth
        public GateMethod gateMethod;
        public VideoGateMethod videoGateMethod; // GATE:VIDEO:METHOD
        public TriggerSource gateSource;  // GATE:SOURce
        public double gateLevel;  // GATE:LEVEL for GATE EDGE
        public double gateHoldoff;
        public bool gateHoldoffAuto;
        public bool gateLengthFftForced;

        public bool ifMixACPFilter;


        /// <summary>
        /// Only apply In-Focus settings.
        /// </summary>
        public bool setupOnly;

        // Spectrum and Demod
        public bool[] doSpectrum;
        public bool doHistogram;
        public bool doSpectrogram;
        public bool doRtPvt;
        public bool doRtSpectrogram;
        public bool doPowergram;
        public bool doRtPowergram;

        public float persistence;
        public int acquisitionCount;
        /// <summary>
        /// FftWindow
        /// </summary>
        public FftWindow fftwindowType; 
        public int fftWindowLength;
        public double spectrogramOffset;
        public bool dualDomain;
        public int dataAmountTimeDomain;
        public Detector pvtDetector;
        /// <summary>
        /// Shared, possibly null index array used with dualDomain and dataAmountTimeDomain.
        /// </summary>
        public int[] timeDomainTraceIndex;
        public int updateFrequency;
        public bool updateFrequencyAuto; 
        public bool limitSpectrogramUpdate;
        public bool spectrogramForceLatestScan;
        public bool widebandStreaming;
        public Agilent.SA.Types.DigitalBusData widebandStreamingData;
        /// <summary>
        /// Wideband streaming markers 1 and 2 each have a matching set of source, level, slope,
        /// delay and delay-state fields that differ only in their suffix.
        /// </summary>
        public bool widebandStreamingMark1;
        public TriggerSource widebandStreamingMark1Source;
        public double widebandStreamingLevel1;
        public Slope widebandStreamingSlope1;
        public double widebandStreamingDelay1;
        public bool widebandStreamingDelayState1;
        public bool widebandStreamingMark2;
        public TriggerSource widebandStreamingMark2Source;
        public double widebandStreamingLevel2;
        public Slope widebandStreamingSlope2;
        public double widebandStreamingDelay2;
        public bool widebandStreamingDelayState2;
        public bool useWidebandDIFDuplex;
        public double pvtSpan;

        public double inputImpedance; 
        public double meterRBW;
        public double meterRBW3dB;
        public int MeterMeasCount;
        public bool usePrefilter;
        /// <summary>
        /// Fields ending in _AD form one group of audio-demodulation settings.
        /// </summary>
        public bool audioEnable_AD;
        public double rbw3dB_AD;
        public DemodType demodType_AD;
        public bool continuous_AD;
        public bool deEmphasisEnable_AD;
        public double deEmphasis_AD;

        public bool ifDithering;
        public bool imageProtection;
        public OnOffAuto SteppedBucketEnable;

        public Guid resourceLock;
         
        public enum DataSourceType
        {
            /// <summary>
            /// Set to 0 explicitly, and the members after it take 1 to 4. A default SweepSpec
            /// therefore has dataSourceType equal to HadsDirect.
            /// </summary>
            HadsDirect = 0,
            HadsViLan,
            HadsRecorded,
            HadsSimulated,
            InternalSimulated
        }
        public DataSourceType dataSourceType;
        public string dataSourceParam;

        public enum SimulationType
        {
            /// <summary>
            /// Noise is value 0, so it is the default for dataSourceSimType.
            /// </summary>
            Noise,
            Sine,
            Pulse,
            Peak,
            ThreePeak,
            MultiPeakFixed,
            Stepped,
            Falloff,
            SignalDrift,
            SkinnyPeak,
            AmptdRef50,
            LOFeedthru,
            WideBurst,
            ThreeBurst,
            AmptdRef50NoNoise,
            FreqOscillate,
            SlowDrift

        }
        public SimulationType dataSourceSimType;

        /// <summary>
        /// A separate enum from the nested SimulationType above. Nothing in this struct keeps the
        /// two in agreement.
        /// </summary>
        public Agilent.Physics.DataSource.SimulationType dataSourcePhysicsSimType;

        public bool driState;
        public int fftPerSpan;
        public bool useNewMath;
        public double fftOverlapRatio;
        public bool fftPeakFixes;
        
        /// <summary>
        /// Total Tracker attenuation.
        /// </summary>
        public double totalAtten;

        public Agilent.SA.Types.PhaseNoiseOpt phaseNoiseOpt;

        public Agilent.SA.Types.PNOMappingTable pnoMappingTable;

        public bool determineLoMode;
        public LowHigh sweptIfGain;
        public FftIfGainUI fftIfGain;
        public bool preampState;
        public PreampBand preampBand;
        public double fftWidth;

        /// <summary>
        /// rflOffset and extAmpGain are stored beside refLevel and the gain fields, but nothing
        /// here combines them.
        /// </summary>
        public double rflOffset;
        public double extAmpGain;

        public bool bandLimitExtension;

        /// <summary>
        /// ampcorhandler
        /// </summary>
        [NonSerialized] 
        internal IAmpcorHandler ampcorHandler;
        /// <summary>
        /// ampcorgrouphandler
        /// </summary>
        [NonSerialized] 
        internal IAmpcorGroupHandler[] ampcorGroupHandler;
        /// <summary>
        /// mpadapterampcorhandler
        /// </summary>
        [NonSerialized] 
        internal IMPAdapterAmpcorHandler mpAdapterAmpcorHandler;

        /// <summary>
        /// averageNumber, averageCountNoLimit and averageState are stored as independent values
        /// with no limit enforced here.
        /// </summary>
        public int averageNumber;
        public int averageCountNoLimit;
        public bool averageState; 
        public double percentOverlap;
        public double stepSize;
        public bool autoAttenuation;  
        /// <summary>
        /// Start and stop pairs for the source amplitude and frequency. Nothing here checks that
        /// start does not exceed stop.
        /// </summary>
        public double sourceAmplitudeStart;
        public double sourceAmplitudeStop;
        public double sourceFrequencyStart;
        public double sourceFrequencyStop;
        public CompatibleSource selectedSource;
        public bool sourceState;
        /// <summary>
        /// "true" = produce a signal.
        /// </summary>
        public bool sourceRfOutput;
        public SourceTriggerSource sourceTrigType;
        /// <summary>
        /// For internal TG Sweep mode.
        /// </summary>
        public bool SweptTGState;
        public int internalTGBankLock;
        public bool internalTGTemperatureGainSwitch;
        /// <summary>
        /// Dwell time of programming new frequency.
        /// </summary>
        public double trackDelayTime;
      
        // Attributes to represent RF Preselector state in sweeppars.
        public RFPreselBandLock RFPresel_BandLock;
        /// <summary>
        /// This group of RF preselector fields mixes types from Agilent.SA.Types and
        /// Agilent.Physics.
        /// </summary>
        public Agilent.Physics.RFPresel_CalPathEnum RFPresel_CalPath;
        public double RFPresel_DDSFrequency;
        public double RFPresel_FilterTuningFrequency;
        public bool RFPreselStepMode;

        public bool IsAmpcorGroup;

        /// <summary>
        /// A plain counter stored with IsAmpcorGroup. It is not tied to the length of
        /// ampcorGroupHandler.
        /// </summary>
        public int AmpcorGroupCounter;

       
        #endregion

        #region MAC Handling for MAC Ejection
        /// <summary>
        /// Setter for integral group of input/output information that changes together under different conditions.
        /// </summary>
        public SAInputOutputSpec ioSettings;
        #endregion

        /// <summary>
        /// Returns the detector for a zero-based trace index: 0 gives detector1, 1 gives detector2,
        /// and every other value gives detector3, including 2, negative numbers and anything above
        /// 2. Out-of-range indexes therefore never throw.
        /// </summary>
        public Detector Detector(int traceNum)
        {
            switch (traceNum)
            {
                case 0:
                    return detector1;
                case 1:
                    return detector2;
                default:
                    return detector3;
            }
        }

        /// <summary>
        /// The LISN enums below set explicit values starting at 0, so their numeric codes stay
        /// fixed even if members are reordered.
        /// </summary>
        public enum LISNPEarth
        {
            GRO = 0,
            FLO = 1
        }

        public enum LISNTransceiverMode
        {
            Normal = 0,
            High_Z = 1
        }

        /// <summary>
        /// OFF is 0, so a zeroed value means no LISN type.
        /// </summary>
        public enum LISNType
        {
            OFF = 0,
            FOUR = 1,
            ESH2Z5 = 2,
            ENV216 = 3
        }

        public enum LISNUserPortDirection
        {
            Input = 0,
            Output = 1
        }

        /// <summary>
        /// OFF is 0, and N through L3 take 1 to 4.
        /// </summary>
        public enum UserPortLine
        {
            OFF = 0,
            N = 1,
            L1 = 2,
            L2 = 3,
            L3 = 4
        }
    }

        
}
