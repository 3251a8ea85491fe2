// Stand-in for the physics client's analyzer input/output settings: RF input and port, reference oscillator,
// trigger and analog outputs, multiport adapter, RF preselector, external mixer. A measurement's settings object
// (SAInputOutputProperties) holds them as one value (SAInputOutputSpec) that the engine stores in its SweepSpec.
// In the instrument these settings are shared by the whole system; here the shared state is SystemSettings: a
// measurement copies it on setup (CopySystemParameterValues) and hands its own settings back to it when they are
// applied (ApplySettingsToReplicateList). Everything is recorded, nothing is checked against hardware.
using System;
using System.Diagnostics;
using Agilent.SA.Types;
using Agilent.SAPhysics.ExternalMixing;

namespace Agilent.Physics
{
    /// <summary>The input/output settings as one value.</summary>
    [Serializable]
    public struct SAInputOutputSpec
    {
        // The settings whose zero value is no sensible setting are kept nullable, so that a default spec
        // (e.g. in a fresh SweepSpec) reads as the preset: the main RF input, internal reference, no aux IF out.
        private RFSignalInput? _rfSignalInput;
        private RfInputPort? _rfInputPort;
        private AuxIFOutMode? _auxIFOut;
        private ReferenceOscillator? _frequencyReferenceSource;

        public RFSignalInput RFSignalInput
        {
            get { return _rfSignalInput ?? RFSignalInput.Main; }
            set { _rfSignalInput = value; }
        }

        public RfInputPort RFInputPort
        {
            get { return _rfInputPort ?? RfInputPort.RFIN_RF; }
            set { _rfInputPort = value; }
        }

        public AuxIFOutMode AuxIFOut
        {
            get { return _auxIFOut ?? AuxIFOutMode.Off; }
            set { _auxIFOut = value; }
        }

        public ReferenceOscillator FrequencyReferenceSource
        {
            get { return _frequencyReferenceSource ?? ReferenceOscillator.INTERNAL; }
            set { _frequencyReferenceSource = value; }
        }

        public AnalogOutMode AnalogOut { get; set; }

        public double AuxIFFreq { get; set; }

        public bool DCCoupled { get; set; }

        public double ExternalReferenceFrequency { get; set; }

        public ExtRefLockBwType ExternalReferenceFreqLockBW { get; set; }

        public int IobCustomOutput { get; set; }

        public bool UseMPAdapter { get; set; }

        public MultiportAdapterInputPort MPAdapterInputPort { get; set; }

        public bool MPAdapterPreamp { get; set; }

        public bool UseRFPreselector { get; set; }

        public ServiceLoModeType ServiceLoMode { get; set; }

        public TrigOutMode Trigger1Out { get; set; }

        public Slope Trigger1OutPolarity { get; set; }

        public TrigOutMode Trigger2Out { get; set; }

        public Slope Trigger2OutPolarity { get; set; }

        public TrigOutMode Trigger3Out { get; set; }

        public Slope Trigger3OutPolarity { get; set; }

        public TrigOutMode Trigger4Out { get; set; }

        public Slope Trigger4OutPolarity { get; set; }

        public TrigOutMode PxiAnaTriggerOut { get; set; }

        public Slope PxiAnaTriggerOutPolarity { get; set; }

        public int PxiAnaTriggerOutLine { get; set; }

        public Guid SystemResourcesLock { get; set; }
    }

    /// <summary>The settings a measurement reads through a cast (GpsaEngine, ZoomSearch, BucketProvider).</summary>
    public interface ISAInputOutputProperties
    {
        bool AnalogOutConflict { get; }

        MixerSetup MixerSetup { get; set; }

        RfInputPort RFInputPort { get; set; }

        RFSignalInput RFSignalInput { get; set; }

        TrigOutMode Trigger1Out { get; set; }

        TrigOutMode Trigger2Out { get; set; }

        bool UseMPAdapter { get; set; }

        bool UseRFPreselector { get; set; }
    }

    /// <summary>A measurement's input/output settings (SweepParms.SAInputOutputs).</summary>
    public interface ISAInputOutputSettings : ISAInputOutputProperties
    {
        string DebugName { get; set; }

        TraceSwitch TraceSwitch { get; }

        AnalogOutMode AnalogOut { get; set; }

        /// <summary>The analog output actually driven: Auto and Default resolve to Off.</summary>
        AnalogOutMode ResolvedAnalogOut { get; }

        AuxIFOutMode AuxIFOut { get; set; }

        double AuxIFFreq { get; set; }

        bool DCCoupled { get; set; }

        ReferenceOscillator FrequencyReferenceSource { get; set; }

        double ExternalReferenceFrequency { get; set; }

        ExtRefLockBwType ExternalReferenceFreqLockBW { get; set; }

        int IobCustomOutput { get; set; }

        IFTypes MixerSetupIFType { get; set; }

        MultiportAdapterInputPort MPAdapterInputPort { get; set; }

