/*
 * Holds the full set of sweep settings for a measurement as a property facade over one SweepSpec
 * record, plus a separate SAInputOutputProperties object that stages input/output settings. Most
 * setters write straight through to the matching SweepSpec field and raise a private dirty flag.
 * Dirty reports true when either that flag or the input/output object's own flag is set, so
 * callers can tell whether anything changed since they last cleared it. Staged input/output
 * settings reach SweepSpec.ioSettings only when ApplySAInputOutputSettings runs, and mechanical
 * attenuation is the one value coupled to that step: while the RF input is external mixing, new
 * values can be parked as pending and are swapped in or restored when the input changes. Replacing
 * DataStore swaps the whole record and rewires the input/output object to the new record's
 * settings.
 */
using System.Collections.Generic;

using Keysight.Physics;
using Keysight.SA.InstConfInterfaces;

using Agilent.SAPhysics;
using Agilent.SAPhysics.ExternalMixing;
using Agilent.SAPhysics.FrequencyMaskTrigger;
using Agilent.SA.MAC;
using Agilent.SA.Types;
using Agilent.SA.Utils;
using Agilent.Physics;
using Agilent.SAPhysics.Power;
using DataSource = Agilent.Physics.DataSource;
using TriggerSource = Agilent.SA.Types.TriggerSource;
using GateMethod = Agilent.SA.Types.GateMethod;
using TVTriggerField = Agilent.SA.Types.TVTriggerField;
using TVTriggerStandard = Agilent.SA.Types.TVTriggerStandard;

namespace Agilent.SA.GPSA
{
    /// <summary>
    /// Implements ISAInputOutput, so the object that carries the sweep record also exposes the
    /// staged input/output settings (SAInputOutputs), the setup copy mode (CopyFromSystemOnSetup)
    /// and the commit step (ApplySAInputOutputSettings).
    /// </summary>
    public class SweepParms : ISAInputOutput
    {
        /// <summary>
        /// The sweep record that every property reads and writes; created in the constructor and
        /// afterwards replaced only through the DataStore setter.
        /// </summary>
        private SweepSpec m_parms;
        /// <summary>
        /// Staging area for input/output settings; ApplySAInputOutputSettings copies its DataStore
        /// into m_parms.ioSettings, and its own dirty flag is folded into Dirty.
        /// </summary>
        private SAInputOutputProperties m_ioParms;
        /// <summary>
        /// Holds whatever CopyFromSystemOnSetup last stored; the setter never stores GetOnPreset,
        /// and nothing else in this class reads the field.
        /// </summary>
        private CopyFromSystemOnSetupType m_copyIoParmsOnSetup;
        /// <summary>
        /// Local change flag, raised by most setters and by ApplySAInputOutputSettings when it
        /// changes the attenuation; it is cleared only through the Dirty setter.
        /// </summary>
        private bool m_dirty;

        /// <summary>
        /// Builds a record with explicit defaults and creates the list, arrays and handler objects
        /// up front, so FilterSegments, DoSpectrum and the ampcor handler properties return
        /// non-null values on a fresh object without any null checks of their own. The dirty flag
        /// is left false, so a newly built object reports Dirty only if the input/output object's
        /// flag is set.
        /// </summary>
        public SweepParms()
        {
            m_parms = new SweepSpec();
            // The input/output object is not linked to m_parms.ioSettings here; that link is made
            // only when DataStore is assigned, and its staged settings reach the record only
            // through ApplySAInputOutputSettings.
            m_ioParms = new SAInputOutputProperties("SweepParms");

            // Averaging starts off; AverageState and AverageCountNoLimit read these fields back
            // directly.
            m_parms.averageCountNoLimit = 0;
            m_parms.averageState = false;
            // Log scale and the newer math path start on; ScaleTypeLog and UseNewMath expose them.
            m_parms.scaleTypeLog = true;
            m_parms.useNewMath = true;

            // Pending and previous mechanical attenuation both start at 10, while mechAttenuation
            // itself keeps SweepSpec's own default. This gives ApplySAInputOutputSettings a
            // defined value for the first switch into or out of external mixing even if
            // MechAttenuation was never written: entering external mixing with the flag below
            // false sets the attenuation to 10.
            m_parms.pendingMechAttenuation = 10.0;
            m_parms.prevMechAttenuatuion = 10.0;
            // With this false, MechAttenuation writes made while the applied RF input is external
            // mixing only update the pending value instead of the committed one.
            m_parms.updateMechAttenInExtMixing = false;

            // Empty rather than null, so callers of FilterSegments can add segments to the
            // returned list straight away.
            m_parms.segments = new List<FilterSegment>();
            // Four flags, all false; DoSpectrum returns this same array and has no setter, so the
            // length stays four unless DataStore replaces the record.
            m_parms.doSpectrum = new bool[4];
            // IF gain defaults: auto and high gain off, FFT and swept IF gain low, with the YTF
            // setting on Auto.
            m_parms.YtfLowNoise = OnOffAuto.Auto;
            m_parms.ifGainAuto = false;
            m_parms.ifHighGain = false;
            m_parms.fftIfGain = FftIfGainUI.Low;
            m_parms.sweptIfGain = LowHigh.Low;
            // Chirp sweep starts disallowed until AllowChirpSweep enables it.
            m_parms.allowChirpSweep = false;
            // The default overlap lies inside the 0 <= ratio < 1 range that FftOverlapRatio
            // enforces on later writes; the constructor writes the field directly and bypasses
            // that check.
            m_parms.fftOverlapRatio = 0.75;
            m_parms.fftPeakFixes = true;
            m_parms.maxMixerLevel = -10.0;

            // The handler objects are created here so the handler properties never return null on
            // a fresh object; the numeric arguments are passed to their constructors as given.
            m_parms.rfInputPowerRange = new RFInputPowerRange();
            m_parms.ampcorHandler = new AmpcorHandler(AmpcorPhysicsUtil.AmpcorDefaultNumber);
            m_parms.mpAdapterAmpcorHandler = new MPAdapterAmpcorHandler(16);
            // Ten group handler slots, each filled by the loop below with a handler built with the
            // argument 9; AmpcorGroupHandler returns this array itself.
            m_parms.ampcorGroupHandler = new IAmpcorGroupHandler[10];

            for (int g = 0; g < 10; g++)
            {
                m_parms.ampcorGroupHandler[g] = new AmpcorGroupHandler(9);
            }

            // The SteppedBucketEnable default depends on the product family reported when the
            // object is built: the one family tested here gets Off and every other family gets
            // Auto. The check runs once per instance, so existing objects keep the default they
            // were built with.
            m_parms.SteppedBucketEnable = LicenseUtil.InstrumentProductFamily == ProductFamilyEnum.PXA ? OnOffAuto.Off : OnOffAuto.Auto;
            m_parms.pnoMappingTable = PNOMappingTable.Spectrum;

            // Defaults for the members of the IGpsaPower region below, which read and write these
            // fields.
            m_parms.resolutionBandwidthMode = PowerResolutionBandwidthMode.Normal;
            m_parms.includeSpectrum = true;
            m_parms.measurementMethod = Agilent.Physics.PowerMeasurementMethod.Normal;
            m_parms.ifGainOffset = 0;
            m_parms.bandLimitExtension = false;
            // MeterMeasCount starts at -1, a value apart from any count of zero or more.
            m_parms.MeterMeasCount = -1;
            m_parms.imageProtection = false;
            m_parms.ifDithering = false;
            // InputImpedance can later change this value without marking the object dirty.
            m_parms.inputImpedance = 50;
        }

        #region IGpsaPower

        /// <summary>
        /// Members in this region write straight to the record and, unlike most sweep parameters
        /// below, do not raise the dirty flag, so a change made only here leaves Dirty as it was.
        /// </summary>
        public PowerResolutionBandwidthMode ResolutionBandwidthMode
        {
            get { return m_parms.resolutionBandwidthMode; }
            set { m_parms.resolutionBandwidthMode = value; }
        }

        public bool IncludeSpectrum
        {
            get { return m_parms.includeSpectrum; }
            set { m_parms.includeSpectrum = value; }
        }

        public int IFGainOffset
        {
            get { return m_parms.ifGainOffset; }
            set { m_parms.ifGainOffset = value; }
        }

        public Agilent.Physics.PowerMeasurementMethod MeasurementMethod
        {
            get { return m_parms.measurementMethod; }
            set { m_parms.measurementMethod = value; }
        }

        /// <summary>
        /// Gets and sets the array itself, so element changes made through the returned array go
        /// into the record with no dirty marking; only assigning a new array replaces it.
        /// </summary>
        public ChannelInfo[] Channels
        {
            get { return m_parms.channels; }
            set { m_parms.channels = value; }
        }

        #endregion

