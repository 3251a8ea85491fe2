// Stand-in for the physics server's swept-LO bucket sweep. The engine sets the hardware settings (recorded as
// plain properties) and calls Process(); the stand-in hardware then sweeps the simulated input: DataAmount buckets
// across CenterFrequency +- Span/2, each detector's power per bucket through the RBW filter (at most
// MaxResolutionBW wide), delivered in a few NewData parts and a Complete, taking about SweepTime (the auto sweep
// time when none is set). Each part flags ADC over-range and, with the RF preselector in use, its overload; the
// Complete reports a sweep reaching outside the hardware's frequency range in its ResultInformation.
using System;
using System.Collections.Generic;
using System.Threading;
using Agilent.Physics;
using Agilent.SAPhysics.DataMarshalling;
using Agilent.SAPhysics.ExternalMixing;
using Agilent.SAPhysics.PowerRanging;
using Keysight.Physics;
using Keysight.SAPhysics.SweptBuckets;

namespace Agilent.SAPhysics.SweptBuckets
{
    public class SweptBucketsRequest : BucketRequestBase
    {
        /// <summary>The widest RBW filter of the swept IF, in Hz.</summary>
        public const double MaxResolutionBW = 8e6;

        /// <summary>Power at the RF preselector (input power less attenuation), in dBm, above which it overloads.</summary>
        public const double PreselectorOverloadDbm = 0.0;

        public SweptBucketsRequest()
        {
            SoftwareImageSuppressionInfo = new List<SoftwareImageSuppressionInfo>
            {
                new SoftwareImageSuppressionInfo(),
                new SoftwareImageSuppressionInfo(),
                new SoftwareImageSuppressionInfo(),
            };
        }

        public event CompleteEventHandler Complete;
        public event NewDataEventHandler NewData;

        // Frequency, bandwidths, detectors, data
        public double Span { get; set; }
        public int DataAmount { get; set; } = 1001;
        public DataFormat DataFormat { get; set; }
        public double ResolutionBW { get; set; } = 1e6;
        public RBWType RBWType { get; set; }
        public VBWAverageType VBWAverageType1 { get; set; }
        public VBWAverageType VBWAverageType2 { get; set; }
        public VBWAverageType VBWAverageType3 { get; set; }
        public bool Repeat { get; set; }
        public bool SetupOnly { get; set; }
        public bool StripChartMode { get; set; }
        public bool EMIDetInitialSettlingMode { get; set; }

        // Sweep time
        public double SweepTime { get; set; }
        public AutoSweepTimeRule AutoSweepTime { get; set; }
        public bool SweepAccuracyMode { get; set; }
        public bool StimulusResponse { get; set; }

        // Front end, LO and input
        public double MechAttenuation { get; set; }
        public bool MechanicalAttenuatorBypass { get; set; }
        public double ElecAttenuation { get; set; }
        public bool ElecAttBypass { get; set; }
        public double SecondInputAttenuation { get; set; }
        public PreAmpMode PreAmpMode { get; set; }
        public double AutoFeGain { get; set; }
        public bool AutoFeGainMode { get; set; }
        public bool LowBandSwitchBypass { get; set; }
        public ADCDitherMode ADCDither { get; set; }
        public double IFGain { get; set; }
        public int IFGainOffset { get; set; }
        public bool IFMixACPFilter { get; set; }
        public double RefLevel { get; set; }
        public double ScalePerDiv { get; set; }
        public Agilent.SA.Types.ScaleType ScaleType { get; set; }
        public LOMode LOMode { get; set; }
        public int LOBandLock { get; set; }
        public int BandLock { get; set; } = -1;
        public ParkLOMode ParkLO { get; set; }
        public double ParkLOFrequency { get; set; }
        public bool ParkPreselector { get; set; }
        public bool UsePreSelector { get; set; }
        public double PreSelectorOffset { get; set; }
        public bool YtfLowNoise { get; set; }
        public bool ImageShiftMixing { get; set; }
        public ImageShiftFrequency ImageShiftType { get; set; }
        public ImageProtectMode ImageProtect { get; set; }
        public IList<SoftwareImageSuppressionInfo> SoftwareImageSuppressionInfo { get; set; }
        public MixerSetup MixerSetup { get; set; } = new MixerSetup();
        public Guid ResourceHandle { get; set; }
        public bool UseExternalSwitchBox { get; set; }
        public ExternalSignalInput ExternalRxInSwitch { get; set; }
        public bool ExternalRxPreampOn { get; set; }

        // RF preselector
        public bool UseRFPreselector { get; set; }
        public RFPresel_BandLockEnum RFPresel_BandLock { get; set; }
        public RFPresel_CalPathEnum RFPresel_CalPath { get; set; }
        public double RFPresel_DDSFrequency { get; set; }
        public double RFPresel_FilterTuningFrequency { get; set; }
        public bool RFPreselStepMode { get; set; }