        bool MPAdapterPreamp { get; set; }

        ServiceLoModeType ServiceLoMode { get; set; }

        Slope Trigger1OutPolarity { get; set; }

        Slope Trigger2OutPolarity { get; set; }

        TrigOutMode Trigger3Out { get; set; }

        Slope Trigger3OutPolarity { get; set; }

        TrigOutMode Trigger4Out { get; set; }

        Slope Trigger4OutPolarity { get; set; }

        TrigOutMode PxiAnaTriggerOut { get; set; }

        Slope PxiAnaTriggerOutPolarity { get; set; }

        int PxiAnaTriggerOutLine { get; set; }

        Guid SystemResourcesLock { get; set; }

        /// <summary>The resource lock a request of this measurement runs under.</summary>
        Guid ResolveResourceHandles(Guid resourceLock);

        /// <summary>Copies these settings into target.</summary>
        void ApplySettings(ISAInputOutputSettings target);

        /// <summary>Takes over the system's current settings.</summary>
        void CopySystemParameterValues();

        /// <summary>True when these settings equal the system's current settings.</summary>
        bool SameAsCurrentSystem();
    }

    /// <summary>What a measurement's parameter block offers about its input/output settings (SweepParms).</summary>
    public interface ISAInputOutput
    {
        ISAInputOutputSettings SAInputOutputs { get; }

        CopyFromSystemOnSetupType CopyFromSystemOnSetup { get; set; }

        void ApplySAInputOutputSettings();
    }

    public class SAInputOutputPropertiesBase
    {
        private static readonly object s_systemLock = new object();
        private static SAInputOutputSpec s_systemSettings;

        /// <summary>The input/output settings of the whole system (the instrument's I/O configuration).</summary>
        public static SAInputOutputSpec SystemSettings
        {
            get { lock (s_systemLock) { return s_systemSettings; } }
            set { lock (s_systemLock) { s_systemSettings = value; } }
        }

        /// <summary>
        /// The resource lock a request runs under: the measurement's own lock when it holds one, else the lock the
        /// system's input/output settings hold.
        /// </summary>
        public static Guid ResolveResourceHandles(Guid systemResourcesLock, Guid resourceLock, string caller)
        {
            return resourceLock != Guid.Empty ? resourceLock : systemResourcesLock;
        }

        /// <summary>The external mixer the input uses.</summary>
        public MixerSetup MixerSetup { get; set; } = new MixerSetup();

        /// <summary>The IF path the external mixer setup was made for.</summary>
        public IFTypes MixerSetupIFType { get; set; } = IFTypes.Standard;
    }

    public class SAInputOutputProperties : SAInputOutputPropertiesBase, ISAInputOutputSettings
    {
        private static readonly TraceSwitch s_traceSwitch = new TraceSwitch("SAInputOutput", "Analyzer input/output settings");

        private SAInputOutputSpec _spec;

        public SAInputOutputProperties(string debugName)
        {
            DebugName = debugName;
            _spec = SystemSettings;
        }

        public string DebugName { get; set; }

        public TraceSwitch TraceSwitch
        {
            get { return s_traceSwitch; }
        }

        /// <summary>Set when a setting changed since the owner last cleared it.</summary>
        public bool Dirty { get; set; }

        /// <summary>All settings as one value.</summary>
        public SAInputOutputSpec DataStore
        {
            get { return _spec; }
            set
            {
                _spec = value;
                Dirty = true;
            }
        }

        public bool AnalogOutConflict
        {
            get
            {
                AnalogOutMode mode = ResolvedAnalogOut;
                return mode != AnalogOutMode.Off && mode != AnalogOutMode.DemodAudio;
            }
        }

        public AnalogOutMode ResolvedAnalogOut
        {
            get
            {
                AnalogOutMode mode = _spec.AnalogOut;
                return mode == AnalogOutMode.Auto || mode == AnalogOutMode.Default ? AnalogOutMode.Off : mode;
            }
        }

        public RFSignalInput RFSignalInput
        {
            get { return _spec.RFSignalInput; }
            set { _spec.RFSignalInput = value; Dirty = true; }
        }

        public RfInputPort RFInputPort
        {
            get { return _spec.RFInputPort; }
            set { _spec.RFInputPort = value; Dirty = true; }
        }

        public AnalogOutMode AnalogOut
        {
            get { return _spec.AnalogOut; }
            set { _spec.AnalogOut = value; Dirty = true; }
        }

        public AuxIFOutMode AuxIFOut
        {
            get { return _spec.AuxIFOut; }
            set { _spec.AuxIFOut = value; Dirty = true; }
        }

        public double AuxIFFreq
        {
            get { return _spec.AuxIFFreq; }
            set { _spec.AuxIFFreq = value; Dirty = true; }
        }

        public bool DCCoupled
        {
            get { return _spec.DCCoupled; }
            set { _spec.DCCoupled = value; Dirty = true; }
        }