        /// <summary>
        /// Reads true if either the local flag or the input/output object's flag is set, so a
        /// pending input/output edit alone is enough to report a change. Setting writes both flags
        /// at once, which is the only way to clear them; after setting false, the next write
        /// through any dirty-marking property raises the local flag again.
        /// </summary>
        public bool Dirty
        {
            get { return m_dirty || m_ioParms.Dirty; }
            set
            {
                m_dirty = value;
                m_ioParms.Dirty = value;
            }
        }

        /// <summary>
        /// The getter returns the record held in m_parms. In the setter the order matters: m_parms
        /// is replaced before its ioSettings are handed to m_ioParms, so the input/output object
        /// stages settings for the new record rather than the old one. The setter always marks the
        /// object dirty and gives the input/output object a new MixerSetup built from ExtMixUtil's
        /// latest mixer setup, replacing whatever mixer setup it held before.
        /// </summary>
        public SweepSpec DataStore
        {
            get { return m_parms; }
            set
            {
                m_parms = value;
                m_dirty = true;

                m_ioParms.DataStore = m_parms.ioSettings;
                m_ioParms.MixerSetup = new MixerSetup(ExtMixUtil.GetLatestMixerSetup());
            }
        }

        #region GpsaMeasurement Sweep Parameters

        /// <summary>
        /// Unlike most setters here, writing the value already stored is a no-op that leaves Dirty
        /// untouched; only a real change is stored and marks the object dirty.
        /// </summary>
        public AcquisitionTech AcquisitionTech
        {
            get { return m_parms.acquisitionTech; }
            set
            {
                if (m_parms.acquisitionTech == value) return;     // Do not copy the same parameters in every sweep
                m_parms.acquisitionTech = value;
                m_dirty = true;
            }
        }

        /// <summary>
        /// Like most setters in this region, it stores the value without a range check and marks
        /// the object dirty even when the new value equals the old one.
        /// </summary>
        public double RefLevel
        {
            get { return m_parms.refLevel; }
            set
            {
                m_parms.refLevel = value;
                m_dirty = true;
            }
        }

        public double ScalePerDiv
        {
            get { return m_parms.scalePerDiv; }
            set
            {
                m_parms.scalePerDiv = value;
                m_dirty = true;
            }
        }

        /// <summary>
        /// When true, ScaleTypeLog selects the log scale that the constructor sets as the default.
        /// </summary>
        public bool ScaleTypeLog
        {
            get { return m_parms.scaleTypeLog; }
            set
            {
                m_parms.scaleTypeLog = value;
                m_dirty = true;
            }
        }

        public bool ImageShiftMixing
        {
            get { return m_parms.imageShiftMixing; }
            set
            {
                m_parms.imageShiftMixing = value;
                m_dirty = true;
            }
        }

        public ImageShiftMixingLockEnum ImageShiftMixingLock
        {
            get { return m_parms.imageShiftMixingLock; }
            set
            {
                m_parms.imageShiftMixingLock = value;
                m_dirty = true;
            }
        }

        /// <summary>
        /// ImageProtect is a mode enum stored separately from the ImageProtection flag near the end
        /// of the class; setting one does not change the other.
        /// </summary>
        public ImageProtectMode ImageProtect
        {
            get { return m_parms.imageProtect; }
            set
            {
                m_parms.imageProtect = value;
                m_dirty = true;
            }
        }

        /// <summary>
        /// AutoTech and AutoTechRule are independent fields; turning AutoTech on does not change
        /// AcquisitionTech, and its setter marks dirty even when AcquisitionTech would skip an
        /// equal value.
        /// </summary>
        public bool AutoTech
        {
            get { return m_parms.autoTech; }
            set
            {
                m_parms.autoTech = value;
                m_dirty = true;
            }
        }

        public SwpTypeAutoRule AutoTechRule
        {
            get { return m_parms.autoTechRule; }
            set
            {
                m_parms.autoTechRule = value;
                m_dirty = true;
            }
        }

        /// <summary>
        /// Center and span are the stored frequency pair; StartFrequency and StopFrequency are
        /// computed from them on every read and have no setters.
        /// </summary>
        public double CenterFrequency
        {
            get { return m_parms.centerFrequency; }
            set
            {
                m_parms.centerFrequency = value;
                m_dirty = true;
            }
        }

        public double Span
        {
            get { return m_parms.span; }
            set
            {
                m_parms.span = value;
                m_dirty = true;
            }
        }

        /// <summary>
        /// Center minus half the span: for center 1 GHz and span 200 MHz this gives 900 MHz, and
        /// with span 0 it equals the center frequency.
        /// </summary>
        public double StartFrequency
        {
            get { return m_parms.centerFrequency - m_parms.span / 2.0; }
        }

        /// <summary>
        /// Center plus half the span, so the same example gives 1.1 GHz and Stop minus Start equals
        /// Span up to floating-point rounding.
        /// </summary>
        public double StopFrequency
        {
            get { return m_parms.centerFrequency + m_parms.span / 2.0; }
        }

        /// <summary>
        /// ResolutionBW is stored unchecked; it is a separate field from MeterRBW, MeterRBW3dB and
        /// AD_RBW3dB, and changing it does not update them.
        /// </summary>
        public double ResolutionBW
        {
            get { return m_parms.resolutionBW; }
            set
            {
                m_parms.resolutionBW = value;
                m_dirty = true;
            }
        }

        /// <summary>
        /// Three independent video bandwidth values; setting one leaves the other two unchanged.
        /// </summary>
        public double VideoBW1
        {
            get { return m_parms.videoBW1; }
            set
            {
                m_parms.videoBW1 = value;
                m_dirty = true;
            }
        }

        public double VideoBW2
        {
            get { return m_parms.videoBW2; }
            set
            {
                m_parms.videoBW2 = value;
                m_dirty = true;
            }
        }

        public double VideoBW3
        {
            get { return m_parms.videoBW3; }
            set
            {
                m_parms.videoBW3 = value;
                m_dirty = true;
            }
        }

        /// <summary>
        /// The auto flag and the manual SweepTime are separate fields; turning auto on neither
        /// clears nor recomputes the stored time.
        /// </summary>
        public bool SweepTimeAuto
        {
            get { return m_parms.sweepTimeAuto; }
            set
            {
                m_parms.sweepTimeAuto = value;
                m_dirty = true;
            }
        }

        public bool AllowChirpSweep
        {
            get { return m_parms.allowChirpSweep; }
            set
            {
                m_parms.allowChirpSweep = value;
                m_dirty = true;
            }
        }

        public double SweepTime
        {
            get { return m_parms.sweepTime; }
            set
            {
                m_parms.sweepTime = value;
                m_dirty = true;
            }
        }

        public SwpTimeAutoRule SweepTimeRule
        {
            get { return m_parms.sweepTimeRule; }
            set
            {
                m_parms.sweepTimeRule = value;
                m_dirty = true;
            }
        }

        /// <summary>
        /// Accepts only 0 &lt;= value &lt; 1. For example 0.5 is stored and marks the object dirty,
        /// while 1.0 or -0.1 leaves both the stored ratio and Dirty unchanged and instead calls
        /// AssertUtil.DebugAssert with a false condition; this setter throws no exception.
        /// </summary>
        public double FftOverlapRatio
        {
            get { return m_parms.fftOverlapRatio; }
            set
            {
                if (value >= 0.0 && value < 1.0)
                {
                    m_parms.fftOverlapRatio = value;
                    m_dirty = true;
                }
                else
                {
                    AssertUtil.DebugAssert("SweepParms.FftOverlapRatio", false, "Ratio must be in the range of 0 <= ratio < 1.0");
                }
            }
        }

        public bool FftPeakFixes
        {
            get { return m_parms.fftPeakFixes; }
            set
            {
                m_parms.fftPeakFixes = value;
                m_dirty = true;
            }
        }

        /// <summary>
        /// When true, TraceTimeUsesTriggerDelay ties trace time to the trigger delay; the stored
        /// TriggerDelay and TriggerDelayState values are unchanged by this setter.
        /// </summary>
        public bool TraceTimeUsesTriggerDelay
        {
            get { return m_parms.traceTimeUsesTriggerDelay; }
            set
            {
                m_parms.traceTimeUsesTriggerDelay = value;
                m_dirty = true;
            }
        }

        /// <summary>
        /// Plain flag with no dirty marking; it decides whether MechAttenuation commits writes
        /// while the RF input is external mixing and whether ApplySAInputOutputSettings restores
        /// the previous attenuation on entering it.
        /// </summary>
        public bool UpdateMechAttenInExtMixing
        {
            get { return m_parms.updateMechAttenInExtMixing; }
            set { m_parms.updateMechAttenInExtMixing = value; }
        }

