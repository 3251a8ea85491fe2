// Stand-in for the enums of Agilent.Physics that the GPSA engine names: only the members it uses.
// Where the engine names one value in two spellings, both names carry the same value.
using System;

namespace Agilent.Physics
{
    public enum ADCDitherMode
    {
        DitherOff,
        DitherOn,
        SmartDither,
    }

    public enum AnalogOutType
    {
        DemodAudio,
        LinearVideo,
        LogVideo,
        Off,
        ScreenVideo,
    }

    public enum AutoManual
    {
        AUTO,
        Manual,
        MANUAL = Manual,
    }

    public enum AutoSweepTimeRule
    {
        Auto,
        Computed,
        DisableChirp,
        EnableChirp,
        ManualOrAuto,
        None,
    }

    public enum AuxIFOutType
    {
        ArbitraryIF,
        FastLogVideo,
        NarrowbandIF,
        Off,
        SecondIF,
        WidebandIF,
    }

    /// <summary>When a measurement takes over the system's input/output settings. YES is 0: SweepEngine.Setup
    /// reads the default as "copy on every setup" (its comment: "0, True for backwards compat").</summary>
    public enum CopyFromSystemOnSetupType
    {
        YES,
        EmbedInData,
        GetOnPreset,
        Sweep,
    }

    /// <summary>
    /// Bucket detectors. PhysicsTypeRules.ToPhysics(Detector) produces PosPeak, NegativePeak, Quasi, Norm and
    /// CAVERAGE; RtsaBucketProvider switches on Peak and Pit, FftAutoSweepTimeRules indexes and compares MaxPeak,
    /// QP, Normal and EMA: those names are the same detectors. Values stay below the member count, since
    /// FftAutoSweepTimeRules sizes arrays by Enum.GetValues and indexes them by value.
    /// </summary>
    public enum DetectorMode
    {
        Average,
        CAVERAGE,
        MinMaxSignal,
        Negative,
        NegativePeak,
        Norm,
        Point,
        Positive,
        PosPeak,
        Quasi,
        QUICKNEG,
        RMS,
        Rosen,
        RosenfellSample,
        Sample,
        EMA = CAVERAGE,
        MaxPeak = PosPeak,
        Normal = Norm,
        Peak = PosPeak,
        Pit = NegativePeak,
        QP = Quasi,
    }

    public enum EMIDetector
    {
        HUM,
        NoFilter,
        Norm,
        QuickNeg,
        QuickPos,
        Sample,
    }

    public enum ExternalReferenceLockBWType
    {
        Narrow,
        Wide,
    }

    public enum ExternalSignalInput
    {
        PortA,
        PortB,
        PortC,
        PortD,
        PortE,
        PortF,
        PortG,
        PortH,
        PortNone,
    }

    public enum FreqConversionMode
    {
        FoBlank,
        FoRf,
    }

    public enum FrequencyReferenceType
    {
        External,
        ExternalAuto,
        ExternalRear,
        Internal,
    }

    public enum GateCompensationMode
    {
        Backwards,
        Off,
        On,
    }

    public enum GateHoldOffMode
    {
        Auto,
        Manual,
    }

    /// <summary>SweepTimeRule produces OFF for "gate off"; FftAutoSweepTimeRules tests gateMethod != None.</summary>
    public enum GateMethod
    {
        Fft,
        LO,
        Lo = LO,
        OFF,
        None = OFF,
    }

    public enum GateSlope
    {
        Negative,
        Positive,
    }

    public enum GateSource
    {
        AccessoryPortExternal,
        AccessoryPortInternal,
        External,
        ExternalEdge,
        ExternalFront,
        ExternalRear,
        FromIFPath,
        GateOff,
        Line,
        LineTrigger,
        None,
        Periodic,
        PxiLine0,
        PxiLine1,
        PxiLine2,
        PxiLine3,
        PxiLine4,
        PxiLine5,
        PxiLine6,
        PxiLine7,
        TriggerSource,
        WBTriggerSource,
    }

    public enum GateType
    {
        Edge,
        Level,
    }

    public enum IFTypes
    {
        AuxWBDIF,
        Complex,
        DIFA,
        DIFB,
        Digitized,
        DirectConversion,
        DirectIF,
        DualDown,
        Fft16k,
        HighIF,
        IF_300Hz4MHz,
        LowIF,
        Separate,
        Standard,
        Triple,
        Type32k,
        WBDIF,
        WideBand,
        ZeroIF,
    }

    public enum InformationType
    {
        Error,
        Informative,
    }

    public enum LISNUserPortDirection
    {
        Output,
    }

    public enum LOMode
    {
        Auto_NoCertify,
        Balanced,
        FastTuning,
        FullRangeLO,
        Harmonic,
        L1dbDownLO,
        Legacy,
        Low,
        LowNoise,
        LOWPN,
        MinNoiseLO,
        Optimized,
        PhaseNoiseHigh,
        PhaseNoiseMaximum,
        PhaseNoiseMedium,
        PhaseNoiseMediumPrefSpur,
        PreMixer,
        PreMixerBias,
        Swept,
        Wideband,
    }

    public enum LOTechnology
    {
        ContinuosRamp,
        Preselected,
        SYTH,
        YIG,
    }

    public enum OnOff
    {
        On,
        ON = On,
    }

    public enum ParkLOMode
    {
        None,
    }