        public ReferenceOscillator FrequencyReferenceSource
        {
            get { return _spec.FrequencyReferenceSource; }
            set { _spec.FrequencyReferenceSource = value; Dirty = true; }
        }

        public double ExternalReferenceFrequency
        {
            get { return _spec.ExternalReferenceFrequency; }
            set { _spec.ExternalReferenceFrequency = value; Dirty = true; }
        }

        public ExtRefLockBwType ExternalReferenceFreqLockBW
        {
            get { return _spec.ExternalReferenceFreqLockBW; }
            set { _spec.ExternalReferenceFreqLockBW = value; Dirty = true; }
        }

        public int IobCustomOutput
        {
            get { return _spec.IobCustomOutput; }
            set { _spec.IobCustomOutput = value; Dirty = true; }
        }

        public bool UseMPAdapter
        {
            get { return _spec.UseMPAdapter; }
            set { _spec.UseMPAdapter = value; Dirty = true; }
        }

        public MultiportAdapterInputPort MPAdapterInputPort
        {
            get { return _spec.MPAdapterInputPort; }
            set { _spec.MPAdapterInputPort = value; Dirty = true; }
        }

        public bool MPAdapterPreamp
        {
            get { return _spec.MPAdapterPreamp; }
            set { _spec.MPAdapterPreamp = value; Dirty = true; }
        }

        public bool UseRFPreselector
        {
            get { return _spec.UseRFPreselector; }
            set { _spec.UseRFPreselector = value; Dirty = true; }
        }

        public ServiceLoModeType ServiceLoMode
        {
            get { return _spec.ServiceLoMode; }
            set { _spec.ServiceLoMode = value; Dirty = true; }
        }

        public TrigOutMode Trigger1Out
        {
            get { return _spec.Trigger1Out; }
            set { _spec.Trigger1Out = value; Dirty = true; }
        }

        public Slope Trigger1OutPolarity
        {
            get { return _spec.Trigger1OutPolarity; }
            set { _spec.Trigger1OutPolarity = value; Dirty = true; }
        }

        public TrigOutMode Trigger2Out
        {
            get { return _spec.Trigger2Out; }
            set { _spec.Trigger2Out = value; Dirty = true; }
        }

        public Slope Trigger2OutPolarity
        {
            get { return _spec.Trigger2OutPolarity; }
            set { _spec.Trigger2OutPolarity = value; Dirty = true; }
        }

        public TrigOutMode Trigger3Out
        {
            get { return _spec.Trigger3Out; }
            set { _spec.Trigger3Out = value; Dirty = true; }
        }

        public Slope Trigger3OutPolarity
        {
            get { return _spec.Trigger3OutPolarity; }
            set { _spec.Trigger3OutPolarity = value; Dirty = true; }
        }

        public TrigOutMode Trigger4Out
        {
            get { return _spec.Trigger4Out; }
            set { _spec.Trigger4Out = value; Dirty = true; }
        }

        public Slope Trigger4OutPolarity
        {
            get { return _spec.Trigger4OutPolarity; }
            set { _spec.Trigger4OutPolarity = value; Dirty = true; }
        }

        public TrigOutMode PxiAnaTriggerOut
        {
            get { return _spec.PxiAnaTriggerOut; }
            set { _spec.PxiAnaTriggerOut = value; Dirty = true; }
        }

        public Slope PxiAnaTriggerOutPolarity
        {
            get { return _spec.PxiAnaTriggerOutPolarity; }
            set { _spec.PxiAnaTriggerOutPolarity = value; Dirty = true; }
        }

        public int PxiAnaTriggerOutLine
        {
            get { return _spec.PxiAnaTriggerOutLine; }
            set { _spec.PxiAnaTriggerOutLine = value; Dirty = true; }
        }

        public Guid SystemResourcesLock
        {
            get { return _spec.SystemResourcesLock; }
            set { _spec.SystemResourcesLock = value; Dirty = true; }
        }

        public Guid ResolveResourceHandles(Guid resourceLock)
        {
            return ResolveResourceHandles(_spec.SystemResourcesLock, resourceLock, DebugName);
        }

        public void ApplySettings(ISAInputOutputSettings target)
        {
            SAInputOutputProperties other = (SAInputOutputProperties)target;
            other.DataStore = _spec;
            other.MixerSetup = new MixerSetup(MixerSetup);
            other.MixerSetupIFType = MixerSetupIFType;
        }

        public void CopySystemParameterValues()
        {
            SAInputOutputSpec system = SystemSettings;
            if (!system.Equals(_spec))
            {
                DataStore = system;
            }
        }

        public bool SameAsCurrentSystem()
        {
            return SystemSettings.Equals(_spec);
        }

        /// <summary>Hands these settings to the system's shared settings, which other measurements copy.</summary>
        public void ApplySettingsToReplicateList()
        {
            SystemSettings = _spec;
        }
    }
}