        /// <summary>
        /// The getter returns the committed value, not the pending one. Example: with the input not
        /// external mixing and 10 committed, setting 20 leaves previous 10, committed 20, pending
        /// 20 and marks dirty; in external mixing with UpdateMechAttenInExtMixing false, setting 30
        /// only changes pending to 30, the getter still returns 20, and Dirty is not raised.
        /// </summary>
        public double MechAttenuation
        {
            get { return m_parms.mechAttenuation; }
            set
            {
                // The pending value is recorded on every write, so leaving external mixing later
                // commits the last value a caller asked for.
                m_parms.pendingMechAttenuation = value;

                // The check reads m_parms.ioSettings, the last applied settings, not the staged
                // ones in m_ioParms, so a staged input change has no effect here until
                // ApplySAInputOutputSettings runs.
                if (UpdateMechAttenInExtMixing ||
                    (m_parms.ioSettings.RFSignalInput != RFSignalInput.ExternalMixing))
                {
                    // The old committed value must be saved before the overwrite;
                    // ApplySAInputOutputSettings restores it when the input moves into external
                    // mixing.
                    m_parms.prevMechAttenuatuion = m_parms.mechAttenuation;
                    m_parms.mechAttenuation = value;
                    m_dirty = true;
                }
            }
        }

        /// <summary>
        /// FeGain and FeGainMode are separate fields; setting the gain does not switch the mode to
        /// manual.
        /// </summary>
        public double FeGain
        {
            get { return m_parms.FeGain; }
            set
            {
                m_parms.FeGain = value;
                m_dirty = true;
            }
        }

        public ManualAutoOff FeGainMode
        {
            get { return m_parms.FeGainMode; }
            set
            {
                m_parms.FeGainMode = value;
                m_dirty = true;
            }
        }

        public SignalPathOptimizationMode SignalPathOptimizationMode
        {
            get { return m_parms.SignalPathOptimizationMode; }
            set
            {
                m_parms.SignalPathOptimizationMode = value;
                m_dirty = true;
            }
        }

        /// <summary>
        /// Electrical and mechanical attenuation and their bypass flags are stored independently;
        /// bypassing keeps the stored attenuation value, and neither bypass setter goes through the
        /// pending logic of MechAttenuation.
        /// </summary>
        public double ElecAttenuation
        {
            get { return m_parms.elecAttenuation; }
            set
            {
                m_parms.elecAttenuation = value;
                m_dirty = true;
            }
        }

        public bool BypassElecAttenuation
        {
            get { return m_parms.bypassElecAttenuation; }
            set
            {
                m_parms.bypassElecAttenuation = value;
                m_dirty = true;
            }
        }

        public bool BypassMechAttenuation
        {
            get { return m_parms.bypassMechAttenuation; }
            set
            {
                m_parms.bypassMechAttenuation = value;
                m_dirty = true;
            }
        }

        /// <summary>
        /// SecondInputAttenuation is a separate field from MechAttenuation and ElecAttenuation and
        /// has no pending or restore handling.
        /// </summary>
        public double SecondInputAttenuation
        {
            get { return m_parms.secondInputAttenuation; }
            set
            {
                m_parms.secondInputAttenuation = value;
                m_dirty = true;
            }
        }

        public double MaxMixerLevel
        {
            get { return m_parms.maxMixerLevel; }
            set
            {
                m_parms.maxMixerLevel = value;
                m_dirty = true;
            }
        }

        /// <summary>
        /// Stores the interface reference the caller passes, replacing the RFInputPowerRange object
        /// the constructor created.
        /// </summary>
        public IRFInputPowerRange RFInputPowerRange
        {
            get { return m_parms.rfInputPowerRange; }
            set
            {
                m_parms.rfInputPowerRange = value;
                m_dirty = true;
            }
        }

        public int DataAmount
        {
            get { return m_parms.dataAmount; }
            set
            {
                m_parms.dataAmount = value;
                m_dirty = true;
            }
        }

        /// <summary>
        /// Stored unchecked; the setter does not validate it against NumDetectors or the detector
        /// settings.
        /// </summary>
        public int SimultaneousTraces
        {
            get { return m_parms.simultaneousTraces; }
            set
            {
                m_parms.simultaneousTraces = value;
                m_dirty = true;
            }
        }

        /// <summary>
        /// Three detector slots held in separate fields; setting one does not touch the others,
        /// IFFFTDetector or PvtDetector.
        /// </summary>
        public Detector Detector1
        {
            get { return m_parms.detector1; }
            set
            {
                m_parms.detector1 = value;
                m_dirty = true;
            }
        }

        public Detector Detector2
        {
            get { return m_parms.detector2; }
            set
            {
                m_parms.detector2 = value;
                m_dirty = true;
            }
        }

        public Detector Detector3
        {
            get { return m_parms.detector3; }
            set
            {
                m_parms.detector3 = value;
                m_dirty = true;
            }
        }

        public Detector IFFFTDetector
        {
            get { return m_parms.IFFFTDetector; }
            set
            {
                m_parms.IFFFTDetector = value;
                m_dirty = true;
            }
        }

        /// <summary>
        /// Stored on its own; setting it neither fills nor clears Detector1, Detector2 or
        /// Detector3.
        /// </summary>
        public int NumDetectors
        {
            get { return m_parms.numDetectors; }
            set
            {
                m_parms.numDetectors = value;
                m_dirty = true;
            }
        }

        /// <summary>
        /// Method rather than property: the per-trace lookup is done by SweepSpec.Detector, and
        /// this class adds no range check on traceNum before passing it on.
        /// </summary>
        public Detector Detector(int traceNum)
        {
            return m_parms.Detector(traceNum);
        }

        /// <summary>
        /// Three averaging types, stored independently of each other and of the video bandwidth
        /// values.
        /// </summary>
        public AverageType VbwAvgType1
        {
            get { return m_parms.vbwAvgType1; }
            set
            {
                m_parms.vbwAvgType1 = value;
                m_dirty = true;
            }
        }

        public AverageType VbwAvgType2
        {
            get { return m_parms.vbwAvgType2; }
            set
            {
                m_parms.vbwAvgType2 = value;
                m_dirty = true;
            }
        }

        public AverageType VbwAvgType3
        {
            get { return m_parms.vbwAvgType3; }
            set
            {
                m_parms.vbwAvgType3 = value;
                m_dirty = true;
            }
        }

        public RbwShape RbwShape
        {
            get { return m_parms.rbwShape; }
            set
            {
                m_parms.rbwShape = value;
                m_dirty = true;
            }
        }

        /// <summary>
        /// Stored unchecked like its neighbours; the switch and preselector properties that follow
        /// each write only their own field.
        /// </summary>
        public bool IFMixACPFilter
        {
            get { return m_parms.ifMixACPFilter; }
            set
            {
                m_parms.ifMixACPFilter = value;
                m_dirty = true;
            }
        }

        public OnOffHighAuto AdcDither
        {
            get { return m_parms.adcDither; }
            set
            {
                m_parms.adcDither = value;
                m_dirty = true;
            }
        }

        public bool BypassLowbandSwitch
        {
            get { return m_parms.bypassLowbandSwitch; }
            set
            {
                m_parms.bypassLowbandSwitch = value;
                m_dirty = true;
            }
        }

        public bool UsePreselector
        {
            get { return m_parms.usePreselector; }
            set
            {
                m_parms.usePreselector = value;
                m_dirty = true;
            }
        }

        /// <summary>
        /// Stored unchecked, also when UsePreselector is false; the offset and the flag are
        /// independent fields.
        /// </summary>
        public double PreselectorOffset
        {
            get { return m_parms.preselectorOffset; }
            set
            {
                m_parms.preselectorOffset = value;
                m_dirty = true;
            }
        }

        public bool AdcAutorange
        {
            get { return m_parms.adcAutorange; }
            set
            {
                m_parms.adcAutorange = value;
                m_dirty = true;
            }
        }

        /// <summary>
        /// IfGainAuto and IfHighGain are separate fields; turning auto on does not reset
        /// IfHighGain, and both are separate from the SweptIfGain and FftIfGain settings.
        /// </summary>
        public bool IfGainAuto
        {
            get { return m_parms.ifGainAuto; }
            set
            {
                m_parms.ifGainAuto = value;
                m_dirty = true;
            }
        }

        public bool IfHighGain
        {
            get { return m_parms.ifHighGain; }
            set
            {
                m_parms.ifHighGain = value;
                m_dirty = true;
            }
        }

        /// <summary>
        /// ApplyAmplCorrections and ApplyMPAdapterAmplCorrections only switch corrections on or
        /// off; the correction data lives in the handler objects set up in the constructor.
        /// </summary>
        public bool ApplyAmplCorrections
        {
            get { return m_parms.applyAmplCorrections; }
            set
            {
                m_parms.applyAmplCorrections = value;
                m_dirty = true;
            }
        }

