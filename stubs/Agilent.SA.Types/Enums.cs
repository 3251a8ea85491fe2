// Stand-in for the UI-level setting enums of Agilent.SA.Types that the GPSA engine names: only the members it uses.
// Where one file of the engine produces a value under one name and another file compares or switches on another
// name for the same thing, both names carry the same value (aliases are listed after the distinct members, each
// with the place that needs it). The member a default-constructed setting should hold comes first (value 0), so a
// setting nobody wrote still converts to physics.
using System;

namespace Agilent.SA.Types
{
    /// <summary>
    /// How a sweep is acquired. The engine names each technique several ways (the sweep engine stores Swept,
    /// IF_FFT, IF_FFT_TIME...; the rules, providers and trace code report or test Sweep, Fft, Tds, Meter...):
    /// the names of one technique share its value. Swept is 0, the technique of a trace nobody set.
    /// </summary>
    public enum AcquisitionTech
    {
        Swept,
        SWEEP = Swept,
        Sweep = Swept,
        SweptSA = Swept,
        Normal = Swept,
        IF_FFT,
        Fft = IF_FFT,
        FFT = IF_FFT,
        ACQ_TECH_FFT = IF_FFT,
        IF_FFT_TIME,
        Tds = IF_FFT_TIME,
        EMC = IF_FFT_TIME,
        ACQ_EmcTime = IF_FFT_TIME,
        Meter,
        Emc = Meter,
        ACQ_EmcSpec = Meter,
        PowerAcq,
        NonSwept = PowerAcq,
        POWER_ACQ_W_BUCKET,
        MCP,
        RTSA,
        WbIf,
        Analyzer,
        VECTOR_SWEEP,
        ZERO_SPAN_TIME_CHANNEL_POWER,
        HIGH_BAND_FFT,
        ADVANCED_ANALOG_SWEPT,
    }

    public enum AnalogOutMode
    {
        Off,
        Auto,
        Default,
        DemodAudio,
        LinearVideo,
        LogVideo,
        ScreenVideo,
        TrkGen,
    }

    public enum AuxIFOutMode
    {
        Off,
        ArbitraryIF,
        ConversionFactorIF,
        FastLogVideo,
        FullBwIF,
        IqBB,
        IqIF,
        NarrowbandIF,
        SecondIF,
        Sweep,
        Trigger,
        WidebandIF,
    }

    /// <summary>VBW/averaging scale: log-power (video), power (RMS) or voltage.</summary>
    public enum AverageType
    {
        Log,
        Power,
        Voltage,
        VoltageVideo,

        // AutoPeakCriteria.AvgTypeSigma (AutoPeakCriteria.cs:210-216) switches on Power/LogarithmicScale/VoltageScale
        // and throws otherwise; the setting it gets is the VbwAvgType the rest of the engine writes as Log/Power/Voltage.
        LogarithmicScale = Log,
        VoltageScale = Voltage,
        // FftInterpolator (FftInterpolator.cs:422-438, 500-503): Rms averages 10^(x/10) (power), LogPower 10^(x/20)
        // (voltage), PowerMagnitude the dB values unchanged (log).
        Rms = Power,
        LogPower = Voltage,
        PowerMagnitude = Log,
        // SweepEngine.cs:749 sets RMS for the EMI noise parameters; NoiseCorrections.cs:444 handles it as Power
        // ("This path is used for Normal detector RMS average").
        RMS = Power,
    }

    public enum Deemphasis
    {
        NoDeemphasis,
        DeemphasisTime1,
        DeemphasisTime2,
        DeemphasisTime3,
        DeemphasisTime4,
    }

    public enum DemodType
    {
        AM,
        AMLog,
        FM,
        FMStereo,
        PM,
    }

    /// <summary>
    /// Trace detector. The eight detectors the engine computes come first (Normal is the default); the names other files
    /// use for them are aliases at the end. Values are dense from 0 because SweepTimeRule sizes its error tables with
    /// Enum.GetValues(typeof(Detector)).Length and indexes them with (int)detector.
    /// </summary>
    public enum Detector
    {
        Normal,
        Average,
        Peak,
        Sample,
        NegPeak,
        QPeak,
        EMIAverage,
        RMSAverage,

