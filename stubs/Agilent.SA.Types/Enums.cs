// Stand-in for the enums of Agilent.SA.Types that the GPSA engine names: only the members it uses.
// Where the engine names one value in two spellings, both names carry the same value.
using System;

namespace Agilent.SA.Types
{
    public enum AcquisitionTech
    {
        ACQ_EmcSpec,
        ACQ_EmcTime,
        ACQ_TECH_FFT,
        ADVANCED_ANALOG_SWEPT,
        Analyzer,
        EMC,
        Emc = EMC,
        Fft,
        FFT = Fft,
        HIGH_BAND_FFT,
        IF_FFT,
        IF_FFT_TIME,
        MCP,
        Meter,
        NonSwept,
        Normal,
        POWER_ACQ_W_BUCKET,
        PowerAcq,
        RTSA,
        Sweep,
        SWEEP = Sweep,
        Swept,
        SweptSA,
        Tds,
        VECTOR_SWEEP,
        WbIf,
        ZERO_SPAN_TIME_CHANNEL_POWER,
    }

    public enum AnalogOutMode
    {
        Auto,
        Default,
        DemodAudio,
        LinearVideo,
        LogVideo,
        Off,
        ScreenVideo,
        TrkGen,
    }

    public enum AuxIFOutMode
    {
        ArbitraryIF,
        ConversionFactorIF,
        FastLogVideo,
        FullBwIF,
        IqBB,
        IqIF,
        NarrowbandIF,
        Off,
        SecondIF,
        Sweep,
        Trigger,
        WidebandIF,
    }

    public enum AverageType
    {
        Log,
        LogarithmicScale,
        LogPower,
        Power,
        PowerMagnitude,
        RMS,
        Rms = RMS,
        Voltage,
        VoltageScale,
        VoltageVideo,
    }

    public enum Deemphasis
    {
        DeemphasisTime1,
        DeemphasisTime2,
        DeemphasisTime3,
        DeemphasisTime4,
        NoDeemphasis,
    }

    public enum DemodType
    {
        AM,
        AMLog,
        FM,
        FMStereo,
        PM,
    }

    public enum Detector
    {
        Average,
        AVERage = Average,
        AVERAGE = Average,
        AVERAGE_DETECTOR,
        AverageLog,
        CAVERAGE,
        Center,
        CIS_E3000_DETECtOR_AVER,
        CIS_E3000_DETECtOR_CISSPR,
        CIS_E3000_DETECtOR_NEGPK,
        CIS_E3000_DETECtOR_POSPK,
        CIS_E3000_DETECtOR_QPEAK,
        CIS_E3000_DETECtOR_RMS,
        CIS_E3000_DETECtOR_SAMPL,
        CISPR_LOG_Average,
        CISPR_Peak,
        CisprAveragePower,
        CisprQuasiPeak,
        CisprRmsAverage,
        Emiaverage,
        EMIAverage = Emiaverage,
        EMIRMSAverage,
        EPEAK,
        FPA_3,
        LogP3p0,
        MaxPeak,
        MinPeak,
        Negative,
        NEGATIVE = Negative,
        NEGATIVE_PEAK_DETECtOR,
        NegativePeak,
        NegativePeakIF,
        NegativePeakVideo,
        NegPeak,
        NEGPEAK = NegPeak,
        None,
        Norm,
        Normal,
        NORMAL = Normal,
        NORMAL_DETECTOR,
        NormalIQ,
        NormalMax,
        NormalMin,
        NormalVideo,
        Off,
        Peak,
        Peak_3rd,
        Peak_5th,
        PeakNegative,
        PeakPositive,
        Positive,
        POSITIVE = Positive,
        POSITIVE_PEAK_DETECtOR,
        PositivePeak,
        PositivePeakVideo,
        PosPeak,
        POSPEAK = PosPeak,
        QPeak,
        QPEAK = QPeak,
        Quasi_Peak,
        QUASI_PEAK_DETECTOR,
        QuasiPeak,
        QuasiPeak2,
        QuasiPeakMilTimeConstant,
        QUICKNEG,
        Rms,
        RMS = Rms,
        RMS_AVERAGE_DETECTOR,
        RMSAverage,
        Sample,
        SAMPLE = Sample,
        SampleDetector,
        SampleTraceDet,
        Volts,
        VRMS,
    }