        public bool ApplyMPAdapterAmplCorrections
        {
            get { return m_parms.applyMPAdapterAmplCorrections; }
            set
            {
                m_parms.applyMPAdapterAmplCorrections = value;
                m_dirty = true;
            }
        }

        /// <summary>
        /// Four noise correction flags, each stored on its own; setting one does not clear the
        /// others, so several can be true at once.
        /// </summary>
        public bool NoiseCorrections
        {
            get { return m_parms.noiseCorrections; }
            set
            {
                m_parms.noiseCorrections = value;
                m_dirty = true;
            }
        }

        public bool NoiseCorrectionsAdaptive
        {
            get { return m_parms.noiseCorrectionsAdaptive; }
            set
            {
                m_parms.noiseCorrectionsAdaptive = value;
                m_dirty = true;
            }
        }

        public bool NoiseCorrectionsAlt
        {
            get { return m_parms.noiseCorrectionsAlt; }
            set
            {
                m_parms.noiseCorrectionsAlt = value;
                m_dirty = true;
            }
        }

        public bool NoiseCorrectionsEMIMS
        {
            get { return m_parms.noiseCorrectionsEMIMS; }
            set
            {
                m_parms.noiseCorrectionsEMIMS = value;
                m_dirty = true;
            }
        }

        public bool SignalIdActive
        {
            get { return m_parms.signalIdActive; }
            set
            {
                m_parms.signalIdActive = value;
                m_dirty = true;
            }
        }

        public LOMode LoMode
        {
            get { return m_parms.loMode; }
            set
            {
                m_parms.loMode = value;
                m_dirty = true;
            }
        }

        public PreAmpMode PreampMode
        {
            get { return m_parms.preampMode; }
            set
            {
                m_parms.preampMode = value;
                m_dirty = true;
            }
        }

        /// <summary>
        /// Band lock values are plain ints stored without a range check.
        /// </summary>
        public int BandLock
        {
            get { return m_parms.bandLock; }
            set
            {
                m_parms.bandLock = value;
                m_dirty = true;
            }
        }

        public int LoBandLock
        {
            get { return m_parms.loBandLock; }
            set
            {
                m_parms.loBandLock = value;
                m_dirty = true;
            }
        }

        /// <summary>
        /// ParkLOMode, ParkLOFrequency and ParkPreselector are independent fields; the frequency
        /// keeps its value whatever the mode.
        /// </summary>
        public ParkLOMode ParkLOMode
        {
            get { return m_parms.parkLOMode; }
            set
            {
                m_parms.parkLOMode = value;
                m_dirty = true;
            }
        }

        public double ParkLOFrequency
        {
            get { return m_parms.parkLOFrequency; }
            set
            {
                m_parms.parkLOFrequency = value;
                m_dirty = true;
            }
        }

        public bool ParkPreselector
        {
            get { return m_parms.parkPreselector; }
            set
            {
                m_parms.parkPreselector = value;
                m_dirty = true;
            }
        }

        /// <summary>
        /// AutoTrigger and AutoTriggerTime are stored separately; turning the flag off keeps the
        /// time.
        /// </summary>
        public bool AutoTrigger
        {
            get { return m_parms.autoTrigger; }
            set
            {
                m_parms.autoTrigger = value;
                m_dirty = true;
            }
        }

        public double AutoTriggerTime
        {
            get { return m_parms.autoTriggerTime; }
            set
            {
                m_parms.autoTriggerTime = value;
                m_dirty = true;
            }
        }

        /// <summary>
        /// Trigger settings are stored independently; for example TriggerDelay keeps its value
        /// while TriggerDelayState is false, since neither setter touches the other field.
        /// </summary>
        public TriggerSource TriggerType
        {
            get { return m_parms.triggerType; }
            set
            {
                m_parms.triggerType = value;
                m_dirty = true;
            }
        }

        public double TriggerLevel
        {
            get { return m_parms.triggerLevel; }
            set
            {
                m_parms.triggerLevel = value;
                m_dirty = true;
            }
        }

        public Slope TriggerSlope
        {
            get { return m_parms.triggerSlope; }
            set
            {
                m_parms.triggerSlope = value;
                m_dirty = true;
            }
        }

        public double TriggerDelay
        {
            get { return m_parms.triggerDelay; }
            set
            {
                m_parms.triggerDelay = value;
                m_dirty = true;
            }
        }

        public RfBurstTriggerLevelType RfBurstTriggerLevelType
        {
            get { return m_parms.rfBurstTriggerLevelType; }
            set
            {
                m_parms.rfBurstTriggerLevelType = value;
                m_dirty = true;
            }
        }

        public RfBurstTriggerBandwidth RfBurstTriggerBandwidth
        {
            get { return m_parms.rfBurstTriggerBandwidth; }
            set
            {
                m_parms.rfBurstTriggerBandwidth = value;
                m_dirty = true;
            }
        }

        public RfBurstTriggerBandwidth FrameTrigSyncRfBurstBandwidth
        {
            get { return m_parms.frameTrigSyncRfBurstBandwidth; }
            set
            {
                m_parms.frameTrigSyncRfBurstBandwidth = value;
                m_dirty = true;
            }
        }

        public bool TriggerDelayState
        {
            get { return m_parms.triggerDelayState; }
            set
            {
                m_parms.triggerDelayState = value;
                m_dirty = true;
            }
        }

        public bool TriggerHoldoffState
        {
            get { return m_parms.triggerHoldoffState; }
            set
            {
                m_parms.triggerHoldoffState = value;
                m_dirty = true;
            }
        }

        /// <summary>
        /// TriggerHoldoff keeps its value while TriggerHoldoffState is false; the two setters are
        /// independent.
        /// </summary>
        public double TriggerHoldoff
        {
            get { return m_parms.triggerHoldoff; }
            set
            {
                m_parms.triggerHoldoff = value;
                m_dirty = true;
            }
        }

        /// <summary>
        /// Low and high glitch mask values are stored without any check that low does not exceed
        /// high.
        /// </summary>
        public double TriggerGlitchMaskLow
        {
            get { return m_parms.triggerGlitchMaskLow; }
            set
            {
                m_parms.triggerGlitchMaskLow = value;
                m_dirty = true;
            }
        }

        public double TriggerGlitchMaskHigh
        {
            get { return m_parms.triggerGlitchMaskHigh; }
            set
            {
                m_parms.triggerGlitchMaskHigh = value;
                m_dirty = true;
            }
        }

        public double TriggerTimerPeriod
        {
            get { return m_parms.triggerTimerPeriod; }
            set
            {
                m_parms.triggerTimerPeriod = value;
                m_dirty = true;
            }
        }

        public double TriggerTimerOffset
        {
            get { return m_parms.triggerTimerOffset; }
            set
            {
                m_parms.triggerTimerOffset = value;
                m_dirty = true;
            }
        }

        /// <summary>
        /// Typed with the PeriodTrigSyncSource from the types namespace, while FrameTrigSync uses
        /// the type of the same name from the physics namespace; no conversion between them happens
        /// here.
        /// </summary>
        public Agilent.SA.Types.PeriodTrigSyncSource TriggerTimerSyncSource
        {
            get { return m_parms.triggerSyncSource; }
            set
            {
                m_parms.triggerSyncSource = value;
                m_dirty = true;
            }
        }

        /// <summary>
        /// Assigning a whole setup marks the object dirty and replaces the record's fmtSetup field.
        /// </summary>
        public FrequencyMaskTriggerSetup FMTSetup
        {
            get { return m_parms.fmtSetup; }
            set
            {
                m_parms.fmtSetup = value;
                m_dirty = true;
            }
        }

        public int UpdatesPerTrigger
        {
            get { return m_parms.updatesPerTrigger; }
            set
            {
                m_parms.updatesPerTrigger = value;
                m_dirty = true;
            }
        }

        /// <summary>
        /// TQTTime1, TQTTime2 and TQTCriteria are stored independently, with no ordering check
        /// between the two times.
        /// </summary>
        public double TQTTime1
        {
            get { return m_parms.tqtTime1; }
            set
            {
                m_parms.tqtTime1 = value;
                m_dirty = true;
            }
        }

        public double TQTTime2
        {
            get { return m_parms.tqtTime2; }
            set
            {
                m_parms.tqtTime2 = value;
                m_dirty = true;
            }
        }

        public TimeQualifiedCriteria TQTCriteria
        {
            get { return m_parms.tqtCriteria; }
            set
            {
                m_parms.tqtCriteria = value;
                m_dirty = true;
            }
        }

        /// <summary>
        /// Gate settings are stored independently of GateState, so they keep their values while
        /// gating is off.
        /// </summary>
        public bool GateState
        {
            get { return m_parms.gateState; }
            set
            {
                m_parms.gateState = value;
                m_dirty = true;
            }
        }