        None,
        Off,
        POSPEAK,
        NEGPEAK,
        EPEAK,
        VRMS,
        QUICKNEG,
        QuasiPeak2,
        QuasiPeakMilTimeConstant,
        NormalMax,
        NormalMin,
        LogP3p0,
        CISPR_Peak,
        Peak_3rd,
        Peak_5th,
        FPA_3,
        NegativePeakIF,
        CIS_E3000_DETECtOR_QPEAK,
        POSITIVE_PEAK_DETECtOR,
        NEGATIVE_PEAK_DETECtOR,
        QUASI_PEAK_DETECTOR,
        RMS_AVERAGE_DETECTOR,

        // Normal: PhysicsTypeRules.ToPhysics/ToPhysicsEMI (NORMAL), FftInterpolator/FftPeakFix (Norm),
        // AutoPeakCriteria.AutoExcursion (NormalVideo), NoiseCorrections.TraceTypeForDetector (NORMAL_DETECTOR).
        NORMAL = Normal,
        Norm = Normal,
        NormalVideo = Normal,
        NORMAL_DETECTOR = Normal,
        // Average: ToPhysics (AVERAGE), FftDirective.cs:676 (AVERage), ZoomSearch.cs:50 sets AverageLog for its zoom
        // sweeps, SteppedBucketProvider.cs:304 looks for Center where SweptBucketProvider.cs:569 looks for Average,
        // TraceTypeForDetector (AVERAGE_DETECTOR).
        AVERAGE = Average,
        AVERage = Average,
        AverageLog = Average,
        Center = Average,
        AVERAGE_DETECTOR = Average,
        // Peak: SweepEngine.cs:151 sets Positive as the default detector, ToPhysics/ToPhysicsEMI (POSITIVE),
        // FftSweepProcessor/FftBleedthru/RtsaBucketMerge (PosPeak), FftInterpolator/FftPeakFix (PositivePeak),
        // GpsaSim (PeakPositive), DetectorRule (MaxPeak), AutoPeakCriteria.cs:275 sets PositivePeakVideo for
        // BandNoise.CalcCorrection, which switches on Peak; NoiseCorrections KDet/TraceTypeForDetector (..._POSPK).
        POSITIVE = Peak,
        Positive = Peak,
        PosPeak = Peak,
        PositivePeak = Peak,
        PeakPositive = Peak,
        PositivePeakVideo = Peak,
        MaxPeak = Peak,
        CIS_E3000_DETECtOR_POSPK = Peak,
        // Sample: ToPhysics (SAMPLE), GpsaSim (SampleDetector), AutoPeakCriteria (SampleTraceDet), NoiseCorrections
        // (..._SAMPL).
        SAMPLE = Sample,
        SampleDetector = Sample,
        SampleTraceDet = Sample,
        CIS_E3000_DETECtOR_SAMPL = Sample,
        // Negative peak: SweptBucketProvider.cs:587 (Negative, the alternate EMI trace) where SteppedBucketProvider.cs:323
        // looks for NormalIQ, ToPhysics/ToPhysicsEMI (NEGATIVE), FftInterpolator (NegativePeak), GpsaSim (PeakNegative),
        // DetectorRule (MinPeak), AutoPeakCriteria.cs:277 sets NegativePeakVideo for BandNoise (NegPeak),
        // NoiseCorrections (..._NEGPK).
        NEGATIVE = NegPeak,
        Negative = NegPeak,
        NegativePeak = NegPeak,
        PeakNegative = NegPeak,
        NegativePeakVideo = NegPeak,
        MinPeak = NegPeak,
        NormalIQ = NegPeak,
        CIS_E3000_DETECtOR_NEGPK = NegPeak,
        // Quasi-peak: ToPhysics (QPEAK), CISPRRules/BandNoise/DetectorRule (QuasiPeak), AutoPeakCriteria (Quasi_Peak),
        // GpsaSim (CisprQuasiPeak), NoiseCorrections.cs:368-370 runs the "QPeak NFE" for ..._CISSPR.
        QPEAK = QPeak,
        QuasiPeak = QPeak,
        Quasi_Peak = QPeak,
        CisprQuasiPeak = QPeak,
        CIS_E3000_DETECtOR_CISSPR = QPeak,
        // CISPR (EMI) average: BandNoise (Emiaverage), ToPhysics (CAVERAGE), GpsaSim (CisprAveragePower),
        // AutoPeakCriteria (CISPR_LOG_Average, its only CISPR-average case), NoiseCorrections (..._AVER).
        Emiaverage = EMIAverage,
        CAVERAGE = EMIAverage,
        CisprAveragePower = EMIAverage,
        CISPR_LOG_Average = EMIAverage,
        CIS_E3000_DETECtOR_AVER = EMIAverage,
        // RMS average: SweptBucketProvider.cs:578 (RMSAverage) where SteppedBucketProvider.cs:314 looks for Volts,
        // DetectorRule/BandNoise (Rms), ToPhysics (RMS), SweepTimeRule (EMIRMSAverage), GpsaSim (CisprRmsAverage),
        // NoiseCorrections.cs:377 (..._RMS, linear compensation).
        Rms = RMSAverage,
        RMS = RMSAverage,
        EMIRMSAverage = RMSAverage,
        CisprRmsAverage = RMSAverage,
        Volts = RMSAverage,
        CIS_E3000_DETECtOR_RMS = RMSAverage,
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
        Free,
        Line,
        External,
    }

