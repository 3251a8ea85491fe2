// Stand-in for the physics server's common settings of the I/Q-type requests (I/Q pairs, EMC monitor spectrum,
// EMC time domain, real-time SA): the members the engine sets or reads through this interface (FftBucketProvider
// and its EMC subclasses, StandardIqSetup). Front-end, trigger and routing settings are only stored by the
// stand-in hardware; the centre frequency, IF bandwidth, sample-rate mode and points shape the captured samples.
using System;
using Agilent.Physics;
using Agilent.SAPhysics.ExternalMixing;
using Agilent.SAPhysics.FrequencyMaskTrigger;
using Agilent.SAPhysics.PowerRanging;

namespace Agilent.SAPhysics.IQPairs
{
    public interface IIQPairsParams18
    {
        int AcquisitionPoints { get; set; }

        ADCDitherMode ADCDither { get; set; }

        double ArbIFOutFreq { get; set; }

        bool ArbitrarySampleRate { get; set; }

        double AutoFeGain { get; set; }

        bool AutoFeGainMode { get; set; }

        AuxIFOutType AuxIFOutType { get; set; }

        double CenterFrequency { get; set; }

        bool CustomUserPortEnabled { get; set; }

        DataFormat DataFormat { get; set; }

        string DataSourceLocation { get; set; }

        DataSource.LocationType DataSourceLocationType { get; set; }

        DataSource.SimulationType DataSourceSimulationType { get; set; }

        bool DCCoupled { get; set; }

        bool ElecAttBypass { get; set; }

        double ElecAttenuation { get; set; }

        double ExternalReferenceFrequency { get; set; }

        ExternalReferenceLockBWType ExternalReferenceLockBWType { get; set; }

        ExternalSignalInput ExternalRxInSwitch { get; set; }

        bool ExternalRxPreampOn { get; set; }

        RBWType FilterShape { get; set; }

        bool ForceFrameTrigSync { get; set; }

        double FrameTriggerPeriod { get; set; }

        PeriodTrigSyncSource FrameTriggerSync { get; set; }

        double FrameTrigOffsetOnce { get; set; }

        FrequencyMaskTriggerSetup FrequencyMaskTriggerSetup { get; set; }

        FrequencyReferenceType FrequencyReferenceSource { get; set; }

        IFrontEndSetup FrontEndSetup { get; set; }

        double IFBW { get; set; }

        int IFGainOffset { get; set; }

        IFTypes IFType { get; set; }

        int IOBCustomOutput { get; set; }

        LOMode LOMode { get; set; }

        bool LowBandSwitchBypass { get; set; }

        bool MechanicalAttenuatorBypass { get; set; }

        double MechAttenuation { get; set; }

        /// <summary>The request's external-mixer setup; the engine copies its own setup into it.</summary>
        MixerSetup MixerSetup { get; }

        PreAmpMode PreAmpMode { get; set; }

        PreFilterEnable PreFilterEnable { get; set; }

        double PreSelectorOffset { get; set; }

        bool RelativeWBBurstTrigger { get; set; }

        Guid ResourceHandle { get; set; }

        RFPresel_BandLockEnum RFPresel_BandLock { get; set; }

        RFPresel_CalPathEnum RFPresel_CalPath { get; set; }

        double RFPresel_DDSFrequency { get; set; }

        double RFPresel_FilterTuningFrequency { get; set; }

        double SecondInputAttenuation { get; set; }

        bool SetupOnly { get; set; }

        SignalInput SignalInput { get; set; }

        SignalPathOptimizationMode SignalPathOptimization { get; set; }

        OnOff TimeCorrections { get; set; }

        TriggerOutType Trigger1Output { get; set; }

        TriggerOutPolarity Trigger1OutputPolarity { get; set; }

        TriggerOutType Trigger2Output { get; set; }

        TriggerOutPolarity Trigger2OutputPolarity { get; set; }

        double TriggerDelay { get; set; }

        double TriggerGlitchMaskHigh { get; set; }

        double TriggerGlitchMaskLow { get; set; }

        double TriggerHoldoff { get; set; }

        double TriggerLevel { get; set; }

        TriggerSlope TriggerSlope { get; set; }

        TriggerSource TriggerSource { get; set; }

        double TriggerTimeout { get; set; }

        bool UseExternalSwitchBox { get; set; }

        bool UsePreSelector { get; set; }

        bool UseRFPreselector { get; set; }

        AutoManual VideoDecimationMode { get; set; }

        bool YtfLowNoise { get; set; }
    }
}