        public GateControl GateControl
        {
            get { return m_parms.gateControl; }
            set
            {
                m_parms.gateControl = value;
                m_dirty = true;
            }
        }

        public Slope GatePolarity
        {
            get { return m_parms.gatePolarity; }
            set
            {
                m_parms.gatePolarity = value;
                m_dirty = true;
            }
        }

        public double GateDelay
        {
            get { return m_parms.gateDelay; }
            set
            {
                m_parms.gateDelay = value;
                m_dirty = true;
            }
        }

        public GateDelayCompensation GateDelayCompensation
        {
            get { return m_parms.gateDelayCompensation; }
            set
            {
                m_parms.gateDelayCompensation = value;
                m_dirty = true;
            }
        }

        public double GateLength
        {
            get { return m_parms.gateLength; }
            set
            {
                m_parms.gateLength = value;
                m_dirty = true;
            }
        }

        public GateMethod GateMethod
        {
            get { return m_parms.gateMethod; }
            set
            {
                m_parms.gateMethod = value;
                m_dirty = true;
            }
        }

        public VideoGateMethod VideoGateMethod
        {
            get { return m_parms.videoGateMethod; }
            set
            {
                m_parms.videoGateMethod = value;
                m_dirty = true;
            }
        }

        /// <summary>
        /// GateSource uses the same TriggerSource alias as TriggerType but writes a separate field,
        /// so gate and trigger sources can differ.
        /// </summary>
        public TriggerSource GateSource
        {
            get { return m_parms.gateSource; }
            set
            {
                m_parms.gateSource = value;
                m_dirty = true;
            }
        }

        public double GateLevel
        {
            get { return m_parms.gateLevel; }
            set
            {
                m_parms.gateLevel = value;
                m_dirty = true;
            }
        }

        public double GateHoldoff
        {
            get { return m_parms.gateHoldoff; }
            set
            {
                m_parms.gateHoldoff = value;
                m_dirty = true;
            }
        }

        public bool GateHoldoffAuto
        {
            get { return m_parms.gateHoldoffAuto; }
            set
            {
                m_parms.gateHoldoffAuto = value;
                m_dirty = true;
            }
        }

        /// <summary>
        /// Stored as given, like the other gate members; this setter does not change GateLength.
        /// </summary>
        public bool GateLengthFftForced
        {
            get { return m_parms.gateLengthFftForced; }
            set
            {
                m_parms.gateLengthFftForced = value;
                m_dirty = true;
            }
        }

        /// <summary>
        /// Data source settings are the parameter string, the source kind and two simulation type
        /// fields, one typed by SweepSpec and one by DataSource; each setter updates only its own
        /// field.
        /// </summary>
        public string DataSourceParam
        {
            get { return m_parms.dataSourceParam; }
            set
            {
                m_parms.dataSourceParam = value;
                m_dirty = true;
            }
        }

        public SweepSpec.DataSourceType DataSourceType
        {
            get { return m_parms.dataSourceType; }
            set
            {
                m_parms.dataSourceType = value;
                m_dirty = true;
            }
        }

        /// <summary>
        /// The property name differs from the field: SimulationType writes dataSourceSimType.
        /// </summary>
        public SweepSpec.SimulationType SimulationType
        {
            get { return m_parms.dataSourceSimType; }
            set
            {
                m_parms.dataSourceSimType = value;
                m_dirty = true;
            }
        }

        /// <summary>
        /// Uses the DataSource alias declared at the top of the file, so this simulation type is
        /// DataSource's, not SweepSpec's.
        /// </summary>
        public DataSource.SimulationType PhysicsSimType
        {
            get { return m_parms.dataSourcePhysicsSimType; }
            set
            {
                m_parms.dataSourcePhysicsSimType = value;
                m_dirty = true;
            }
        }

        /// <summary>
        /// UpdateInterval, UpdateFrequency and UpdateFrequencyAuto are stored independently;
        /// turning auto on keeps the stored UpdateFrequency.
        /// </summary>
        public double UpdateInterval
        {
            get { return m_parms.updateInterval; }
            set
            {
                m_parms.updateInterval = value;
                m_dirty = true;
            }
        }

        public int UpdateFrequency
        {
            get { return m_parms.updateFrequency; }
            set
            {
                m_parms.updateFrequency = value;
                m_dirty = true;
            }
        }

        public bool UpdateFrequencyAuto
        {
            get { return m_parms.updateFrequencyAuto; }
            set
            {
                m_parms.updateFrequencyAuto = value;
                m_dirty = true;
            }
        }

        public bool LimitSpectrogramUpdate
        {
            get { return m_parms.limitSpectrogramUpdate; }
            set
            {
                m_parms.limitSpectrogramUpdate = value;
                m_dirty = true;
            }
        }

        public bool SpectrogramForceLatestScan
        {
            get { return m_parms.spectrogramForceLatestScan; }
            set
            {
                m_parms.spectrogramForceLatestScan = value;
                m_dirty = true;
            }
        }

        /// <summary>
        /// Wideband streaming has two marker channels with parallel settings; Mark1 properties
        /// write the fields ending in 1 and Mark2 properties those ending in 2, so a change to one
        /// channel never reaches the other.
        /// </summary>
        public bool WidebandStreaming
        {
            get { return m_parms.widebandStreaming; }
            set
            {
                m_parms.widebandStreaming = value;
                m_dirty = true;
            }
        }

        public DigitalBusData WidebandStreamingData
        {
            get { return m_parms.widebandStreamingData; }
            set
            {
                m_parms.widebandStreamingData = value;
                m_dirty = true;
            }
        }

        public bool WidebandStreamingMark1
        {
            get { return m_parms.widebandStreamingMark1; }
            set
            {
                m_parms.widebandStreamingMark1 = value;
                m_dirty = true;
            }
        }

        public bool WidebandStreamingMark2
        {
            get { return m_parms.widebandStreamingMark2; }
            set
            {
                m_parms.widebandStreamingMark2 = value;
                m_dirty = true;
            }
        }

        public TriggerSource WidebandStreamingMark1Source
        {
            get { return m_parms.widebandStreamingMark1Source; }
            set
            {
                m_parms.widebandStreamingMark1Source = value;
                m_dirty = true;
            }
        }

        /// <summary>
        /// Property and field names differ here: Mark1Level writes widebandStreamingLevel1, and the
        /// slope, delay and delay state properties follow the same pattern.
        /// </summary>
        public double WidebandStreamingMark1Level
        {
            get { return m_parms.widebandStreamingLevel1; }
            set
            {
                m_parms.widebandStreamingLevel1 = value;
                m_dirty = true;
            }
        }

        public Slope WidebandStreamingMark1Slope
        {
            get { return m_parms.widebandStreamingSlope1; }
            set
            {
                m_parms.widebandStreamingSlope1 = value;
                m_dirty = true;
            }
        }

        public double WidebandStreamingMark1Delay
        {
            get { return m_parms.widebandStreamingDelay1; }
            set
            {
                m_parms.widebandStreamingDelay1 = value;
                m_dirty = true;
            }
        }

        public bool WidebandStreamingMark1DelayState
        {
            get { return m_parms.widebandStreamingDelayState1; }
            set
            {
                m_parms.widebandStreamingDelayState1 = value;
                m_dirty = true;
            }
        }

        public TriggerSource WidebandStreamingMark2Source
        {
            get { return m_parms.widebandStreamingMark2Source; }
            set
            {
                m_parms.widebandStreamingMark2Source = value;
                m_dirty = true;
            }
        }

        public double WidebandStreamingMark2Level
        {
            get { return m_parms.widebandStreamingLevel2; }
            set
            {
                m_parms.widebandStreamingLevel2 = value;
                m_dirty = true;
            }
        }

        public Slope WidebandStreamingMark2Slope
        {
            get { return m_parms.widebandStreamingSlope2; }
            set
            {
                m_parms.widebandStreamingSlope2 = value;
                m_dirty = true;
            }
        }

        public double WidebandStreamingMark2Delay
        {
            get { return m_parms.widebandStreamingDelay2; }
            set
            {
                m_parms.widebandStreamingDelay2 = value;
                m_dirty = true;
            }
        }

        public bool WidebandStreamingMark2DelayState
        {
            get { return m_parms.widebandStreamingDelayState2; }
            set
            {
                m_parms.widebandStreamingDelayState2 = value;
                m_dirty = true;
            }
        }

        /// <summary>
        /// Stored as an int without a range check.
        /// </summary>
        public int FftPerSpan
        {
            get { return m_parms.fftPerSpan; }
            set
            {
                m_parms.fftPerSpan = value;
                m_dirty = true;
            }
        }