    public enum FftIfGainUI
    {
        Low,
    }

    public enum FftWindow
    {
        Gaussian,
        Flattop,
        Uniform,
        Hanning,
        Hamming,
        Cisper4,
        BlackmanHarris,
    }

    public enum FmtMaskTrigCriteria
    {
        FMT_CRITERIA_ENTER,
        FMT_CRITERIA_EXIT,
        FMT_CRITERIA_ENTEREXIT,
        FMT_CRITERIA_INSIDE,
        FMT_CRITERIA_OUTSIDE,
        FMT_CRITERIA_INSIDEOUTSIDE,
    }

    public enum FmtTriggerMask
    {
        FMT_MASK_MASK1,
        FMT_MASK_MASK2,
        FMT_MASK_BOTH,
    }

    public enum GateControl
    {
        Edge,
        Level,
    }

    public enum GateDelayCompensation
    {
        Off,
        On,
        Backwards,
    }

    public enum GateMethod
    {
        LO,
        FFT,
        SWEPT,

        // ZoomSearch.cs:158 passes GateMethod.Normal (gate off) to SweepTimeRule.CalcSweptAcqSweepTime, where
        // SweepTimeRule.cs:443 passes LO in the same call with the gate off.
        Normal = LO,
    }

    public enum HPBPFilter
    {
        Off,
        Hp20Hz,
        Hp50Hz,
        Hp300Hz,
        AWeighted,
    }

    public enum ImageShiftMixingLockEnum
    {
        Off,
        On,
        AlwaysOn,
        Auto,
        RealImagFnorm,
        RealImagFshift,

        // The alternate-mixing (signal identification) pass: SweptBucketProvider.cs:648/860 test SignalIdentification
        // where SteppedBucketProvider.cs:496 tests Auto, in the same copy-or-combine decision.
        SignalIdentification = Auto,
    }

    public enum InputCoupling
    {
        AC,
        DC,
    }

    public enum LPFilter
    {
        Off,
        Lp300Hz,
        Lp3kHz,
        Lp15kHz,
        Lp30kHz,
        Lp80kHz,
        Lp300kHz,
    }

    /// <summary>
    /// The analyzer a legacy remote language emulates. LegacyTraces.cs reads the model number from characters 2..5
    /// of the name: models up to 8565 and later ones do trace math differently.
    /// </summary>
    public enum LegacyEmulationMode
    {
        None,
        HP8560E,
    }

    public enum LegacyTraceMathMode
    {
        NORM,
        AminusB,
        AminusB_DL,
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
        Off,
        Auto,
        Manual,
    }

    /// <summary>Input port of the multiport adapter.</summary>
    public enum MultiportAdapterInputPort
    {
        PortNone,
        PortA,
        PortB,
        PortC,
        PortD,
        PortE,
        PortF,
        PortG,
        PortH,

        // The correction of a multiport-adapter port (MPAdapterAmpcor.cs:33, 441-464) names the eight adapter inputs RF0..RF7;
        // the sweep converts the same setting to physics by PortA..PortH (PhysicsTypeRules.ToPhysics, :497-513).
        RF0 = PortA,
        RF1 = PortB,
        RF2 = PortC,
        RF3 = PortD,
        RF4 = PortE,
        RF5 = PortF,
        RF6 = PortG,
        RF7 = PortH,
    }