        // Outputs
        public AnalogOutType AnalogOutType { get; set; }
        public AuxIFOutType AuxIFOutType { get; set; }
        public double ArbIFOutFreq { get; set; }
        public bool CustomUserPortEnabled { get; set; }
        public int IOBCustomOutput { get; set; }
        public LISNUserPortDirection UserPort1Direction { get; set; }
        public TriggerOutType Trigger2Output { get; set; }
        public TriggerOutPolarity Trigger2OutputPolarity { get; set; }
        public TriggerOutType PxiTriggerOutput { get; set; }
        public TriggerOutPolarity PxiTriggerOutputPolarity { get; set; }
        public int PxiTriggerOutputIndex { get; set; }

        // Trigger
        public bool TriggerDelayMode { get; set; }
        public bool CompensateZeroSpanTriggerDelay { get; set; }
        public bool TriggerHoldoffMode { get; set; }
        public bool AutoTriggerMode { get; set; }
        public bool RelativeWBBurstTrigger { get; set; }
        public bool ForceFrameTrigSync { get; set; }
        public double FrameTrigOffsetOnce { get; set; }
        public int TVTriggerLine { get; set; }
        public TVTriggerField TVTriggerField { get; set; }
        public TVTriggerStandard TVTriggerStandard { get; set; }

        // Gate
        public GateMethod GateMethod { get; set; }
        public GateSource GateSource { get; set; }
        public GateType GateType { get; set; }
        public GateSlope GateSlope { get; set; }
        public double GateLevel { get; set; }
        public double GateDelay { get; set; }
        public double GateDuration { get; set; }
        public double GateHoldOff { get; set; }
        public GateHoldOffMode GateHoldOffMode { get; set; }
        public GateCompensationMode GateCompensationMode { get; set; }

        // Tracking generator
        public bool TGState { get; set; }
        public bool InternalTGState { get; set; }
        public int InternalTGBandLock { get; set; }
        public bool InternalTGTemperatureGainSwitch { get; set; }
        public double ManualTrackDelayTime { get; set; }
        public CompatibleSource TGSelectedSource { get; set; }
        public SourceTriggerSource TGTriggerSource { get; set; }
        public bool TGRFOn { get; set; }
        public double TGAmplitudeStart { get; set; }
        public double TGAmplitudeStop { get; set; }
        public double TGFrequencyStart { get; set; }
        public double TGFrequencyStop { get; set; }

        // Data source

        /// <summary>What a sweep with the current settings would be, without sweeping (no buckets).</summary>
        public CompleteEventArgs PreviewSettings()
        {
            double autoSweepTime = BucketSweep.AutoSweepTime(Span, Math.Min(ResolutionBW, MaxResolutionBW), VideoBW1);
            return new CompleteEventArgs
            {
                RequestID = RequestID,
                AutoSweepTimeSec = autoSweepTime,
                EstimatedTotalSweepTime = SweepTime > 0 ? SweepTime : autoSweepTime,
                TGMinSweepTimeSec = autoSweepTime,
                MultiSegmentSweep = false,
                SoftwarePreselected = false,
                BandBreakLimitsWhenLocked = null,
            };
        }

        protected override void Acquire(Guid requestId, CancellationToken cancel)
        {
            SimulatedInput input = Input;
            double center = CenterFrequency;
            double span = Span;
            double rbw = Math.Min(ResolutionBW, MaxResolutionBW);
            int amount = DataAmount;
            DetectorMode[] detectors = BucketSweep.Detectors(NumDetectors, DetectorMode1, DetectorMode2, DetectorMode3);
            double attenuation = (MechanicalAttenuatorBypass ? 0 : MechAttenuation) + (ElecAttBypass ? 0 : ElecAttenuation);
            CompleteEventArgs complete = PreviewSettings();
            complete.ResultInformation = BucketSweep.RangeInformation(center - span / 2, center + span / 2);
            bool preselector = UseRFPreselector;
            DataMarshallingObject marshalling = PhysicsParameters.DataMarshallingObject;

            ArmTrigger(requestId);

            BucketSweep.Run(amount, detectors.Length, complete.EstimatedTotalSweepTime, UpdateInterval, marshalling, cancel,
                (d, first, count) => BucketSweep.Buckets(input, center, span, amount, rbw, detectors[d], first, count),
                (first, count, data, isLast) =>
                {
                    NewDataEventArgs args = isLast ? complete : new NewDataEventArgs();
                    args.SetPart(requestId, data, BucketSweep.Overranged(data, attenuation));
                    args.RFPreselectorOverloaded = preselector && BucketSweep.Overranged(data, attenuation, PreselectorOverloadDbm);
                    if (isLast)
                    {
                        Complete?.Invoke(this, args);
                    }
                    else
                    {
                        NewData?.Invoke(this, args);
                    }
                });
        }
    }
}