        public bool UseNewMath
        {
            get { return m_parms.useNewMath; }
            set
            {
                m_parms.useNewMath = value;
                m_dirty = true;
            }
        }

        /// <summary>
        /// Frame trigger settings are stored independently; ForceFrameTrigSync and
        /// FrameTrigOffsetOnce write their own fields and do not alter the period or sync source.
        /// </summary>
        public double FrameTrigPeriod
        {
            get { return m_parms.frameTrigPeriod; }
            set
            {
                m_parms.frameTrigPeriod = value;
                m_dirty = true;
            }
        }

        /// <summary>
        /// Typed with the physics namespace's PeriodTrigSyncSource, unlike TriggerTimerSyncSource.
        /// </summary>
        public Agilent.Physics.PeriodTrigSyncSource FrameTrigSync
        {
            get { return m_parms.frameTrigSync; }
            set
            {
                m_parms.frameTrigSync = value;
                m_dirty = true;
            }
        }

        /// <summary>
        /// Hi and Lo glitch mask values are stored without any check of their order.
        /// </summary>
        public double FrameTrigSyncGlichMaskHi
        {
            get { return m_parms.frameTrigSyncGlichMaskHi; }
            set
            {
                m_parms.frameTrigSyncGlichMaskHi = value;
                m_dirty = true;
            }
        }

        public double FrameTrigSyncGlichMaskLo
        {
            get { return m_parms.frameTrigSyncGlichMaskLo; }
            set
            {
                m_parms.frameTrigSyncGlichMaskLo = value;
                m_dirty = true;
            }
        }

        public bool ForceFrameTrigSync
        {
            get { return m_parms.forceFrameTrigSync; }
            set
            {
                m_parms.forceFrameTrigSync = value;
                m_dirty = true;
            }
        }

        public double FrameTrigOffsetOnce
        {
            get { return m_parms.frameTrigOffsetOnce; }
            set
            {
                m_parms.frameTrigOffsetOnce = value;
                m_dirty = true;
            }
        }

        public bool ZeroSpanTrigDelayCompensation
        {
            get { return m_parms.zeroSpanTrigDelayCompensation; }
            set
            {
                m_parms.zeroSpanTrigDelayCompensation = value;
                m_dirty = true;
            }
        }

        /// <summary>
        /// RFPresel settings write fields of the same names; the band lock, cal path and the two
        /// frequencies are independent of each other.
        /// </summary>
        public RFPreselBandLock RFPresel_BandLock
        {
            get { return m_parms.RFPresel_BandLock; }
            set
            {
                m_parms.RFPresel_BandLock = value;
                m_dirty = true;
            }
        }

        public RFPresel_CalPathEnum RFPresel_CalPath
        {
            get { return m_parms.RFPresel_CalPath; }
            set
            {
                m_parms.RFPresel_CalPath = value;
                m_dirty = true;
            }
        }

        public double RFPresel_DDSFrequency
        {
            get { return m_parms.RFPresel_DDSFrequency; }
            set
            {
                m_parms.RFPresel_DDSFrequency = value;
                m_dirty = true;
            }
        }

        public double RFPresel_FilterTuningFrequency
        {
            get { return m_parms.RFPresel_FilterTuningFrequency; }
            set
            {
                m_parms.RFPresel_FilterTuningFrequency = value;
                m_dirty = true;
            }
        }

        public bool RFPreselStepMode
        {
            get { return m_parms.RFPreselStepMode; }
            set
            {
                m_parms.RFPreselStepMode = value;
                m_dirty = true;
            }
        }

        /// <summary>
        /// Stored as a plain int without a range check.
        /// </summary>
        public int IobCustomOutput
        {
            get { return m_parms.iobCustomOutput; }
            set
            {
                m_parms.iobCustomOutput = value;
                m_dirty = true;
            }
        }

        public LISNUserPortDirection UserPort1Direction
        {
            get { return m_parms.UserPort1Direction; }
            set
            {
                m_parms.UserPort1Direction = value;
                m_dirty = true;
            }
        }

        public bool StripChartMode
        {
            get { return m_parms.stripChartMode; }
            set
            {
                m_parms.stripChartMode = value;
                m_dirty = true;
            }
        }

        public bool EMIDetInitialSettlingMode
        {
            get { return m_parms.emiDetInitialSettlingMode; }
            set
            {
                m_parms.emiDetInitialSettlingMode = value;
                m_dirty = true;
            }
        }

        /// <summary>
        /// Gets and sets the list object itself: adding or removing segments through the returned
        /// list changes the record directly without marking the object dirty, and only assigning a
        /// new list does. A null assignment is stored as given.
        /// </summary>
        public List<FilterSegment> FilterSegments
        {
            get { return m_parms.segments; }
            set
            {
                m_parms.segments = value;
                m_dirty = true;
            }
        }

        /// <summary>
        /// Tracking source amplitude and frequency properties map to the record's source fields; no
        /// ordering between start and stop is enforced, so a stop below the start is stored as
        /// given.
        /// </summary>
        public double TGAmplitudeStart
        {
            get { return m_parms.sourceAmplitudeStart; }
            set
            {
                m_parms.sourceAmplitudeStart = value;
                m_dirty = true;
            }
        }

        public double TGAmplitudeStop
        {
            get { return m_parms.sourceAmplitudeStop; }
            set
            {
                m_parms.sourceAmplitudeStop = value;
                m_dirty = true;
            }
        }

        public double TGFrequencyStart
        {
            get { return m_parms.sourceFrequencyStart; }
            set
            {
                m_parms.sourceFrequencyStart = value;
                m_dirty = true;
            }
        }

        public double TGFrequencyStop
        {
            get { return m_parms.sourceFrequencyStop; }
            set
            {
                m_parms.sourceFrequencyStop = value;
                m_dirty = true;
            }
        }

        public CompatibleSource TGSelectedSource
        {
            get { return m_parms.selectedSource; }
            set
            {
                m_parms.selectedSource = value;
                m_dirty = true;
            }
        }

        /// <summary>
        /// TGState, SweptTGState and TGRfOutputState are independent flags; turning one off does
        /// not change the others.
        /// </summary>
        public bool TGState
        {
            get { return m_parms.sourceState; }
            set
            {
                m_parms.sourceState = value;
                m_dirty = true;
            }
        }

        public bool SweptTGState
        {
            get { return m_parms.SweptTGState; }
            set
            {
                m_parms.SweptTGState = value;
                m_dirty = true;
            }
        }

        public int InternalTGBankLock
        {
            get { return m_parms.internalTGBankLock; }
            set
            {
                m_parms.internalTGBankLock = value;
                m_dirty = true;
            }
        }

        public bool InternalTGTemperatureGainSwitch
        {
            get { return m_parms.internalTGTemperatureGainSwitch; }
            set
            {
                m_parms.internalTGTemperatureGainSwitch = value;
                m_dirty = true;
            }
        }

        /// <summary>
        /// Property and field names differ: ManualTrackDelayTime writes trackDelayTime.
        /// </summary>
        public double ManualTrackDelayTime
        {
            get { return m_parms.trackDelayTime; }
            set
            {
                m_parms.trackDelayTime = value;
                m_dirty = true;
            }
        }

        public bool TGRfOutputState
        {
            get { return m_parms.sourceRfOutput; }
            set
            {
                m_parms.sourceRfOutput = value;
                m_dirty = true;
            }
        }

        public SourceTriggerSource TGTriggerSource
        {
            get { return m_parms.sourceTrigType; }
            set
            {
                m_parms.sourceTrigType = value;
                m_dirty = true;
            }
        }

        public bool DRIState
        {
            get { return m_parms.driState; }
            set
            {
                m_parms.driState = value;
                m_dirty = true;
            }
        }

        /// <summary>
        /// TV trigger line, field and standard are stored independently, with no check that the
        /// line fits the chosen standard.
        /// </summary>
        public int TvTriggerLine
        {
            get { return m_parms.tvTrigLine; }
            set
            {
                m_parms.tvTrigLine = value;
                m_dirty = true;
            }
        }

        public TVTriggerField TvTriggerField
        {
            get { return m_parms.tvTrigField; }
            set
            {
                m_parms.tvTrigField = value;
                m_dirty = true;
            }
        }

        public TVTriggerStandard TvTriggerStandard
        {
            get { return m_parms.tvTrigStandard; }
            set
            {
                m_parms.tvTrigStandard = value;
                m_dirty = true;
            }
        }
        #endregion

        #region ISAInputOutput

        /// <summary>
        /// Returns the staging object, not m_parms.ioSettings; edits through it reach the record
        /// only after ApplySAInputOutputSettings, but any raised flag on it already makes Dirty
        /// true.
        /// </summary>
        public ISAInputOutputSettings SAInputOutputs
        {
            get { return m_ioParms; }
        }