    public enum OnOffAuto
    {
        Off,
        On,
        Auto,

        // YtfLowNoise: SweepParms.cs:41 sets Auto and FftBucketProvider.cs:997 tests Auto; SweptBucketProvider.cs:489
        // tests Default for the same automatic choice.
        Default = Auto,
    }

    public enum OnOffHighAuto
    {
        Off,
        On,
        High,
        Auto,
    }

    public enum PNOMappingTable
    {
        Normal,
        Spectrum,
    }

    public enum PeriodTrigSyncSource
    {
        Off,
        External,
        ExternalRear,
        Line,
        Accessory,
        AccessoryInternal,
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
        OFF,
        Band1,
        Band2,
        Band3,
        Band4,
        Band5,
        Band6,
        Band7,
        Band8,
        Band9,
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
        Band20,
        Band21,
        Band22,
        Band23,
        Band24,
        BandA_070_030,
        BandA_150_070,
        BandA_295_150,
        BandA_605_295,
        BandA_1062_605,
        BandA_2000_1062,
        BandA_3600_2000,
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
    }

    /// <summary>Signal path of the RF input.</summary>
    public enum RFSignalInput
    {
        Main,
        LowBand,
        LowHigh,
        Preselector,
        Opt2,
        Calibrator,
        InputOff,
        ExternalMixing,

        // The main RF input: PhysicsTypeRules.ToPhysics (:398) knows it as Main; SweepTimeRule.cs:193/378 passes RFInput
        // to it by default. SweptBucketProvider.cs:306 (RFInput), FftBucketProvider.cs:832 (InputOne) and FreqCount.cs:159
        // (Direct) make the same test before setting the second input's attenuation.
        RFInput = Main,
        InputOne = Main,
        Direct = Main,
        // External mixer: SweepParms.cs:386/1771 (ExternalMixing), SweepTimeRule.cs:959 (ExtMixer),
        // FftBucketProviderEmcTime.cs:526 (ExternalMixer).
        ExtMixer = ExternalMixing,
        ExternalMixer = ExternalMixing,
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
        INTERNAL,
        EXTERNAL,
        EXTERNAL_REAR_SIDE,
        EXTERNAL_AUTO,
    }

    public enum RfBurstTriggerBandwidth
    {
        NORM,
        Narrow,
        WideBW,
        Bw100MHz,

        // FftBucketProvider.cs:887/987 test Narrow where SteppedBucketProvider.cs:236 tests Narrowband, each switching
        // the frame-trigger sync to its narrowband variant.
        Narrowband = Narrow,
    }

    public enum RfBurstTriggerLevelType
    {
        Auto,
        Relative,
        FullScale,
    }

    public enum RfCorrectionPort
    {
        None,
        RFIO1,
        RFIO2,
        RFIO3,
        RFIO4,
        RFIOHD,
        RFIOFD,
    }

    public enum RfCorrectionRFIODevice
    {
        Default,
        None,
        NotConnected,
    }

    /// <summary>RF input connector.</summary>
    public enum RfInputPort
    {
        RFIN_RF,
        None,
        Port2,
        RFIN_Baseband,
        RFIN_Mixint,
        RFIN_PmPlus,
        RFIN_PulseClean,
        RFIN_PhaseNoiseOneSixty,
        RFIN_ExternalBaseband,
        RFIN_MixingInput,
        RFIN_A,
        RFIN_B,
        RFIN_C,
        RFIN_E,
        RFIN_F,
        RFIN_G,
        RFIN_H,
        RFIN_I,
        RFIN_J,
        Input2,
        Input3,
        Input4,
        Input5,
        Input6,
        Input7,

        // The standard RF input: PhysicsTypeRules.ToPhysics (:407) tests RFIN_RF; SweepTimeRule.cs:194/379 passes
        // Standard to it by default; the corrections apply on the plain RF input as Input1 (Ampcor.cs:389) and
        // Input50Ohm (MPAdapterAmpcor.cs:31, 441).
        Standard = RFIN_RF,
        Input1 = RFIN_RF,
        Input50Ohm = RFIN_RF,
        // The second RF input, before setting its attenuation: SweptBucketProvider.cs:306 (Port2),
        // FftBucketProvider.cs:833 (One), FreqCount.cs:159 (Frequency2).
        One = Port2,
        Frequency2 = Port2,
    }