    public enum DigitalBusData
    {
        IQ,
    }

    public enum ExtRefLockBwType
    {
        Wide,
    }

    public enum ExternalSourceTrigger
    {
        External,
        Free,
        Line,
    }

    public enum FftIfGainUI
    {
        Low,
    }

    public enum FftWindow
    {
        BlackmanHarris,
        Cisper4,
        Flattop,
        Gaussian,
        Hamming,
        Hanning,
        Uniform,
    }

    public enum FmtMaskTrigCriteria
    {
        FMT_CRITERIA_ENTER,
        FMT_CRITERIA_ENTEREXIT,
        FMT_CRITERIA_EXIT,
        FMT_CRITERIA_INSIDE,
        FMT_CRITERIA_INSIDEOUTSIDE,
        FMT_CRITERIA_OUTSIDE,
    }

    public enum FmtTriggerMask
    {
        FMT_MASK_BOTH,
        FMT_MASK_MASK1,
        FMT_MASK_MASK2,
    }

    public enum GateControl
    {
        Edge,
        Level,
    }

    public enum GateDelayCompensation
    {
        Backwards,
        Off,
        On,
    }

    public enum GateMethod
    {
        FFT,
        LO,
        SWEPT,
    }

    public enum HPBPFilter
    {
        AWeighted,
        Hp20Hz,
        Hp300Hz,
        Hp50Hz,
        Off,
    }

    public enum ImageShiftMixingLockEnum
    {
        AlwaysOn,
        Auto,
        Off,
        On,
        RealImagFnorm,
        RealImagFshift,
        SignalIdentification,
    }

    public enum InputCoupling
    {
        AC,
        DC,
    }

    public enum LPFilter
    {
        Lp15kHz,
        Lp300Hz,
        Lp300kHz,
        Lp30kHz,
        Lp3kHz,
        Lp80kHz,
        Off,
    }

    public enum LegacyEmulationMode
    {
        None,
    }

    public enum LegacyTraceMathMode
    {
        AminusB,
        AminusB_DL,
        NORM,
        Normalize,
    }

    public enum LowHigh
    {
        Low,
    }

    public enum MPAdapterRfCorrectionPort
    {
        RFIO0PathAndPower,
        RFIO1PathAndPower,
        RFIO2PathAndPower,
        RFIO3PathAndPower,
        RFIO4PathAndPower,
        RFIO5PathAndPower,
        RFIO6PathAndPower,
        RFIO7PathAndPower,
    }

    public enum ManualAutoOff
    {
        Auto,
        Manual,
        Off,
    }