        /// <summary>
        /// GetOnPreset is never stored: assigning it stores EmbedInData instead, and every other
        /// value is kept as given, so reading back right after assigning GetOnPreset returns
        /// EmbedInData.
        /// </summary>
        public CopyFromSystemOnSetupType CopyFromSystemOnSetup
        {
            get { return m_copyIoParmsOnSetup; }
            set { m_copyIoParmsOnSetup = (value == CopyFromSystemOnSetupType.GetOnPreset) ? CopyFromSystemOnSetupType.EmbedInData : value; }
        }

        /// <summary>
        /// Commits the staged input/output settings into the record, then adjusts mechanical
        /// attenuation for a change of RF input. Trace with UpdateMechAttenInExtMixing false: 20
        /// committed with previous 10; applying a switch into external mixing restores 10; a
        /// MechAttenuation write of 30 made meanwhile only becomes pending; applying a switch back
        /// out commits 30. Each restore marks the object dirty; applying with no input change
        /// leaves attenuation alone.
        /// </summary>
        public void ApplySAInputOutputSettings()
        {
            // Read before the overwrite below, because it is the only record of the input in force
            // before this call.
            var rfSignalInput = m_parms.ioSettings.RFSignalInput;

            // set values
            m_parms.ioSettings = m_ioParms.DataStore;

            // True only for a move from another input into external mixing; staying in external
            // mixing gives false, so a repeated apply does not restore again.
            var isChanged = (m_parms.ioSettings.RFSignalInput == RFSignalInput.ExternalMixing) && (rfSignalInput != RFSignalInput.ExternalMixing);
            // Undoes the last committed attenuation change by restoring the value saved before it;
            // when UpdateMechAttenInExtMixing is true this branch is skipped and the current value
            // stays.
            if (!m_parms.updateMechAttenInExtMixing && isChanged)
            {
                m_parms.mechAttenuation = m_parms.prevMechAttenuatuion;
                m_dirty = true;
            }
            else if ((m_parms.ioSettings.RFSignalInput != RFSignalInput.ExternalMixing) && (rfSignalInput == RFSignalInput.ExternalMixing))
            {
                // Leaving external mixing commits the last value written to MechAttenuation,
                // including one deferred while in external mixing. This branch does not test
                // UpdateMechAttenInExtMixing; with that flag true, pending already equals the
                // committed value after a write through MechAttenuation.
                m_parms.mechAttenuation = m_parms.pendingMechAttenuation;
                m_dirty = true;
            }

            // apply values to other parameters which are tied with replicate parameters
            m_ioParms.ApplySettingsToReplicateList();
        }

        #endregion

        /// <summary>
        /// Assigning any Guid, including the value already stored, marks the object dirty.
        /// </summary>
        public System.Guid ResourceLock
        {
            get { return m_parms.resourceLock; }
            set
            {
                m_parms.resourceLock = value;
                m_dirty = true;
            }
        }

        /// <summary>
        /// Independent enable flags for extra result types; setting one does not clear the others,
        /// so several can be on at once.
        /// </summary>
        public bool DoHistogram
        {
            get { return m_parms.doHistogram; }
            set
            {
                m_parms.doHistogram = value;
                m_dirty = true;
            }
        }

        public bool DoSpectrogram
        {
            get { return m_parms.doSpectrogram; }
            set
            {
                m_parms.doSpectrogram = value;
                m_dirty = true;
            }
        }

        public bool DoRtPvt
        {
            get { return m_parms.doRtPvt; }
            set
            {
                m_parms.doRtPvt = value;
                m_dirty = true;
            }
        }

        public bool DoRtSpectrogram
        {
            get { return m_parms.doRtSpectrogram; }
            set
            {
                m_parms.doRtSpectrogram = value;
                m_dirty = true;
            }
        }

        public bool DoPowergram
        {
            get { return m_parms.doPowergram; }
            set
            {
                m_parms.doPowergram = value;
                m_dirty = true;
            }
        }

        public bool DoRtPowergram
        {
            get { return m_parms.doRtPowergram; }
            set
            {
                m_parms.doRtPowergram = value;
                m_dirty = true;
            }
        }

        /// <summary>
        /// Read-only property returning the record's array, four entries for a record built by the
        /// constructor; callers switch entries by writing into the array, which changes the record
        /// directly and does not raise the dirty flag.
        /// </summary>
        public bool[] DoSpectrum
        {
            get { return m_parms.doSpectrum; }
        }

        /// <summary>
        /// Stored as a float without a range check.
        /// </summary>
        public float Persistence
        {
            get { return m_parms.persistence; }
            set
            {
                m_parms.persistence = value;
                m_dirty = true;
            }
        }

        /// <summary>
        /// Stored as an int without a range check; it is a separate field from the averaging
        /// counts.
        /// </summary>
        public int AcquisitionCount
        {
            get { return m_parms.acquisitionCount; }
            set
            {
                m_parms.acquisitionCount = value;
                m_dirty = true;
            }
        }

        public FftWindow FFTWindow
        {
            get { return m_parms.fftwindowType; }
            set
            {
                m_parms.fftwindowType = value; m_dirty = true;
            }
        }

        /// <summary>
        /// FFTWindow and FFTWindowLength are stored independently; changing the window type keeps
        /// the stored length.
        /// </summary>
        public int FFTWindowLength
        {
            get { return m_parms.fftWindowLength; }
            set
            {
                m_parms.fftWindowLength = value;
                m_dirty = true;
            }
        }

        /// <summary>
        /// Separate from FftOverlapRatio and not range-checked: this setter stores any double,
        /// while FftOverlapRatio rejects values outside 0 &lt;= ratio &lt; 1.
        /// </summary>
        public double PercentOverlap
        {
            get { return m_parms.percentOverlap; }
            set
            {
                m_parms.percentOverlap = value;
                m_dirty = true;
            }
        }

        public double StepSize
        {
            get { return m_parms.stepSize; }
            set
            {
                m_parms.stepSize = value;
                m_dirty = true;
            }
        }

        public OnOffAuto YtfLowNoise
        {
            get { return m_parms.YtfLowNoise; }
            set
            {
                m_parms.YtfLowNoise = value;
                m_dirty = true;
            }
        }

        /// <summary>
        /// Overrides the product-family default chosen in the constructor.
        /// </summary>
        public OnOffAuto SteppedBucketEnable
        {
            get { return m_parms.SteppedBucketEnable; }
            set
            {
                m_parms.SteppedBucketEnable = value;
                m_dirty = true;
            }
        }

        /// <summary>
        /// Stores without raising the dirty flag, so Dirty does not reflect a change here.
        /// </summary>
        public double SpectrogramOffset
        {
            get { return m_parms.spectrogramOffset; }
            set
            {
                m_parms.spectrogramOffset = value;
            }
        }

        /// <summary>
        /// MeterRBW and MeterRBW3dB are separate fields; setting one does not derive or update the
        /// other.
        /// </summary>
        public double MeterRBW
        {
            get { return m_parms.meterRBW; }
            set
            {
                m_parms.meterRBW = value;
                m_dirty = true;
            }
        }

        public double MeterRBW3dB
        {
            get { return m_parms.meterRBW3dB; }
            set
            {
                m_parms.meterRBW3dB = value;
                m_dirty = true;
            }
        }

        /// <summary>
        /// Starts at -1 from the constructor; any int is accepted and marks the object dirty.
        /// </summary>
        public int MeterMeasCount
        {
            get { return m_parms.MeterMeasCount; }
            set { m_parms.MeterMeasCount = value; m_dirty = true; }
        }

        public bool UsePrefilter
        {
            get { return m_parms.usePrefilter; }
            set
            {
                m_parms.usePrefilter = value;
                m_dirty = true;
            }
        }

        public bool SetupOnly
        {
            get { return m_parms.setupOnly; }
            set
            {
                m_parms.setupOnly = value;
                m_dirty = true;
            }
        }

        /// <summary>
        /// The AD_ properties write fields with the AD suffix at the end of their names;
        /// AD_DeEmphasis keeps its value while AD_DeEmphasisEnable is false.
        /// </summary>
        public bool AD_AudioEnable
        {
            get { return m_parms.audioEnable_AD; }
            set
            {
                m_parms.audioEnable_AD = value;
                m_dirty = true;
            }
        }

        public double AD_RBW3dB
        {
            get { return m_parms.rbw3dB_AD; }
            set
            {
                m_parms.rbw3dB_AD = value;
                m_dirty = true;
            }
        }

        public DemodType AD_DemodType
        {
            get { return m_parms.demodType_AD; }
            set
            {
                m_parms.demodType_AD = value;
                m_dirty = true;
            }
        }

        public bool AD_Continuous
        {
            get { return m_parms.continuous_AD; }
            set
            {
                m_parms.continuous_AD = value;
                m_dirty = true;
            }
        }