    public enum RfPreselCalibratorType
    {
        CombGenerator,
        ToneGenerator,
    }

    public enum RtsaBWType
    {
        Bnum1024,
        Bnum512,
        Bnum256,
        Bnum128,
        Bnum64,
        Bnum32,
    }

    public enum RtsaFilterType
    {
        Gaussian,
        Flattop,
        Uniform,
        Hanning,
        Hamming,
        BlackmanHarris,
    }

    public enum SWPreselectionEnum
    {
        FBANK,
        SPECTRUM,
    }

    public enum ScaleType
    {
        Linear,
        Logarithmic,

        // SweepEngine.cs:1007 writes LINEAR into the trace metadata, BaseMathTransformer.cs:206/235 test Linear;
        // SweptBucketProvider.cs:331 writes Logarithmic, LegacyTraces tests LOG.
        LINEAR = Linear,
        LOG = Logarithmic,
    }

    public enum ScpiDiagCategories
    {
        Sweep,
        PowerAcq,
    }

    public enum Slope
    {
        Positive,
        NEGatvie,
    }

    public enum StoredGramType
    {
        Spectrogram,
        Powergram,
        RtSpectrogram,
        RtPowergram,
    }

    public enum SwpTimeAutoRule
    {
        Normal,
        Accuracy,
        Stimulus,
        User,

        // ZoomSearch.cs:51 sets Accy into SweepParms.SweepTimeRule; SweptBucketProvider.cs:343 tests Accuracy and
        // SteppedBucketProvider.cs:191 tests SweepTimeAccuracy on the same setting.
        Accy = Accuracy,
        SweepTimeAccuracy = Accuracy,
    }

    public enum SwpTypeAutoRule
    {
        Fastest,
        Minimize,
    }

    public enum TVTriggerField
    {
        Entire,
        Odd,
        Even,
    }

    public enum TVTriggerStandard
    {
        NtscM,
        NtscJapan,
        PalM,
        PalN,
        PalNCombination,
        PalBGHI,
        SecamL,
        Hdtv720,
        Hdtv1080,
    }

    public enum TimeQualifiedCriteria
    {
        ENTER,
        EXIT,
        ENTEREXIT,
        INSIDE,
        OUTSIDE,
    }

    /// <summary>Trace write mode.</summary>
    public enum TraceType
    {
        ClearWrite,
        Average,
        Max,
        Min,
        Normal,
        Positive,
        Sample,

        // NoiseCorrections.TraceTypeForDetector (NoiseCorrections.cs:1257-1279) returns Max/Min as the write mode that
        // AutoPeakCriteria.DenomCalc (AutoPeakCriteria.cs:251-255) tests as Maximum/Minimum.
        Maximum = Max,
        Minimum = Min,
        // RtsaBucketProvider.cs:578 names clear/write ClearWrite, PhysicsTypeRules.ToPhysics(TraceType) (:1098) Clear.
        Clear = ClearWrite,
    }

    public enum Trig2OutMode
    {
        Off,
        GPIB,
        Measurement,
        MPTBAlarm,
        MeasTrig,
    }

    public enum TrigOutMode
    {
        Off,
        External,
        Video,
        Sweep,
        Measurement,
        Metsweep,
        RES,
        GPIB,
        Sync,
        EnableInhibit,
        Gate,
        RfBDyna,
        RfBStat,
        Measuring,
        RfBurstWbif,
        Missed,
        Frequency,
        FftSwpDone,
    }

    public enum TriggerSource
    {
        Immediate,
        Line,
        Video,
        External,
        ExternalRear,
        WBIF,
        SWGATE,
        AccessoryPortExternal,
        AccessoryPortInternal,
        PXI,
        EDGE,
        MASK,
        AudioTrigger,
        RfBurst,
        Periodic,
        TV,
        BasebandIQ,
        Internal,
        SingleManual,

        // ListSweepEngine.cs:170 and ZoomSearch.cs:53 set Free (free run); PhysicsTypeRules.ToPhysics converts Immediate
        // and throws on a name it does not know.
        Free = Immediate,
        // FftBucketProvider.cs:860 tests FrequencyMaskTrigger; PhysicsTypeRules.ToPhysics converts MASK to the
        // physics frequency-mask trigger.
        FrequencyMaskTrigger = MASK,
    }
}