    /// <summary>Frame-trigger sync sources; the members after PxiLine7 are named (unqualified) on request settings
    /// in files that also import Agilent.SA.Types (BucketProvider, SweptBucketProvider, SteppedBucketProvider, ...).</summary>
    public enum PeriodTrigSyncSource
    {
        Accessory,
        AccessoryInternal,
        External,
        ExternalRear,
        Line,
        Off,
        PxiLine0,
        PxiLine1,
        PxiLine2,
        PxiLine3,
        PxiLine4,
        PxiLine5,
        PxiLine6,
        PxiLine7,
        ExternSync,
        ExternSync100M,
        IFOverload,
        PreselOverload,
        RFBurst,
        RfBurstNarrowband,
        RfBurstTrigger,
        TriggerSource,
        TriggerSourceTimeOut,
        WBTriggerSource,
    }

    /// <summary>The stage of a physics acquisition that an instrument-event recording notes.</summary>
    public enum PhysicsState
    {
        AcqBuffer,
        Completed,
        Configure,
        NewData,
        Running,
        Setup,
    }

    public enum PowerDetectorType
    {
        LowPass,
        Normal,
    }

    public enum PowerMeasurementMethod
    {
        Normal,
    }

    public enum PowerMeasurementMethodType
    {
        None,
    }

    public enum PowerResolutionBandwidthMode
    {
        Normal,
    }

    public enum PreAmpMode
    {
        None,
    }

    public enum RBWType
    {
        FFT,
        Flattop,
        FlatTop = Flattop,
        Gauss,
        Gaussian,
        Gaussian5Stage,
        Impulse,
    }

    public enum RFPresel_BandLockEnum
    {
        Band0,
        Band1,
        Band10,
        Band11,
        Band12,
        Band13,
        Band14,
        Band15,
        Band16,
        Band17,
        Band18,
        Band19,
        Band2,
        Band20,
        Band21,
        Band22,
        Band23,
        Band3,
        Band4,
        Band5,
        Band6,
        Band7,
        Band8,
        Band9,
        None,
    }

    public enum RFPresel_CalPathEnum
    {
        AnalyzerInput,
        Comb,
        None,
        Tone,
    }

    public enum ServiceLoModeType
    {
        Auto,
        Auto_NoCertify,
        Balanced,
        FastTuning,
        Legacy,
        LowNoise,
        Optimized,
        PhaseNoiseHigh,
        PhaseNoiseMaximum,
        PhaseNoiseMedium,
        PhaseNoiseMediumPrefSpur,
        Wideband,
    }

    public enum SignalInput
    {
        A,
        B,
        Baseband,
        F,
        G,
        H,
        HalfDuplexRFIOFront,
        HalfDuplexRFIORear,
        I,
        InputOneSixty,
        Loopback,
        LoopbackRfIn,
        LowBand,
        LowHigh,
        Main,
        Mixing,
        PhaseNoiseOneSixty,
        PmPlus,
        Presel,
        PulseClean,
        Rf,
        Tg,
    }

    public enum SignalPathOptimizationMode
    {
        FFTAnalysis,
        SweptSAFrontend,
    }

    public enum SourceTriggerSource
    {
        External,
        Free,
        Line,
    }

    public enum SyncConfig
    {
        ExternalSync,
        InternalSync,
        None,
    }

    public enum SyncRouteGroup
    {
        Master1_PXIeChassis1,
        Master2_Slave1,
        None,
    }

    public enum TVTriggerField
    {
        Entire,
        Even,
        Odd,
    }

    public enum TVTriggerStandard
    {
        Hdtv1080,
        Hdtv720,
        NtscJapan,
        NtscM,
        PalBGHI,
        PalM,
        PalN,
        PalNCombination,
        SecamL,
    }

    public enum TriggerOutPolarity
    {
        Negative,
        Positive,
    }

    public enum TriggerOutType
    {
        EnableInhibit,
        External,
        FMT,
        Gate,
        GPIB,
        Measurement,
        Measuring,
        Metsweep,
        Missed,
        MPTBAlarm,
        Off,
        RfBDyna,
        RfBStat,
        RfBurstWBandIF,
        Sweep,
        Synch,
        Video,
    }

    public enum TriggerSlope
    {
        Negative,
        Positive,
    }

    /// <summary>Trigger sources; the members after WideBandIF are named (unqualified) on request settings in files
    /// that also import Agilent.SA.Types (SweptBucketProvider, PowerAcquisitionBucketProvider, FftBucketProvider).</summary>
    public enum TriggerSource
    {
        AccessoryPortExternal,
        AccessoryPortInternal,
        AudioTrigger,
        BasebandIQ,
        BusTrigger7,
        External1,
        ExternalFront,
        ExternalRear,
        FreeRun,
        FrequencyMask,
        FromIFPath,
        IF,
        Immediate,
        Internal,
        Line,
        Periodic,
        PxiLine0,
        PxiLine1,
        PxiLine2,
        PxiLine3,
        PxiLine4,
        PxiLine5,
        PxiLine6,
        PxiLine7,
        RfBurst,
        RfBurstWideband,
        StreamingMarker1,
        TriggerSourcePeriodicTimer,
        TriggerSourcePeriodTimerContiguous,
        TriggerSourceSync,
        TriggerSourceTimeQualifiedRFBurst,
        TriggerSourceVideoDownconverter,
        TV,
        Video,
        WideBandIF,
        Level,
        LevelFullScale,
        RfBurstTriggerSource,
        SignalAnalyzer,
        WBTriggerSource,
    }

    public enum TriggerTimeQualificationCriteria
    {
        Enter,
        Enter_Exit,
        Exit,
        Inside,
        Outside,
    }

    public enum VBWAverageType
    {
        LinVbw,
        LogN,
        LogVbw,
    }

    public enum VideoGateMethod
    {
        None,
    }
}