        public bool AD_DeEmphasisEnable
        {
            get { return m_parms.deEmphasisEnable_AD; }
            set
            {
                m_parms.deEmphasisEnable_AD = value;
                m_dirty = true;
            }
        }

        public double AD_DeEmphasis
        {
            get { return m_parms.deEmphasis_AD; }
            set
            {
                m_parms.deEmphasis_AD = value;
                m_dirty = true;
            }
        }

        /// <summary>
        /// Stored independently of DataAmount; the two amounts do not affect each other.
        /// </summary>
        public int DataAmountTimeDomain
        {
            get { return m_parms.dataAmountTimeDomain; }
            set
            {
                m_parms.dataAmountTimeDomain = value;
                m_dirty = true;
            }
        }

        public Detector PvtDetector
        {
            get { return m_parms.pvtDetector; }
            set
            {
                m_parms.pvtDetector = value;
                m_dirty = true;
            }
        }

        /// <summary>
        /// Gets and sets the array itself; element changes through the returned array reach the
        /// record without marking the object dirty.
        /// </summary>
        public int[] TimeDomainTraceIndex
        {
            get { return m_parms.timeDomainTraceIndex; }
            set
            {
                m_parms.timeDomainTraceIndex = value;
                m_dirty = true;
            }
        }

        public bool DualDomain
        {
            get { return m_parms.dualDomain; }
            set
            {
                m_parms.dualDomain = value;
                m_dirty = true;
            }
        }

        public double ExtAmpGain
        {
            get { return m_parms.extAmpGain; }
            set
            {
                m_parms.extAmpGain = value;
                m_dirty = true;
            }
        }

        /// <summary>
        /// Replacing a handler marks the object dirty; a null assignment is stored and later
        /// returned as null, unlike on a freshly built object.
        /// </summary>
        public IAmpcorHandler AmpcorHandler
        {
            get { return m_parms.ampcorHandler; }
            set
            {
                m_parms.ampcorHandler = value;
                m_dirty = true;
            }
        }

        public IMPAdapterAmpcorHandler MPAdapterAmpcorHandler
        {
            get { return m_parms.mpAdapterAmpcorHandler; }
            set
            {
                m_parms.mpAdapterAmpcorHandler = value;
                m_dirty = true;
            }
        }

        /// <summary>
        /// The constructor's array has ten entries; a replacement array of any length is stored as
        /// given.
        /// </summary>
        public IAmpcorGroupHandler[] AmpcorGroupHandler
        {
            get { return m_parms.ampcorGroupHandler; }
            set
            {
                m_parms.ampcorGroupHandler = value;
                m_dirty = true;
            }
        }

        public int PxiBackplaneTrigInLine
        {
            get { return m_parms.pxiBackplaneTrigInLine; }
            set
            {
                m_parms.pxiBackplaneTrigInLine = value;
                m_dirty = true;
            }
        }
        public bool BandLimitExtension
        {
            get { return m_parms.bandLimitExtension; }
            set
            {
                m_parms.bandLimitExtension = value;
                m_dirty = true;
            }
        }

        public bool IfDithering
        {
            get { return m_parms.ifDithering; }
            set
            {
                m_parms.ifDithering = value;
                m_dirty = true;
            }
        }

        /// <summary>
        /// The ImageProtection flag is a separate field from the ImageProtect mode near the top of
        /// the class.
        /// </summary>
        public bool ImageProtection
        {
            get { return m_parms.imageProtection; }
            set
            {
                m_parms.imageProtection = value;
                m_dirty = true;
            }
        }

        /// <summary>
        /// Stores without raising the dirty flag, as do the setters that follow up to
        /// UseWBDIFDuplex and again from InputImpedance through RflOffset, plus
        /// AverageCountNoLimit; Dirty does not reveal changes made only through them.
        /// </summary>
        public double TotalAtten
        {
            get { return m_parms.totalAtten; }
            set
            {
                m_parms.totalAtten = value;
            }
        }

        /// <summary>
        /// The array is stored by reference without a dirty mark; it is separate from NumDetectors
        /// and the Detector1..3 fields.
        /// </summary>
        public int[] DetectorNums
        {
            get { return m_parms.detectorNums; }
            set
            {
                m_parms.detectorNums = value;
            }
        }

        public TraceType[] ActiveTraceTypes
        {
            get { return m_parms.activeTraceTypes; }
            set
            {
                m_parms.activeTraceTypes = value;
            }
        }
        /// <summary>
        /// ActiveTraces is a plain int stored independently of the ActiveTraceTypes array, with no
        /// check that the two agree.
        /// </summary>
        public int ActiveTraces
        {
            get { return m_parms.activeTraces; }
            set
            {
                m_parms.activeTraces = value;
            }
        }
        public PhaseNoiseOpt PhaseNoiseOpt
        {
            get { return m_parms.phaseNoiseOpt; }
            set
            {
                m_parms.phaseNoiseOpt = value;
            }
        }
        /// <summary>
        /// Starts as PNOMappingTable.Spectrum from the constructor.
        /// </summary>
        public PNOMappingTable PNOMappingTable
        {
            get { return m_parms.pnoMappingTable; }
            set
            {
                m_parms.pnoMappingTable = value;
            }
        }
        public bool DetermineLoMode
        {
            get { return m_parms.determineLoMode; }
            set
            {
                m_parms.determineLoMode = value;
            }
        }
        /// <summary>
        /// IsAmpcorGroup and AmpcorGroupCounter are stored without dirty marking and without any
        /// check against the length of the AmpcorGroupHandler array.
        /// </summary>
        public bool IsAmpcorGroup
        {
            get { return m_parms.IsAmpcorGroup; }
            set
            {
                m_parms.IsAmpcorGroup = value;
            }
        }
        public int AmpcorGroupCounter
        {
            get { return m_parms.AmpcorGroupCounter; }
            set
            {
                m_parms.AmpcorGroupCounter = value;
            }
        }
        /// <summary>
        /// The property name differs from the field useWidebandDIFDuplex; unlike its neighbours,
        /// this setter does mark the object dirty.
        /// </summary>
        public bool UseWBDIFDuplex
        {
            get { return m_parms.useWidebandDIFDuplex; }
            set
            {
                m_parms.useWidebandDIFDuplex = value;
                m_dirty = true;
            }
        }
        /// <summary>
        /// Marks the object dirty; it is a separate field from Span and neither value is derived
        /// from the other.
        /// </summary>
        public double PvtSpan
        {
            get { return m_parms.pvtSpan; }
            set { m_parms.pvtSpan = value; m_dirty = true; }
        }
        /// <summary>
        /// Overwrites the default of 50 set in the constructor without marking the object dirty.
        /// </summary>
        public double InputImpedance
        {
            get { return m_parms.inputImpedance; }
            set
            {
                m_parms.inputImpedance = value;
            }
        }
        /// <summary>
        /// SweptIfGain and FftIfGain are separate from IfGainAuto and IfHighGain and are stored
        /// without dirty marking.
        /// </summary>
        public LowHigh SweptIfGain
        {
            get { return m_parms.sweptIfGain; }
            set { m_parms.sweptIfGain = value; }
        }
        public FftIfGainUI FftIfGain
        {
            get { return m_parms.fftIfGain; }
            set { m_parms.fftIfGain = value; }
        }
        /// <summary>
        /// PreampState and PreampBand are stored without dirty marking and are separate from
        /// PreampMode, which does mark the object dirty.
        /// </summary>
        public bool PreampState
        {
            get { return m_parms.preampState; }
            set { m_parms.preampState = value; }
        }
        public PreampBand PreampBand
        {
            get { return m_parms.preampBand; }
            set { m_parms.preampBand = value; }
        }
        public double FftWidth
        {
            get { return m_parms.fftWidth; }
            set { m_parms.fftWidth = value; }
        }
        public double RflOffset
        {
            get { return m_parms.rflOffset; }
            set { m_parms.rflOffset = value; }
        }
        /// <summary>
        /// AverageNumber and AverageState mark the object dirty, while AverageCountNoLimit between
        /// them does not.
        /// </summary>
        public int AverageNumber
        {
            get
            { return m_parms.averageNumber; }
            set
            {
                m_parms.averageNumber = value;

                m_dirty = true;
            }
        }
        /// <summary>
        /// Starts at 0 from the constructor and is stored without dirty marking.
        /// </summary>
        public int AverageCountNoLimit
        {
            get
            { return m_parms.averageCountNoLimit; }
            set
            {
                m_parms.averageCountNoLimit = value;
            }
        }
        public bool AverageState
        {
            get
            { return m_parms.averageState; }
            set
            {
                m_parms.averageState = value;

                m_dirty = true;
            }
        }

    }
}