    public enum MultiportAdapterInputPort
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
        RF0,
        RF1,
        RF2,
        RF3,
        RF4,
        RF5,
        RF6,
        RF7,
    }

    public enum OnOffAuto
    {
        Auto,
        Default,
        Off,
        On,
    }

    public enum OnOffHighAuto
    {
        Auto,
        High,
        Off,
        On,
    }

    public enum PNOMappingTable
    {
        Normal,
        Spectrum,
    }

    public enum PeriodTrigSyncSource
    {
        Accessory,
        AccessoryInternal,
        External,
        ExternalRear,
        Line,
        Off,
        PXI,
    }

    public enum PhaseNoiseOpt
    {
        Medium,
        Opt1,
        Opt2,
    }

    public enum PreampBand
    {
        None,
    }

    public enum RFPreselBandLock
    {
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
        Band24,
        Band3,
        Band4,
        Band5,
        Band6,
        Band7,
        Band8,
        Band9,
        BandA_070_030,
        BandA_1062_605,
        BandA_150_070,
        BandA_2000_1062,
        BandA_295_150,
        BandA_3600_2000,
        BandA_605_295,
        BandB_100_015,
        BandCD_034_024,
        BandCD_040_020,
        BandCD_044_017,
        BandCD_046_014,
        BandCD_048_011,
        BandCD_050_008,
        BandCD_053_005,
        BandCD_057_002,
        BandCD_059_001,
        Direct,
        NotCovered,
        OFF,
    }

    public enum RFSignalInput
    {
        Calibrator,
        Direct,
        ExternalMixer,
        ExternalMixing,
        ExtMixer,
        InputOff,
        InputOne,
        LowBand,
        LowHigh,
        Main,
        Opt2,
        Preselector,
        RFInput,
    }

    public enum RbwFilterBw
    {
        _3_0dB,
        _6dB,
        F1_0,
        PCT99,
    }

    public enum ReferenceOscillator
    {
        EXTERNAL,
        EXTERNAL_AUTO,
        EXTERNAL_REAR_SIDE,
        INTERNAL,
    }

    public enum RfBurstTriggerBandwidth
    {
        Bw100MHz,
        Narrow,
        Narrowband,
        NORM,
        WideBW,
    }

    public enum RfBurstTriggerLevelType
    {
        Auto,
        FullScale,
        Relative,
    }

    public enum RfCorrectionPort
    {
        None,
        RFIO1,
        RFIO2,
        RFIO3,
        RFIO4,
        RFIOFD,
        RFIOHD,
    }

    public enum RfCorrectionRFIODevice
    {
        Default,
        None,
        NotConnected,
    }

    public enum RfInputPort
    {
        Frequency2,
        Input1,
        Input2,
        Input3,
        Input4,
        Input5,
        Input50Ohm,
        Input6,
        Input7,
        None,
        One,
        Port2,
        RFIN_A,
        RFIN_B,
        RFIN_Baseband,
        RFIN_C,
        RFIN_E,
        RFIN_ExternalBaseband,
        RFIN_F,
        RFIN_G,
        RFIN_H,
        RFIN_I,
        RFIN_J,
        RFIN_MixingInput,
        RFIN_Mixint,
        RFIN_PhaseNoiseOneSixty,
        RFIN_PmPlus,
        RFIN_PulseClean,
        RFIN_RF,
        Standard,
    }

    public enum RfPreselCalibratorType
    {
        CombGenerator,
        ToneGenerator,
    }

    public enum RtsaBWType
    {
        Bnum1024,
        Bnum128,
        Bnum256,
        Bnum32,
        Bnum512,
        Bnum64,
    }

    public enum RtsaFilterType
    {
        BlackmanHarris,
        Flattop,
        Gaussian,
        Hamming,
        Hanning,
        Uniform,
    }

    public enum SWPreselectionEnum
    {
        FBANK,
        SPECTRUM,
    }

    public enum ScaleType
    {
        LINEAR,
        Linear = LINEAR,
        LOG,
        Logarithmic,
    }

    public enum ScpiDiagCategories
    {
        PowerAcq,
        Sweep,
    }

    public enum Slope
    {
        NEGatvie,
        Positive,
    }

    public enum StoredGramType
    {
        Powergram,
        RtPowergram,
        RtSpectrogram,
        Spectrogram,
    }

    public enum SwpTimeAutoRule
    {
        Accuracy,
        Accy,
        Normal,
        Stimulus,
        SweepTimeAccuracy,
        User,
    }

    public enum SwpTypeAutoRule
    {
        Fastest,
        Minimize,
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

    public enum TimeQualifiedCriteria
    {
        ENTER,
        ENTEREXIT,
        EXIT,
        INSIDE,
        OUTSIDE,
    }

    public enum TraceType
    {
        Average,
        Clear,
        ClearWrite,
        Max,
        Maximum,
        Min,
        Minimum,
        Normal,
        Positive,
        Sample,
    }

    public enum Trig2OutMode
    {
        GPIB,
        MeasTrig,
        Measurement,
        MPTBAlarm,
        Off,
    }

    public enum TrigOutMode
    {
        EnableInhibit,
        External,
        FftSwpDone,
        Frequency,
        Gate,
        GPIB,
        Measurement,
        Measuring,
        Metsweep,
        Missed,
        Off,
        RES,
        RfBDyna,
        RfBStat,
        RfBurstWbif,
        Sweep,
        Sync,
        Video,
    }

    public enum TriggerSource
    {
        AccessoryPortExternal,
        AccessoryPortInternal,
        AudioTrigger,
        BasebandIQ,
        EDGE,
        External,
        ExternalRear,
        Immediate,
        Internal,
        Line,
        MASK,
        Periodic,
        PXI,
        RfBurst,
        SingleManual,
        SWGATE,
        TV,
        Video,
        WBIF,
    }
}
