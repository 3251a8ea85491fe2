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

    public enum CopyFromSystemOnSetupType
    {
        EmbedInData,
        GetOnPreset,
        Sweep,
        YES,
    }

    public enum DetectorMode
    {
        Average,
        CAVERAGE,
        EMA,
        MaxPeak,
        MinMaxSignal,
        Negative,
        NegativePeak,
        Norm,
        Normal,
        Peak,
        Pit,
        Point,
        Positive,
        PosPeak,
        QP,
        Quasi,
        QUICKNEG,
        RMS,
        Rosen,
        RosenfellSample,
        Sample,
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

    public enum GateMethod
    {
        Fft,
        LO,
        Lo = LO,
        OFF,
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
    }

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
