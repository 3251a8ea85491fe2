// Not a platform type: the settings block (IIQPairsParams18) that the stand-in I/Q-type requests (I/Q pairs,
// EMC monitor spectrum, EMC time domain, APD, real-time SA) share, and the running of the requests that stream results: one
// Process starts a stream of acquisitions on a worker thread, which runs until Abort, Dispose or the next Process.
using System;
using System.Threading;
using System.Threading.Tasks;
using Agilent.Physics;
using Agilent.SAPhysics.ExternalMixing;
using Agilent.SAPhysics.FrequencyMaskTrigger;
using Agilent.SAPhysics.PowerRanging;

namespace Agilent.SAPhysics.IQPairs
{
    public abstract class IQRequestBase : PhysicsRequest, IIQPairsParams18
    {
        private readonly object _streamLock = new object();
        private CancellationTokenSource _stream;
        private Task _streamTask = Task.CompletedTask;

        public int AcquisitionPoints { get; set; }

        public ADCDitherMode ADCDither { get; set; }

        public double ArbIFOutFreq { get; set; }

        public bool ArbitrarySampleRate { get; set; }

        public double AutoFeGain { get; set; }

        public bool AutoFeGainMode { get; set; }

        public AuxIFOutType AuxIFOutType { get; set; }

        public double CenterFrequency { get; set; }

        public bool CustomUserPortEnabled { get; set; }

        public DataFormat DataFormat { get; set; }

        public string DataSourceLocation { get; set; }

        public DataSource.LocationType DataSourceLocationType { get; set; }

        public DataSource.SimulationType DataSourceSimulationType { get; set; }

        public bool DCCoupled { get; set; }

        public bool ElecAttBypass { get; set; }

        public double ElecAttenuation { get; set; }

        public double ExternalReferenceFrequency { get; set; }

        public ExternalReferenceLockBWType ExternalReferenceLockBWType { get; set; }

        public ExternalSignalInput ExternalRxInSwitch { get; set; }

        public bool ExternalRxPreampOn { get; set; }

        public RBWType FilterShape { get; set; }

        public bool ForceFrameTrigSync { get; set; }

        public double FrameTriggerPeriod { get; set; }

        public PeriodTrigSyncSource FrameTriggerSync { get; set; }

        public double FrameTrigOffsetOnce { get; set; }

        public FrequencyMaskTriggerSetup FrequencyMaskTriggerSetup { get; set; }

        public FrequencyReferenceType FrequencyReferenceSource { get; set; }

        public IFrontEndSetup FrontEndSetup { get; set; }

        public double IFBW { get; set; }

        public int IFGainOffset { get; set; }

        public IFTypes IFType { get; set; }

        public int IOBCustomOutput { get; set; }

        public LOMode LOMode { get; set; }

        public bool LowBandSwitchBypass { get; set; }

        public bool MechanicalAttenuatorBypass { get; set; }

        public double MechAttenuation { get; set; }

        public MixerSetup MixerSetup { get; } = new MixerSetup();

        public PreAmpMode PreAmpMode { get; set; }

        public PreFilterEnable PreFilterEnable { get; set; }

        public double PreSelectorOffset { get; set; }

        public bool RelativeWBBurstTrigger { get; set; }

        public Guid ResourceHandle { get; set; }

        public RFPresel_BandLockEnum RFPresel_BandLock { get; set; }

        public RFPresel_CalPathEnum RFPresel_CalPath { get; set; }

        public double RFPresel_DDSFrequency { get; set; }

        public double RFPresel_FilterTuningFrequency { get; set; }

        public double SecondInputAttenuation { get; set; }

        public bool SetupOnly { get; set; }

        public SignalInput SignalInput { get; set; }

        public SignalPathOptimizationMode SignalPathOptimization { get; set; }

        public OnOff TimeCorrections { get; set; }

        public TriggerOutType Trigger1Output { get; set; }

        public TriggerOutPolarity Trigger1OutputPolarity { get; set; }

        public TriggerOutType Trigger2Output { get; set; }

        public TriggerOutPolarity Trigger2OutputPolarity { get; set; }

        public double TriggerDelay { get; set; }

        public double TriggerGlitchMaskHigh { get; set; }

        public double TriggerGlitchMaskLow { get; set; }

        public double TriggerHoldoff { get; set; }

        public double TriggerLevel { get; set; }

        public TriggerSlope TriggerSlope { get; set; }

        public TriggerSource TriggerSource { get; set; }

        public double TriggerTimeout { get; set; }

        public bool UseExternalSwitchBox { get; set; }

        public bool UsePreSelector { get; set; }

        public bool UseRFPreselector { get; set; }

        public AutoManual VideoDecimationMode { get; set; }

        public bool YtfLowNoise { get; set; }

        /// <summary>Attenuation in front of the mixer, in dB.</summary>
        protected double InputAttenuation
        {
            get
            {
                return (MechanicalAttenuatorBypass ? 0 : MechAttenuation) + (ElecAttBypass ? 0 : ElecAttenuation);
            }
        }

        /// <summary>True for a request that streams results (see Stream) rather than acquiring once per Process.</summary>
        protected virtual bool Streams
        {
            get { return false; }
        }

        public override void Process()
        {
            if (!Streams)
            {
                base.Process();
                return;
            }
            lock (_streamLock)
            {
                if (_stream != null)
                {
                    _stream.Cancel();
                }
                CancellationTokenSource stream = new CancellationTokenSource();
                _stream = stream;
                Guid id = RequestID;
                Task previous = _streamTask;
                _streamTask = Task.Run(() =>
                {
                    previous.Wait();
                    if (!stream.IsCancellationRequested)
                    {
                        Stream(id, stream.Token);
                    }
                });
            }
        }

        /// <summary>Stops the stream, if any; AbortComplete follows once it has stopped.</summary>
        public override void Abort()
        {
            if (!Streams)
            {
                base.Abort();
                return;
            }
            StopStream().ContinueWith(t => base.Abort());
        }

        public override void Dispose()
        {
            StopStream();
            base.Dispose();
        }

        /// <summary>Acquires and raises results until cancel is set.</summary>
        protected virtual void Stream(Guid requestId, CancellationToken cancel)
        {
        }

        private Task StopStream()
        {
            lock (_streamLock)
            {
                if (_stream != null)
                {
                    _stream.Cancel();
                }
                return _streamTask;
            }
        }
    }
}
