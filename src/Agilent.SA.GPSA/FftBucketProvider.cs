/*
 * Runs an FFT-based sweep by taking IQ records from a physics request and turning them into trace
 * buckets through FftSweepProcessor. Setup configures the FftDirective and caches its spec, and
 * Initiate resets the segment, chunk and average counters before starting the first acquisition.
 * Each finished record comes from PhysicsComplete, the simulation task or rerun replay, lands in
 * m_dspBuffer and is announced with SignalNewData. ProcessRawData then feeds overlapping windows
 * to the converter and moves the average, chunk and segment counters forward. It either retunes
 * with SetupChunk and calls Acquire again, or marks the traces valid and signals completion. With
 * automatic IF gain, a high-gain flag is kept for each chunk; it decides the retry when the ADC
 * overranges or the converter reports a failure.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

using Agilent.Physics;
using Agilent.SA.SynedorDsp;
using Agilent.SA.GPSA.Rules;
using Agilent.SA.MAC;
using Agilent.SA.NativeMemoryStubs;
using Agilent.SA.PlatformDatabase;
using Agilent.SA.Types;
using Agilent.SA.Utils;
using Agilent.SA.InstInterfaces;
using Agilent.SA.InstConfInterfaces;
using Agilent.SAPhysics;
using Agilent.SAPhysics.IQPairs;
using Agilent.SAPhysics.PowerRanging;
using Agilent.SAPhysics.RealTimeSA;
using DspVector = Agilent.SA.BackusDsp.DspVector;
using TriggerSource = Agilent.Physics.TriggerSource;
using PeriodTrigSyncSource = Agilent.Physics.PeriodTrigSyncSource;

namespace Agilent.SA.GPSA
{
    /// <summary>
    /// Acquires one chunk of frequency at a time (one IF-wide IQ record), and may need several
    /// records per chunk to reach the requested number of average passes. Public entry points and
    /// the physics callbacks take m_syncRoot before touching the sweep counters.
    /// </summary>
    public class FftBucketProvider : BucketProvider
    {
        /// <summary>
        /// Shared by all instances; the constructor copies it into the base m_debug, which controls
        /// every Trace call below.
        /// </summary>
        protected static TraceSwitch m_debugFft = new DiagTraceSwitch("FftBucketProvider", "FFT Bucket Provider");

        /// <summary>
        /// Carries an array together with the count of floats that matter. The array can be longer
        /// than the valid data: for example, m_dspBuffer may hold several FFT inputs while Used is
        /// one input of inpLength*2 floats.
        /// </summary>
        public class FloatArrayEventArgs : EventArgs
        {
            public FloatArrayEventArgs(float[] data, int used)
            {
                Value = data;
                Used = used;
            }

            public float[] Value { get; private set; }
            public int Used { get; private set; }
        }

        /// <summary>
        /// Holds millisecond timestamps as floats. TimeKeep.StartSweep sets Initiated; the other
        /// properties are set only by outside code.
        /// </summary>
        public class TimeRecord
        {
            public float Initiated { get; set; }
            public float Triggered { get; set; }
            public float AcqComplete { get; set; }
            public float ProcessStart { get; set; }
            public float ProcessEnd { get; set; }
        }

        /// <summary>
        /// Wraps a Stopwatch that exists only between Enabled(true) and Enabled(false). StartSweep
        /// dereferences it, so Enabled(true) must come first.
        /// </summary>
        public class TimeKeep
        {
            Stopwatch m_sw;
            TimeRecord m_tr;

            public TimeKeep()
            {
                m_tr = new TimeRecord();
            }

            public void Enabled(bool active)
            {
                if (active)
                    m_sw = new Stopwatch();
                else
                {
                    m_sw.Stop();
                    m_sw = null;
                }
            }

            public void Reset()
            {

            }

            public void StartSweep()
            {
                m_sw.Reset();
                m_sw.Start();

                // Read straight after the restart, so Initiated records roughly zero and marks the
                // reference point for later stamps.
                m_tr.Initiated = m_sw.ElapsedMilliseconds;
            }

            public void Triggered()
            {

            }
        }

        protected PhysicsRequestFactory m_physics;

        // This is the request to PHYSICS to acquire IQ pairs.
        protected IQPairsRequest m_acqIQ;
        // This is the generic handle to the parameters of the acqIQ request to PHYSICS. Implementing
        // classes (such as FftBucketProviderSweptFastSpan) cast references of this type to
        // the most specialized parameter object it supports.
        // We have a reference to the generic type handy because most Sets can target the generic type.
        protected IIQPairsParams18 m_acq;

        /// <summary>
        /// Set from the ADC over-range attribute in TechSpecificComplete and read by ProcessRawData
        /// to decide whether to retry the chunk at low gain or report an overload.
        /// </summary>
        protected bool m_overloadNeedsRetry;
        /// <summary>
        /// Both overload flags are cleared at every Initiate.
        /// </summary>
        protected bool m_ADCOverload;
        protected bool m_RFPreselectorOverload;

        // This is the pointer to the DSP data from the IQ acquisition, including
        // all calculations from physics.
        private float[]               m_dspBuffer;
        /// <summary>
        /// 1-based index of the chunk being acquired, from 1 to FftPerSpan. It also indexes
        /// m_highGain, which is sized fftPerSpan+1 so that slot 0 is never used.
        /// </summary>
        protected int m_chunkM;
        /// <summary>
        /// Number of averaging passes each chunk needs, taken from spec.averagePasses during Setup.
        /// </summary>
        private int m_NAvg;
        
        /// <summary>
        /// 1-based pass counter within the current chunk. A value above m_NAvg means the chunk is
        /// finished. It survives across acquisitions when one record cannot hold all passes.
        /// </summary>
        private int m_curAvg;
        /// <summary>
        /// Index of the directive segment being swept. Segments are processed in order and each one
        /// restarts at chunk 1.
        /// </summary>
        private int m_curSegment;
        private int m_curAcqPoints;

        protected FftDirective m_directive;
        protected FftSweepSpec m_spec;
        private FftSweepProcessor m_converter;

        /// <summary>
        /// Created lazily by Revive, released by Compact and disposed in Dispose.
        /// </summary>
        private DspVector m_dsp;

        //Debug
        public event EventHandler DIAGIqPreWindow;
        public event EventHandler DIAGNewChunkBins;
        public event EventHandler DIAGIqPostWindow;

        /// <summary>
        /// Any value other than None routes acquisitions to the simulation task instead of physics.
        /// </summary>
        private SimulationMode m_simMode;
        /// <summary>
        /// Per-chunk IF gain choice used when IfGainAuto is on. True means high gain; the flag is
        /// cleared after an ADC overrange and set again after a converter failure.
        /// </summary>
        private bool[] m_highGain;
        /// <summary>
        /// False once the current chunk has been retried at low gain because of an overrange. It
        /// blocks the -12 dB smoothing and is reset when the chunk or segment advances.
        /// </summary>
        private bool m_haventOverloaded;
        /// <summary>
        /// While true, Acquire takes buffers from m_rerunData instead of hardware, and converter
        /// failures do not trigger a gain retry.
        /// </summary>
        private bool m_rerun;

        private bool m_record;
        /// <summary>
        /// Collects IQ, bins, siglocks and final buckets for one sweep while m_record is set.
        /// </summary>
        private FftDataBundle m_dataBundle;

        public enum SimulationMode { None, Noise, Line, Sine }

        /// <summary>
        /// Stored so that Dispose can unsubscribe exactly the same delegate instances.
        /// </summary>
        protected AcqBufferBase.AcqBufferCompleteEventHandler m_completeHandler;
        protected AcqBufferBase.AcqBufferNewDataEventHandler m_newDataHandler;
        protected AbortCompleteEventHandler m_abortCompleteHandler;
        protected WaitForTriggerEventHandler m_waitForTriggerHandler;
        protected EventHandler m_triggeredHandler;
        /// <summary>
        /// False only between Acquire handing work to physics and the matching complete or
        /// abort-complete callback. Setup and Initiate only log if they find it false.
        /// </summary>
        private bool m_physicsIdle = true;     // True until the next acquisition has been initiated

        /// <summary>
        /// Replay buffers supplied by DIAGRerunData; each Acquire consumes the next one.
        /// </summary>
        private List<float[]> m_rerunData;
        private int m_rerunIndex;
        /// <summary>
        /// These two flags are cleared on each physics Acquire, so at most one completion per
        /// acquisition is accepted.
        /// </summary>
        private bool m_abortCompleted;
        private bool m_normalCompleted;

        /// <summary>
        /// Read once from platform config. The unboxing cast throws if the key is absent or not
        /// stored as a double.
        /// </summary>
        public double m_narrowbandCutoff;
        protected int m_points;
        protected double m_prevStartFreq;
        protected double m_prevStopFreq;
        private Random _simRand = new Random();


        /// <summary>
        /// The shared handlers are created before CreateRequests because CreateRequests subscribes
        /// m_triggeredHandler and m_waitForTriggerHandler. Creating them afterwards would subscribe
        /// null delegates. When physics is null, no request exists and m_acq stays null.
        /// </summary>
        public FftBucketProvider(PhysicsRequestFactory physics,
                                 Hashtable platformConfig,
                                 ArrayManagerObserver parentArrManObserver,
                                 FftConfigType config,
                                 object syncRoot, 
                                 bool allowFftManualSweepTime = false)
            : base("FftBucketProvider", platformConfig, parentArrManObserver, syncRoot)
        {
            // Base-class fields are assigned here because the base constructor only receives the
            // name.
            m_debug = m_debugFft;
            m_tech = AcquisitionTech;
            m_physics = physics;
            _allowFftManualSweepTime = allowFftManualSweepTime;

            // setup callbacks once here to reuse with multiple request to position to collect measurements

            m_abortCompleteHandler = PhysicsResultShim.Create(new AbortCompleteEventHandler(PhysicsAbortComplete));
            m_triggeredHandler = PhysicsResultShim.Create(new EventHandler(PhysicsTriggered));
            m_waitForTriggerHandler = PhysicsResultShim.Create(new WaitForTriggerEventHandler(PhysicsWaitForTrigger));

            if (physics != null)
            {
                // Must run before the m_acq settings below, because it is what assigns m_acq.
                CreateRequests();
                m_acq.DataFormat = DataFormat.Float;
                m_acq.TimeCorrections = OnOff.On;
                // True only when the platform offers arbitrary sample rates and FFT sampling is
                // allowed (see ArbitrarySampleRateEnable). Setup passes this value on to the
                // directive.
                m_acq.ArbitrarySampleRate = ArbitrarySampleRateEnable(platformConfig, _allowFftManualSweepTime);

                m_acq.PreFilterEnable = PreFilterEnable.Auto;
                m_acq.FilterShape = RBWType.Flattop;
                m_acq.VideoDecimationMode = AutoManual.Manual;

                // Both delegates target PhysicsComplete. Only Complete is subscribed here; NewData
                // is only ever unsubscribed, in Dispose.
                m_completeHandler = new AcqBufferBase.AcqBufferCompleteEventHandler(PhysicsComplete);
                m_newDataHandler = new AcqBufferBase.AcqBufferNewDataEventHandler(PhysicsComplete);

                // sub to privileged events not needed for cal data
                m_acqBuffer.Complete += m_completeHandler;
                m_acqBuffer.AbortComplete += m_abortCompleteHandler;
            }

            m_dspBuffer = null;

            FftConfigType c = config;
            // The directive is built even without physics, because Setup and SetupChunk always
            // read its Spec.
            m_directive = new FftDirective(m_physics, platformConfig, m_arrManObserver, c, AcquisitionTech, _allowFftManualSweepTime);
            m_converter = new FftSweepProcessor(m_arrManObserver, _allowFftManualSweepTime);
            
            m_dsp = null;
            m_highGain = null;

            m_narrowbandCutoff = (double)m_platformConfig["NarrowbandCutoff"];
            m_canCorrectNoise = false;
        }

        public override AcquisitionTech AcquisitionTech => AcquisitionTech.FFT;

        /// <summary>
        /// Virtual so that a subclass can build a different request. Any override must leave
        /// m_acqIQ or m_acq, m_acqBuffer and their subscriptions valid, since the constructor sets
        /// m_acq properties right after this call. m_acq and m_acqIQ refer to the same object here.
        /// </summary>
        protected virtual void CreateRequests()
        {
            m_acqIQ = (IQPairsRequest)m_physics.ConstructRequest("IQPairs");
            m_acqIQ.Triggered += m_triggeredHandler;
            m_acqIQ.WaitForTrigger += m_waitForTriggerHandler;
            m_acqBuffer = new RfIQAcqBuffer(m_acqIQ);
            m_acqBuffer.AddParentArrayManagerObserver(m_arrManObserver);
            m_acq = m_acqIQ;
        }

        /// <summary>
        /// The end point of the bucket provider life cycle. Release all resources managed and unmanaged.
        /// Stop and dispose of all PHYSICS requests.
        /// </summary>
        /// <param name="disposing">True if managed and unmanaged resources should be released.</param>
        protected override void Dispose(bool disposing)
        {
            // The simulation task is stopped first so that it cannot call SignalNewData while the
            // objects it uses are being disposed. Handlers are removed before the request is
            // disposed.
            if (disposing)
            {
                // Waits for the simulation task to leave its loop; see KillSimThread.
                KillSimThread();

                if (m_acqIQ != null)
                {
                    m_acqIQ.Triggered -= m_triggeredHandler;
                    m_acqIQ.WaitForTrigger -= m_waitForTriggerHandler;
                    m_acqIQ.Dispose();
                }
                if (m_acqBuffer != null)
                {
                    m_acqBuffer.Complete -= m_completeHandler;
                    m_acqBuffer.NewData -= m_newDataHandler;
                    m_acqBuffer.AbortComplete -= m_abortCompleteHandler;
                }

                if (m_directive != null) m_directive.Dispose();
                if (m_dsp != null) m_dsp.Dispose();
                if (m_converter != null) m_converter.Dispose();
            }

            //Clear all the references to help the GC garbage collector. AVOID deleting unmanaged and
            // restartable resources here. 
            m_acq = null;
            m_acqIQ = null;
            m_directive = null;
            m_dsp = null;
            m_converter = null;
            m_highGain = null;
            m_dspBuffer = null;

            base.Dispose(disposing);
        }

        /// <summary>
        /// After compaction, Setup must run before the next Initiate: Revive rebuilds m_dsp and
        /// m_highGain, and SetupSegmentSettings reads m_highGain.Length.
        /// </summary>
        public override void Compact()
        {
            // Calling base should set the provider state to INITIALIZED
            base.Compact();

            // Releases NMSA buffers used while sweeping. K is recaclulated for cataloging.
            m_directive.Compact();

            //Dispose of unmanaged objects to save memory during compaction. Objects will be recreated during sweeping.
            m_dsp = null; m_highGain = null; m_dspBuffer = null;
        }

        /// <summary>
        /// Restores the objects that Compact dropped. The one-element m_highGain is only a
        /// placeholder; SetupSegmentSettings resizes it to fftPerSpan+1.
        /// </summary>
        void Revive()
        {
            // This check is redundant for all the present single purpose swept objects, but 
            // is required for now by non-swept callers. 
            if (m_dsp == null)
            {
                m_dsp = new DspVector();
            }

            if (m_highGain == null)
            {
                m_highGain = new bool[1];
            }
        }

        /// <summary>
        /// Order matters: base.Setup first, then Revive, then the directive gets the
        /// force-single-chunk and arbitrary-sampling choices before Configure runs on the sweep
        /// parameters. The segment is reset to 0 and the pass count is taken after Configure.
        /// </summary>
        public override void Setup(SweepParms p)
        {
            Trace.WriteLineIf(m_debug.TraceVerbose, "Setup", m_name);
            lock (m_syncRoot)
            {
                base.Setup(p);
                Revive();

                // Only logged; setup continues even if an acquisition is still outstanding.
                if (!m_physicsIdle)
                {
                    Trace.WriteLineIf(m_debug.TraceError, "Setup called while working. (bad usage)");
                }

                // FFT sweeps do not support signal ID, so the parameter is switched off in place
                // and the caller's object is changed.
                if (p.SignalIdActive)
                {
                    AssertUtil.DebugAssert(
                        "Configuration Error", false,
                        "SignalIdActive not valid with FFT Sweeps",
                        "", null);
                    p.SignalIdActive = false;
                }

                // Do this second? needs to happen after BucketProviderSettings.setup
                m_spec = m_directive.Spec;
                m_spec.forceSingleChunk = ShouldForceSingleChunk();
                m_directive.EnableArbitrarySampling = m_acq.ArbitrarySampleRate;

                m_directive.Configure(p);
                ProviderSetupCustom();

                m_curSegment = 0;
                m_directive.SetActiveSegment(m_curSegment);

                m_NAvg = m_spec.averagePasses;

                // Overwritten by ProviderSetupCustom's front-end setup only when RF input power
                // ranging is also available, because that assignment already ran above.
                if (IoUtils.SingleLimitedAttenIsAvailable)
                {
                    AttenuationFrontEndSetup physicsFeSetup = 
                        AttenuationMappingUtils.CalcFrontEndSetup(p.MechAttenuation);
                    m_acq.FrontEndSetup = physicsFeSetup;
                }
            }
        }


        // Re-usable between FFT native/hw asp implementations.
        protected virtual void ProviderSetupCustom()
        {
            // Builds the front-end setup from the first power-range entry. Peak power is raised by
            // the external amp gain and lowered by the amp correction at the center frequency. For
            // example, peak 0 dBm with 10 dB ext gain and 2 dB correction gives 8 dBm.
            if (IoUtils.RFInputPowerRangingAvailable)
            {
                var feSetup = RFInputPowerRangeUtils.CalcFrontEndSetup(
                    centerFrequency: m_config.RFInputPowerRange.CenterFrequency[0],
                    peakPower: m_config.RFInputPowerRange.PeakPower[0]
                    + m_config.ExtAmpGain
                    - GetAmpCorValue(m_config.CenterFrequency),
                    ratio: m_config.RFInputPowerRange.PeakToAveragePowerRatio[0],
                    mixerLOOffset: m_config.RFInputPowerRange.MixerLevelOffset[0],
                    rangingMode: m_config.RFInputPowerRange.RangingMode[0],
                    rfInputPath: m_config.SAInputOutputs.RFSignalInput.ToPhysics(
                        m_config.SAInputOutputs.RFInputPort),
                    feGain: m_config.RFInputPowerRange.FeGain[0],
                    agcHysteresis: 0);

                m_acq.FrontEndSetup = feSetup;
            }
        }

        /// <summary>
        /// Clears the overload flags, rebuilds segment 0 and chunk 1 settings, and starts the first
        /// acquisition. Results arrive later through PhysicsComplete, the simulation task or
        /// replay, each of which calls SignalNewData.
        /// </summary>
        public override void Initiate(Spectrum[] traces)
        {
            Trace.WriteLineIf(m_debug.TraceVerbose, "Initiate", m_name);
            lock (m_syncRoot)
            {
                if (!m_physicsIdle)
                {
                    Trace.WriteLineIf(m_debug.TraceError, "Initiate called when not idle (bad usage)", m_name);
                }

                base.Initiate(traces);

                m_ADCOverload = false;
                m_RFPreselectorOverload = false;

                ResetRunSettings();
                Acquire();
            }
        }

        /// <summary>
        /// Switches the provider to replay: each later Acquire takes the next list entry as the IQ
        /// buffer. The list needs one entry per acquisition in the sweep. Replay ends when the last
        /// segment completes, but the index is only reset here.
        /// </summary>
        public void DIAGRerunData(List<float[]> binData)
        {
            m_rerun = true;
            m_rerunData = binData;
            m_rerunIndex = 0;
        }

        /// <summary>
        /// Returns the live array, so later sweeps change what the caller sees.
        /// </summary>
        public bool[] DIAGLastGainUsed()
        {
            return m_highGain;
        }

        /// <summary>
        /// SetupSegmentSettings must come before SetupChunk, because SetupChunk reads m_spec,
        /// m_chunkM and m_highGain[m_chunkM], and these are set there. Virtual so that a subclass
        /// can add its own reset.
        /// </summary>
        protected virtual void ResetRunSettings()
        {
            m_curSegment = 0;
            SetupSegmentSettings();

            if (m_record)
            {
                if (m_dataBundle == null) m_dataBundle = new FftDataBundle();                
                // Prepares a fresh bundle for this sweep's spec; the bundle is stored and
                // recording turned off when the last segment completes.
                m_dataBundle.Setup(m_config.DataStore, m_spec);
            }

            SetupChunk();
        }

        /// <summary>
        /// Selects the segment, refreshes m_spec from the directive, and re-arms the converter with
        /// the traces. It then restarts at chunk 1, pass 1, with overload tracking cleared.
        /// </summary>
        private void SetupSegmentSettings()
        {
            m_directive.SetActiveSegment(m_curSegment);
            m_spec = m_directive.Spec;

            m_converter.Setup(m_spec, m_traces);

            m_chunkM = 1;
            m_curAvg = 1;
            m_haventOverloaded = true;

            // One slot per chunk plus an unused slot 0. For example, fftPerSpan = 4 gives length 5
            // and indices 1..4.
            if (m_highGain.Length != m_spec.fftPerSpan + 1)
                m_highGain = new bool[m_spec.fftPerSpan + 1];

            // With auto gain every chunk starts at high gain and drops to low only after an
            // overrange; with manual gain, IfHighGain decides the initial value.
            bool highGain = m_config.IfHighGain || m_config.IfGainAuto;
            for (int i = 0; i < m_highGain.Length; i++)
                m_highGain[i] = highGain;
        }

        /// <summary>
        /// base.Abort runs under the lock. The buffer abort is called after the lock is released,
        /// and its completion reaches PhysicsAbortComplete, which takes the same lock.
        /// </summary>
        public override void Abort()
        {
            Trace.WriteLineIf(m_debug.TraceVerbose, "Abort", m_name);
            lock (m_syncRoot)
            {
                base.Abort();
            }

            m_acqBuffer.Abort();
        }
        
        /// <summary>
        /// Setting this replaces the directive without disposing the old one; the next Setup or
        /// segment change reads the new Spec.
        /// </summary>
        public FftDirective DIAGCurrentConfig
        {
            get
            {
                return m_directive;
            }

            set
            {
                m_directive = value;
            }
        }

        public List<Tuple<float, float>> DIAGSiglocks
        {
            get
            {
                return m_converter.DIAGSiglocks;
            }
        }

        public float[] DIAGIqData
        {
            get
            {
                return m_dspBuffer;
            }
        }

        public float[] DIAGBins
        {
            get
            {
                return m_converter.DIAGBins; 
            }
        }

        public SimulationMode SimMode
        {
            get
            {
                return m_simMode;
            }

            set
            {
                m_simMode = value;
            }
        }


        /// <summary>
        /// Turns the record in m_dspBuffer into as many averaging passes as it holds, then decides
        /// what to acquire next. The choices are: the same chunk again (gain retry or remaining
        /// passes), the next chunk, the next segment, or completion. Every path except abort and
        /// completion ends in SetupChunk plus Acquire.
        /// </summary>
        public override void ProcessRawData()
        {
            Trace.WriteLineIf(m_debug.TraceVerbose, "ProcessRawData", m_name);
            lock (m_syncRoot)
            {
                if (m_abort)
                {
                    Trace.WriteLineIf(m_debug.TraceVerbose, "    Skipping processing... abort in progress.", m_name);
                    return;
                }

                // Used is one FFT input (inpLength pairs, two floats each), even when the buffer
                // holds more.
                DIAGIqPreWindow?.Invoke(this, new FloatArrayEventArgs(m_dspBuffer, 
                    m_spec.inpLength*2));

                Spectrum[] bp_traces = m_traces;

                // On an ADC overrange with auto gain while this chunk is at high gain, the record
                // is discarded unprocessed. The chunk drops to low gain and is re-acquired.
                // m_curAvg is left unchanged, so averaging resumes at the same pass.
                if (m_overloadNeedsRetry && m_config.IfGainAuto && m_highGain[m_chunkM])
                {
                    m_highGain[m_chunkM] = false;
                    m_haventOverloaded = false;

                    SetupChunk();
                    Acquire();
                    return;
                }

                if (m_record)
                {
                    m_dataBundle.AppendIq(m_dspBuffer, m_spec.inpLength * 2);
                }

                // -12dB smoothing factor
                double smoothing;
                // -12 is passed only with auto gain, when the chunk is at low gain and has not
                // been retried for an overrange; every other case passes Double.MinValue.
                if (m_config.IfGainAuto && m_haventOverloaded && !m_highGain[m_chunkM])
                    smoothing = -12; 
                else
                    smoothing = Double.MinValue;    // Value used to end averaging.

                bool fine = true;

                // Sizes in floats. Example: inpLength 1024 pairs gives acqOut 2048; m_curAcqPoints
                // 2048 gives acqIn 4096 and bufRem 2048; overlap 0.5 gives progress 1024. Offsets
                // 0, 1024 and 2048 are read, and 3072 exceeds bufRem.
                int acqOut = m_spec.inpLength*2;
                int acqIn = m_curAcqPoints*2;

                int bufRem = acqIn - acqOut;
                double progress = (1-m_spec.actualFftOverlapRatio) * acqOut;
                int curOut = 0;

                while (m_curAvg <= m_NAvg)
                {
                    // Each later pass starts one overlap step further into the same record.
                    int readOffset = (int)Math.Round(curOut * progress, MidpointRounding.AwayFromZero);
                    if (readOffset % 2 == 1) readOffset -= 1; // Make sure this is on an IQ-pair boundary.

                    bool reading;
                    // The whole window of acqOut floats fits inside the record.
                    if (readOffset <= bufRem)
                    {
                        reading = true;
                    }
                    else if (m_curAvg == m_NAvg && readOffset - bufRem < progress)
                    {
                        readOffset = bufRem;

                        if (readOffset % 2 == 1) readOffset -= 1; // Make sure this is on an IQ-pair boundary.

                        reading = true;
                    }
                    else
                    {
                        reading = false;
                    }

                    // The remaining passes need a new record. m_curAvg keeps its place, and
                    // UpdateBatchAverage sizes the next record for just those passes.
                    if (!reading)
                        break;
                    
                    // A single false from any pass marks the whole record as failed.
                    fine &= m_converter.Execute(m_dspBuffer, readOffset,
                            //Deal, then Calc, then Feed
                            acqOut, m_chunkM, m_curAvg, smoothing);

                    curOut += 1;
                    m_curAvg += 1;
                }

                // A converter failure restarts this chunk from pass 1 at high gain. Replay skips
                // this, because replayed data would fail the same way again.
                if (!fine && !m_rerun)
                {
                    m_highGain[m_chunkM] = true;
                    m_curAvg = 1;
                    SetupChunk();
                    Acquire();
                    return;
                }

                // An overload is reported only when no low-gain retry was possible, either because
                // gain is manual or because the chunk is already at low gain.
                if (m_overloadNeedsRetry)
                {
                    if (!m_config.IfGainAuto || !m_highGain[m_chunkM])
                        SignalChunkOverload();
                }

                IPhysicsStatusProvider statusProvider = InstrumentServiceProvider.GetService<IPhysicsStatusProvider>();
                if (statusProvider != null && statusProvider.UsbPreampOverloadStatus())
                    SignalUsbPreampOverload();

                // Raised while the first chunk is being processed, so triggering is reported
                // before any later chunk.
                if (m_chunkM == 1)
                    SignalTriggered();

                DIAGNewChunkBins?.Invoke(this, new FloatArrayEventArgs(m_converter.DIAGBins, 
                    m_spec.fftLength));
                DIAGIqPostWindow?.Invoke(this, new FloatArrayEventArgs(m_converter.DIAGWindowedIq, 
                    m_spec.fftLength));

                if (m_record)
                {
                    m_dataBundle.AppendBins(m_converter.DIAGBins, m_spec.inpLength);
                    m_dataBundle.AppendSiglocks(m_converter.DIAGSiglocks);
                }

                // The last chunk of the segment has all its passes, so the sweep either moves to
                // the next segment or ends.
                if (m_chunkM == m_directive.FftPerSpan && m_curAvg > m_NAvg)
                {
                    m_curSegment++;
                    if (m_curSegment < m_directive.NumSegments)
                    {
                        // Starts the next segment at chunk 1; the SetupChunk below tunes to it.
                        SetupSegmentSettings();
                    }
                    else
                    {
                        // Only the first SimultaneousTraces traces are marked fully valid.
                        for (int i = 0; i < m_config.SimultaneousTraces; ++i)
                        {
                            bp_traces[i].NumValidPoints = bp_traces[i].NumPoints;

                            if (m_record)
                            {
                                m_dataBundle.AppendBuckets(bp_traces[i].Y, bp_traces[i].NumPoints);
                            }
                        }
                        
                        // Subclass hook that runs before completion is signalled, while the traces
                        // are final.
                        ProviderLastChunkProcessing(bp_traces);

                        m_rerun = false;

                        if (m_record)
                        {
                            // Recording covers a single sweep: the bundle is written here and
                            // recording is switched off.
                            m_dataBundle.Store("c:\\temp\\FFTState2.FftToolEx", false);
                            m_record = false;
                        }

                        SignalComplete();
                        return;
                    }
                }
                else if (m_curAvg > m_NAvg)
                {
                    m_haventOverloaded = true;
                    m_chunkM++;
                    m_curAvg = 1;
                }

                // Set the hardware up for the next acquisition
                SetupChunk();
                Acquire();
            }
        }

        protected virtual void SignalChunkOverload()
        {
            SignalOverload();
        }

        protected virtual void ProviderLastChunkProcessing(Spectrum[] traces)
        {
            // nop
        }

        /// <summary>
        /// Tunes the request for chunk m_chunkM and sets IF gain, the IF path, the common IQ
        /// settings and the record length. The value named chunkBottom is the chunk's center: cf 1
        /// GHz, coverageSpan 40 MHz, spacing 10 MHz and chunk 1 give 985 MHz, the middle of the
        /// lowest 10 MHz slice.
        /// </summary>
        protected void SetupChunk()
        {
            Trace.WriteLineIf(m_debug.TraceVerbose, "SetupChunk", m_name);

           double chunkBottom = m_spec.cf - m_spec.coverageSpan / 2 + (m_chunkM - 0.5) * m_spec.chunkSpacing;

            // Without physics nothing else runs, so m_curAcqPoints is not recomputed either.
            if (m_physics == null) return;

            // Common Settings
            if (m_acqIQ != null)
            {
                m_acqIQ.CenterFrequency = chunkBottom;

                if (m_debug.TraceVerbose)
                {
                    double chunkWidth = m_acq.IFBW / 2;
                    double chunkCF = m_acqIQ.CenterFrequency;
                    Trace.WriteLine("Chunk " + m_chunkM + " : " +
                        "CF=" + chunkCF + " " +
                        "FA=" + (chunkBottom - chunkWidth) + " " +
                        "FB=" + (chunkBottom + chunkWidth));
                }

                bool gainEnabled;
                // Auto gain follows the per-chunk flag that ProcessRawData adjusts; manual gain
                // follows the configuration for every chunk.
                if (m_config.IfGainAuto)
                {
                    gainEnabled = m_highGain[m_chunkM];
                }
                else
                {
                    gainEnabled = m_config.IfHighGain;
                }

                if (gainEnabled)
                {
                    // The high setting comes from the platform's maximum IF gain; low gain is
                    // always 0 dB.
                    m_acqIQ.IFGain = IoUtils.DetermineIfGain(m_platformConfig.SafeGet<double>("MaxIfGainInDb"));
                }
                else
                {
                    m_acqIQ.IFGain = 0.0;
                }
            }

            bool isBandExtend = m_directive.SelectedIF == IFTypes.WideBand;

            // Real acquisitions stop any simulation task. ProviderSetupChunkCustom runs before
            // StandardIqSetup because StandardIqSetup reads acq.IFType, IFBW and CenterFrequency.
            if (SimMode == SimulationMode.None)
            {
                KillSimThread();
                ProviderSetupChunkCustom(isBandExtend);

                StandardIqSetup(m_config, m_acq, m_platformConfig, AcquisitionTech);
            }
            else
            {
                //This gets re-used on every chunk, so on the first one we need
                // to fire it up.
                PrepSimThread();
            }

            // Runs last because it sets AcquisitionPoints and, when gated, overrides the
            // TriggerDelay that StandardIqSetup just set.
            UpdateBatchAverage();
        }

        /// <summary>
        /// Applies the directive's IF choices. AcquisitionPoints set here is replaced by
        /// UpdateBatchAverage later in SetupChunk. The mapped LO mode is written back into
        /// m_config.LoMode, and StandardIqSetup then reads it again.
        /// </summary>
        protected virtual void ProviderSetupChunkCustom(bool bandExtend)
        {
            m_acqIQ.IFBW = m_directive.IFBW;
            m_acqIQ.AcquisitionPoints = m_directive.InpLength;
            m_acqIQ.IFType = m_directive.SelectedIF;
            m_acqIQ.IFWideMax = bandExtend;
            m_acqIQ.ExtendIfFlatness = PlatformUtils.GetWBExtendIfFlatness(m_directive.IFBW,m_platformConfig);
            m_acqIQ.PreFilterBW = m_directive.PrefiltBW;

            // BLOCK C69 THIS IS THE ONLY ALLOWED WAY TO GENERATE CCL TRIGGERS
            m_acqIQ.PxiTriggerOutput = m_config.SAInputOutputs.PxiAnaTriggerOut.ToPhysics();
            m_acqIQ.PxiTriggerOutputPolarity = m_config.SAInputOutputs.PxiAnaTriggerOutPolarity.ToPhysicsTrigOut();
            m_acqIQ.PxiTriggerOutputIndex = m_config.SAInputOutputs.PxiAnaTriggerOutLine;

            m_config.LoMode = LOMappingUtility.DetermineMappedLOMode(
                m_config.DetermineLoMode,
                m_config.LoMode,
                m_platformConfig,
                m_config.PhaseNoiseOpt,
                m_tech,
                m_config.Span,
                m_acq.IFBW,
                m_config.PNOMappingTable);
        }
        
        /// <summary>
        /// Sizes the record, in pairs, to cover the remaining passes. Example: inpLength 1024 at
        /// overlap 0.5 gives progress 512. With NAvg 4 and curAvg 1, req = 1024 + 3*512 = 2560,
        /// capped by m_maxInpLength. If the cap is 2048, three passes fit, and the next batch at
        /// curAvg 4 asks for 1024.
        /// </summary>
        private void UpdateBatchAverage()
        {
            double progress = (1 - m_spec.actualFftOverlapRatio) * m_spec.inpLength;
            // Pairs already consumed by earlier passes of this chunk; only gating uses it.
            int need = (int)((m_curAvg - 1) * progress);
            int req = m_spec.inpLength + (int)Math.Ceiling((m_NAvg - m_curAvg) * progress);
            
            m_curAcqPoints = Math.Min(req, m_directive.m_maxInpLength);

            if (m_config.GateState)
            {
                // Moves the gate start past time already consumed, wrapped to the gate length, and
                // shortens the gate by the same amount.
                double gateOffset = ((need / m_spec.sampleRate) % m_config.GateLength);
                double gateLength = m_config.GateLength;
                gateLength -= gateOffset; //This adjusts the length so the total per average still is the same

                int gateLengthPoints = (int)Math.Round(gateLength * m_spec.sampleRate, MidpointRounding.AwayFromZero);
                
                if (gateLengthPoints < m_spec.inpLength)
                {
                    //If we're cutting off less than the spec, ditch the gate offset
                    // so that we conform to the spec
                    gateOffset = 0;
                    gateLength = m_config.GateLength;
                    gateLength -= gateOffset; //This adjusts the length so the total per average still is the same

                    gateLengthPoints = (int)Math.Round(gateLength * m_spec.sampleRate, MidpointRounding.AwayFromZero);
                }
                
                // The record holds at least one full window and never more than the remaining
                // passes need.
                gateLengthPoints = Math.Max(gateLengthPoints, m_spec.inpLength);
                m_curAcqPoints = Math.Min(gateLengthPoints, m_curAcqPoints);

                // Replaces the plain gate delay set by StandardIqSetup with one that includes the
                // offset.
                m_acq.TriggerDelay = m_config.GateDelay + gateOffset;
            }

            m_acq.AcquisitionPoints = m_curAcqPoints;
        }

        /// <summary>
        /// Copies sweep settings onto any IIQPairsParams18 request. Besides the request, it may
        /// update config.SAInputOutputs.MixerSetup and MixerSetupIFType. The caller must already
        /// have set acq.IFType, IFBW and CenterFrequency, because the mixer, LO mode, trigger level
        /// and narrow-trigger logic read them.
        /// </summary>
        public static void StandardIqSetup(
            SweepParms config,
            IIQPairsParams18 acq,
            Hashtable platformConfig,
            AcquisitionTech tech)
        {
            acq.AuxIFOutType = config.SAInputOutputs.AuxIFOut.ToPhysics();
            acq.ArbIFOutFreq = config.SAInputOutputs.AuxIFFreq;

            // Other source types leave the request's data source fields unchanged.
            switch (config.DataSourceType)
            {
                case SweepSpec.DataSourceType.HadsSimulated:
                    acq.DataSourceLocationType = DataSource.LocationType.LocalModel;
                    acq.DataSourceSimulationType = DataSource.SimulationType.Default;
                    break;
                case SweepSpec.DataSourceType.HadsDirect:
                    acq.DataSourceLocationType = DataSource.LocationType.LocalCapturedData;
                    break;
                case SweepSpec.DataSourceType.HadsViLan:
                    acq.DataSourceLocationType = DataSource.LocationType.VisaWithClientRecordedData;
                    acq.DataSourceLocation = config.DataSourceParam;
                    break;
                case SweepSpec.DataSourceType.HadsRecorded:
                    acq.DataSourceLocationType = DataSource.LocationType.LocalRecordedData;
                    acq.DataSourceLocation = config.DataSourceParam;
                    acq.DataSourceSimulationType = config.PhysicsSimType;
                    break;
            }

            acq.ADCDither = PhysicsTypeRules.AdcDitherToPhysics(config.AdcDither);
            acq.DCCoupled = config.SAInputOutputs.DCCoupled;
            acq.ElecAttenuation = config.ElecAttenuation;
            acq.ElecAttBypass = config.BypassElecAttenuation;
            acq.ExternalReferenceFrequency = config.SAInputOutputs.ExternalReferenceFrequency;
            acq.UseExternalSwitchBox = config.SAInputOutputs.UseMPAdapter;
            acq.ExternalRxInSwitch = config.SAInputOutputs.MPAdapterInputPort.ToPhysics();
            acq.ExternalRxPreampOn = config.SAInputOutputs.MPAdapterPreamp;
            acq.ExternalReferenceLockBWType = config.SAInputOutputs.ExternalReferenceFreqLockBW.ToPhysics();
            acq.FrequencyReferenceSource = config.SAInputOutputs.FrequencyReferenceSource.ToPhysics();
            // Never negative. MaxMixerLevel -10 gives 0, and -4.5 gives ceil(-4.5) = -4, so 6.
            acq.IFGainOffset = Math.Max(0, 10+(int)Math.Ceiling(config.MaxMixerLevel));

            acq.LOMode = LOMappingUtility.DetermineMappedLOMode(
                config.DetermineLoMode,
                config.LoMode,
                platformConfig,
                config.PhaseNoiseOpt,
                tech,
                config.Span,
                acq.IFBW,
                config.PNOMappingTable);

            acq.LowBandSwitchBypass = config.BypassLowbandSwitch;
            acq.AutoFeGain = config.FeGain;
            acq.AutoFeGainMode = config.FeGainMode.ToPhysics();
            acq.SignalPathOptimization = config.SignalPathOptimizationMode;
            acq.MechAttenuation = config.MechAttenuation;
            acq.MechanicalAttenuatorBypass = config.BypassMechAttenuation;
            
            // Second input attenuation is sent only for input one on port one; otherwise the
            // request keeps its previous value.
            if (config.SAInputOutputs.RFSignalInput == RFSignalInput.InputOne && 
                config.SAInputOutputs.RFInputPort == RfInputPort.One)
                acq.SecondInputAttenuation = config.SecondInputAttenuation;

            // When the IF type differs from the cached one, the cache is updated first so that the
            // regenerated mixer setup matches the new IF. The setup is then deep-copied into the
            // request.
            if (acq.IFType != config.SAInputOutputs.MixerSetupIFType)
            {
                config.SAInputOutputs.MixerSetupIFType = acq.IFType;

                config.SAInputOutputs.MixerSetup 
                    = ExtMixUtil.GetNewMixerSetupFromPhysics(
                        config.SAInputOutputs.MixerSetup, 
                        config.SAInputOutputs.MixerSetupIFType);
            }

            acq.MixerSetup.DeepCopy(config.SAInputOutputs.MixerSetup);
            acq.PreAmpMode = config.PreampMode;
            
            acq.ResourceHandle = SAInputOutputPropertiesBase.ResolveResourceHandles(
                    config.SAInputOutputs.SystemResourcesLock,
                    config.ResourceLock, "FftBucketProvider.CommonSetup");

            acq.SignalInput = config.SAInputOutputs.RFSignalInput.ToPhysics(config.SAInputOutputs.RFInputPort);
            acq.UseRFPreselector = config.SAInputOutputs.UseRFPreselector;
            acq.RFPresel_BandLock = config.RFPresel_BandLock.ToPhysics();
            acq.RFPresel_CalPath = config.RFPresel_CalPath;
            acq.RFPresel_DDSFrequency = config.RFPresel_DDSFrequency;
            acq.RFPresel_FilterTuningFrequency = config.RFPresel_FilterTuningFrequency;

            if (config.TriggerType == Types.TriggerSource.FrequencyMaskTrigger)
            {
                acq.FrequencyMaskTriggerSetup = config.FMTSetup;
            }

            // Unboxing cast; it throws if the platform key is missing.
            bool wbAllowsTrigNarr = (bool)platformConfig["RfBurstTriggerNarrowAllowedOnWbdif"];

            // Ensure narrow bandwidth instruments have IF set to Narrow for trigger
            bool disableNarrowTrigger = false;
            // Whichever request type is passed, the narrow RF-burst trigger is disabled when it
            // uses the wideband IF and the platform does not allow narrow triggering there.
            IQPairsRequest stdIQPairsRequest = acq as IQPairsRequest;
            if (stdIQPairsRequest != null)
            {
                disableNarrowTrigger = !wbAllowsTrigNarr &&
                                       stdIQPairsRequest.IFType == IFTypes.WideBand;
            }

            RealTimeSARequest realTimeSaRequest = acq as RealTimeSARequest;
            if (realTimeSaRequest != null)
            {
                disableNarrowTrigger = !wbAllowsTrigNarr &&
                                       realTimeSaRequest.IFType == IFTypes.WideBand;
            }

            // A timeout of 0 is used when auto trigger is off.
            acq.TriggerTimeout = (config.AutoTrigger ? config.AutoTriggerTime : 0.0);
            acq.ForceFrameTrigSync = config.ForceFrameTrigSync;
            acq.FrameTriggerPeriod = config.TriggerTimerPeriod;
            acq.FrameTriggerSync = config.TriggerTimerSyncSource.ToPhysics(config.PxiBackplaneTrigInLine);
            // Period-trigger sync to IF overload becomes preselector overload when a narrow burst
            // bandwidth is selected or narrow triggering is disabled.
            if (acq.FrameTriggerSync == PeriodTrigSyncSource.IFOverload && (config.RfBurstTriggerBandwidth == RfBurstTriggerBandwidth.Narrow
                || disableNarrowTrigger))
            {
                acq.FrameTriggerSync = PeriodTrigSyncSource.PreselOverload;
            }
            acq.FrameTrigOffsetOnce = config.TriggerTimerOffset;

            // determine trigger source
            if (!config.GateState)
            {
                acq.TriggerSource = config.TriggerType.ToPhysics(config.PxiBackplaneTrigInLine);
                acq.TriggerSlope = config.TriggerSlope.ToPhysics();

                if (config.TriggerDelayState)
                {
                    acq.TriggerDelay = config.TriggerDelay;
                }
                else
                {
                    acq.TriggerDelay = 0.0;
                }

                if (config.TriggerHoldoffState)
                {
                    acq.TriggerHoldoff = config.TriggerHoldoff;
                }
                else
                {
                    acq.TriggerHoldoff = 0.0;
                }

                if (
                    IsTriggerLevelInAbsolutePower(
                        acq.TriggerSource,
                        config.RfBurstTriggerLevelType,
                        acq.FrameTriggerSync))
                {
                    // Absolute-power levels are shifted by the external amp gain less the amp
                    // correction at acq.CenterFrequency, so the request must already be tuned.
                    acq.TriggerLevel = config.TriggerLevel + config.ExtAmpGain - GetAmpCorValue(config, acq.CenterFrequency);
                }
                else
                {
                    acq.TriggerLevel = config.TriggerLevel;
                }
            }
            else
            {
                // Set up for gated sweeping

                ///BLOCK C116 Logic determines what trigger source to use for gated sweeps. This is not exposed on the hardware interface and is completely logic based.
                acq.TriggerSource = config.GateSource.ToPhysics(config.PxiBackplaneTrigInLine);
                acq.TriggerDelay = config.GateDelay;
                acq.TriggerSlope = config.GatePolarity.ToPhysics();

                if (IsGateSourceLevelInAbsolutePower(acq.TriggerSource, 
                    acq.FrameTriggerSync))
                {
                    acq.TriggerLevel = config.GateLevel + config.ExtAmpGain - GetAmpCorValue(config, acq.CenterFrequency);
                }
                else
                {
                    acq.TriggerLevel = config.GateLevel;
                }

                // Don't even allow it to be set High from the Interface if not using Peripheral board
                // i.e. in Dove S2M. Not suppoused to be !X270 and !Dove, but !=Not supposed to.
                if (!PlatformUtils.LOCanSweep(platformConfig)
                    && acq.GetType() == typeof(IQPairsRequest))
                {
                    if (config.TriggerHoldoffState)
                    {
                        acq.TriggerHoldoff = config.TriggerHoldoff;
                    }
                    else
                    {
                        acq.TriggerHoldoff = 0.0;
                    }
                }
                else if (config.GateHoldoffAuto)
                {
                    acq.TriggerHoldoff = 0.0;
                }
                else
                {
                    acq.TriggerHoldoff = config.TriggerHoldoff;
                }
            }

            acq.Trigger1Output = config.SAInputOutputs.Trigger1Out.ToPhysics();
            acq.Trigger1OutputPolarity = config.SAInputOutputs.Trigger1OutPolarity.ToPhysicsTrigOut();

            acq.Trigger2Output = config.SAInputOutputs.Trigger2Out.ToPhysics();
            acq.Trigger2OutputPolarity = config.SAInputOutputs.Trigger2OutPolarity.ToPhysicsTrigOut();

            acq.UsePreSelector = config.UsePreselector;
            acq.PreSelectorOffset = config.PreselectorOffset;

            acq.RelativeWBBurstTrigger = config.RfBurstTriggerLevelType == RfBurstTriggerLevelType.Relative;

            // An RF-burst source is replaced by SignalAnalyzer for narrow bandwidth, relative
            // level or a disabled narrow trigger.
            if (acq.TriggerSource == TriggerSource.RfBurst)
            {
                if (config.RfBurstTriggerBandwidth == RfBurstTriggerBandwidth.Narrow || acq.RelativeWBBurstTrigger
                    || disableNarrowTrigger)
                {
                    acq.TriggerSource = TriggerSource.SignalAnalyzer;
                }
            }

            acq.TriggerGlitchMaskLow = config.TriggerGlitchMaskLow;
            acq.TriggerGlitchMaskHigh = config.TriggerGlitchMaskHigh;

            // In auto mode, low-noise is on only with low LO mode, RBW at most 9.5 kHz, the
            // preselector in use and min(span, FFT width) at most 600 kHz. For example, RBW 3 kHz,
            // span 500 kHz and width 1 MHz gives true.
            if (config.YtfLowNoise == OnOffAuto.Auto)
            {
                if (acq.LOMode == LOMode.Low)
                {
                    bool enableYtfLowNoise = config.ResolutionBW <= 9500.0;
                    enableYtfLowNoise &= config.UsePreselector;
                    double minSpanAndFftWidth = Math.Min(config.Span,config.FftWidth);
                    enableYtfLowNoise &= minSpanAndFftWidth <= 600000.0;

                    acq.YtfLowNoise = enableYtfLowNoise;
                }
                else
                {
                    acq.YtfLowNoise = false;
                }
            }
            else
            {
                acq.YtfLowNoise = config.YtfLowNoise == OnOffAuto.On;
            }

            // Tell Physics that we plan on doing some setup on the User port of the IO Board.
            acq.CustomUserPortEnabled = true;
            acq.IOBCustomOutput = config.SAInputOutputs.IobCustomOutput;
            acq.SetupOnly = config.SetupOnly;
        }

        /// <summary>
        /// Starts one acquisition from one of three sources: replay buffers (delivered
        /// synchronously), physics (completion arrives later in PhysicsComplete), or the simulation
        /// task. Does nothing once an abort is pending.
        /// </summary>
        protected void Acquire()
        {
            Trace.WriteLineIf(m_debug.TraceVerbose, "Acquire", m_name);
            lock (m_syncRoot)
            {
                if (m_abort)
                {
                    return;
                }

                if (m_rerun)
                {
                    // Each call takes the next replay buffer, in order.
                    m_dspBuffer = m_rerunData[m_rerunIndex];
                    m_rerunIndex++;

                    SignalNewData();
                }
                else if ((m_physics != null && SimMode == SimulationMode.None))
                {
                    // Reset before Process so that the callbacks for this acquisition can be
                    // checked against it.
                    m_physicsIdle = false;
                    m_abortCompleted = false;
                    m_normalCompleted = false;

                    // INTENSE. Physics Scream testing caused some bad cases. Found that Pipelined Acq needs to be switched off
                    // in certain cases. This needs to get added to physics.
                    // User should be able to work around this by not triggering too often for these types of 
                    // sweeps.
                    if ((m_directive.FftPerSpan > 1) || m_spec.averagePasses > 1)
                    {
                        // Set whenever a span needs several chunks or average passes; nothing
                        // shown here sets it back.
                        m_acqBuffer.PipelinedAcqEnabled = false;
                    }
                    m_acqBuffer.Process();
                }
                else
                {
                    //Run Simulation instead.
                    m_simBlock.Set();
                    return;
                }
            }
        }

        // Implementation of IBucketProvider.UpdateSweepingState to pass to Physics.
        public override bool UpdateSweepingState
        {
            get
            {
                return m_acqBuffer.UpdateSweepingState;
            }
            set
            {
                m_acqBuffer.UpdateSweepingState = value;
            }
        }

        /// <summary>
        /// Marks physics idle and records the abort, so a late PhysicsComplete for the same
        /// acquisition is ignored.
        /// </summary>
        private void PhysicsAbortComplete(object sender, object args1)
        {
            Trace.WriteLineIf(m_debug.TraceVerbose, "PhysicsAbortComplete", m_name);
            lock (m_syncRoot)
            {
                if (m_physicsIdle)
                    Trace.WriteLineIf(m_debug.TraceError,
                        "Got AbortComplete after already complete (bad)", m_name);

                m_physicsIdle = true;
                m_abortCompleted = true;
                SignalAborted();
            }
        }

        /// <summary>
        /// This is a callback from the PHYSICS request object when the processed data from a IQ capture is
        /// complete. Until this point we have the callback inside the PHYSICS class so we could better trap the 
        /// re-calculation of an IF or cal before it was used in this class.
        /// </summary>
        /// <param name="sender">Who sent the event (the PHYSICS request)</param>
        /// <param name="output">Event argument for the complete capture.</param>
        private void PhysicsComplete(object sender, object output)
        {
            RfIQAcqBuffer.RfIQAcqBufferEventArgs buf = (RfIQAcqBuffer.RfIQAcqBufferEventArgs)output;
            //It's faster to copy the data here rather than FetchDataFloatInto since we just wanna read it.
            // FetchDataFloatInto copies on every call.

            lock (m_syncRoot)
            {
                if (m_abort)
                    return;

                if (m_normalCompleted)
                {
                    Trace.WriteLineIf(m_debug.TraceError,
                        "Redundant PhysicsCompletes, ignoring (bad)", m_name);
                    return;
                }
                else if (m_abortCompleted)
                {
                    Trace.WriteLineIf(m_debug.TraceError,
                        "PhysicsComplete after PhysicsAbortComplete (bad)", m_name);
                    return;
                }

                m_physicsIdle = true;
                m_normalCompleted = true;

                bool physicsError = false;
                int acqPoints;
                double actualSampleRate;
                // Also sets m_overloadNeedsRetry, which ProcessRawData reads.
                PhysicsInformation[] info = TechSpecificComplete(buf, out acqPoints, out actualSampleRate);

                if (info.Length > 0)
                {
                    SignalAcquisitionError(info);

                    // PHYSICS info message about turning pre-amp on is ok.  Instrument-level S/W can ignore it.
                    // If warning indicates corresponding result has error equal to zero, we can ignore it.
                    foreach (PhysicsInformation minfo in info)
                    {
                        // Every error-severity item counts except number 84; warnings and info
                        // never count.
                        if (minfo.Severity == InformationType.Error &&
                            minfo.Number != 84)
                        {
                            physicsError = true;
                        }
                    }
                }

                // exit early for midway simulation, base assumes we got data
                if (physicsError && acqPoints == 0)
                {
                    SignalComplete();
                    return;
                }

                // m_dspBuffer refers to the event's array rather than filling a buffer of its own.
                m_dspBuffer = buf.DataFloat.InnerArray();

                // For IQ Outputs output there are NANs in the first part of the data, overwrite as invalid 
                if (m_config.SAInputOutputs.AuxIFOut == AuxIFOutMode.IqBB || m_config.SAInputOutputs.AuxIFOut == AuxIFOutMode.IqIF)
                {
                    // Possible new count is full points used.  Might require too much data.
                    int pointsToUse = Math.Min(m_dspBuffer.Length, (acqPoints * 2));

                    // Ensure do not enter NANs into buckets.
                    for (int x = 0; x < pointsToUse; x++)
                        m_dspBuffer[x] = float.Epsilon;
                }

                if (physicsError == false)
                {
                    // This validation doesn't apply if physics has said there IS an error.  See early-return above
                    ValidatePhysicsData(acqPoints, buf, actualSampleRate);
                }

                // Everything is valid, with or without fixes, tell instrument-level S/W
                SignalNewData();
            }
        }

        /// <summary>
        /// Compares the delivered pair count with m_curAcqPoints. On a mismatch the record is
        /// replaced by zeros of max(m_curAcqPoints, InpLength) pairs, so ProcessRawData's windows
        /// stay in range. Example: 2048 expected with a 4000-float array gives 2000 pairs, which is
        /// a mismatch, so 4096 zeros.
        /// </summary>
        protected virtual void ValidatePhysicsData(int acqPoints, RfIQAcqBuffer.RfIQAcqBufferEventArgs buf, double actualSampleRate)
        {
            //Check the data and tell the entire story.
            bool replaceDataWithZeros = false;

            // IQ data arrives as pulse, not RngPrt[].  Length of data array is two longer
            // than the acquired IQ sample size.	

            int actualSize = Math.Min(acqPoints, buf.DataFloat.Length / 2);
            // The size this provider asked for in UpdateBatchAverage.
            int ourSize = m_curAcqPoints;
            if (actualSize != ourSize)
            {
                string actual;
                if (acqPoints != ourSize)
                    actual = "  IQData.AcquisitionPoints = " + acqPoints;
                else
                    actual = "  IQData.Data.Length = " + (buf.DataFloat.Length / 2) + " (pairs)";

                string context = "Expected: " + Convert.ToString(ourSize) + actual;

                Trace.WriteLineIf(m_debug.TraceError, "Incorrect # of pairs from physics. " + context, m_name);

                AssertUtil.DebugAssert(m_name, acqPoints >= ourSize,
                    "Incorrect # of pairs from physics. ", context);
                replaceDataWithZeros = true;
            }

            if (replaceDataWithZeros)
            {
                m_dspBuffer = new float[Math.Max(m_curAcqPoints, m_directive.InpLength) * 2];
                for (int i = 0; i < m_dspBuffer.Length; i++)
                    m_dspBuffer[i] = 0f;
            }

            // A sample-rate mismatch is only logged; the data is still used.
            if (actualSampleRate != m_directive.Spec.sampleRate)
            {
                Trace.WriteLineIf(m_debug.TraceError, "Predicted samplerate does not match actual - P: " + Convert.ToString(m_directive.Spec.sampleRate) + " A: " + Convert.ToString(actualSampleRate));
            }
        }

        /// <summary>
        /// Virtual so that other techniques can read their own attributes. It must set
        /// m_overloadNeedsRetry and return the physics information. The sample rate is the inverse
        /// of the interval: 1e-6 s gives 1e6.
        /// </summary>
        protected virtual PhysicsInformation[] TechSpecificComplete(RfIQAcqBuffer.RfIQAcqBufferEventArgs buf, out int acqPoints, out double actualSampleRate)
        {
            PhysicsInformation[] info = buf.Attributes.ResultInformation;
            m_overloadNeedsRetry = buf.Attributes.ADCOverRange;
            acqPoints = buf.Attributes.AcquisitionPoints;
            actualSampleRate = 1 / buf.Attributes.SampleInterval;

            return info;
        }

        /// <summary>
        /// Runs on the simulation task without taking m_syncRoot. The buffer is reused when it
        /// already holds length pairs and is reallocated otherwise; the length is at least 1.
        /// </summary>
        private void GenerateFakeIQ()
        {
            if (SimMode == SimulationMode.None) return;

            int length = m_curAcqPoints;
            if (length <= 0) length = 1; //Just in case..

            if (m_dspBuffer == null || m_dspBuffer.Length < length * 2)
                m_dspBuffer = new float[length * 2];

            if (SimMode == SimulationMode.Line)
            {
                ParallelBatch.For(0, length, (start, end) =>
                {
                    for (int i = start; i < end; i++)
                        m_dspBuffer[i] = 1f;
                });
            }
            else if (SimMode == SimulationMode.Noise)
            {
                ParallelBatch.For(0, length, (start, end) =>
                {
                    // Each parallel batch seeds from the shared Random and then steps with
                    // first*4311 % 10000, so values stay in [0, 0.01).
                    int first = _simRand.Next(10000);
                    for (int i = start; i < end; i++)
                    {
                        m_dspBuffer[i] = (float)first / 1000000f;
                        first = first * 4311 % 10000;
                    }
                });
            }
            else if (SimMode == SimulationMode.Sine)
            {
                ParallelBatch.For(0, length, (start, end) =>
                {
                    for (int j = start; j < end; j++)
                    {
                        double d1 = (double)(length) / (double)(m_directive.Spec.sampleRate);
                        double d2 = Math.Sin(j * d1);
                        float fd3 = (float)d2;

                        if (m_directive.Spec.iqCapture)
                        {
                            m_dspBuffer[j * 2] = fd3;
                            m_dspBuffer[j * 2 + 1] = fd3;
                        }
                        else
                        {
                            m_dspBuffer[j] = fd3;
                        }
                    }
                }
                );
            }
            else
            {
                Trace.Assert(false, "Invalid simulation type");
            }
        }

        /// <summary>
        /// The simulation task, the event that releases it once per acquisition, and its stop flag.
        /// PrepSimThread creates all three and KillSimThread tears them down.
        /// </summary>
        protected Task m_simThread;
        protected ManualResetEvent m_simBlock;
        protected bool m_killThread;
        private bool _allowFftManualSweepTime;

        /// <summary>
        /// Does nothing if the task already exists, so SetupChunk can call it for every chunk.
        /// </summary>
        protected void PrepSimThread()
        {
            if (m_simThread != null) return;

            m_killThread = false;
            m_simBlock = new ManualResetEvent(false);
            m_simThread = new Task(SimulationThread);
            m_simThread.Start();
        }

        /// <summary>
        /// Sets the stop flag before waking the task, so it leaves its loop instead of generating
        /// another record. It then waits for the task to finish before releasing it.
        /// </summary>
        protected void KillSimThread()
        {
            if (m_simThread == null) return;

            m_killThread = true;
            m_simBlock.Set();
            m_simThread.Wait();
            m_simThread.Dispose();
            m_simThread = null;
        }

        /// <summary>
        /// Reset right after waking makes each Set from Acquire produce exactly one record. The
        /// stop flag is checked before generating, so a wake from KillSimThread produces none.
        /// </summary>
        protected void SimulationThread()
        {
            do
            {
                m_simBlock.WaitOne();
                m_simBlock.Reset();

                if (m_killThread) return;

                GenerateFakeIQ();
                SignalNewData();
            }
            while (!m_killThread);
        }

        /// <summary>
        /// A null config gives false. Otherwise arbitrary sampling is enabled when the platform
        /// offers any arbitrary rate and either the LO cannot sweep or manual FFT sweep time is
        /// allowed.
        /// </summary>
        private static bool ArbitrarySampleRateEnable(Hashtable platformConfig, bool allowFftManualSweepTime)
        {
            bool enableArb = false;

            if (platformConfig == null)
            {
                return false;
            }

            // Only turn this on if LO is FFT, or manual time is allowed
            bool anyArb = platformConfig.SafeGet<bool>("AnyArbSampleRateAvailable", false, true);
            bool loCanSweep = platformConfig.SafeGet<bool>("LOCanSweep", false, true);
            bool fftAllowed = !loCanSweep || allowFftManualSweepTime;

            enableArb = anyArb && fftAllowed;
            return enableArb;
        }

        /// <summary>
        /// Hook read by Setup into spec.forceSingleChunk before the directive is configured.
        /// </summary>
        protected virtual bool ShouldForceSingleChunk()
        {
            return false;
        }

        /// <summary>
        /// Set it before Initiate: ResetRunSettings prepares the bundle only when this is true, and
        /// ProcessRawData clears it after storing one sweep.
        /// </summary>
        public bool RecordData
        {
            get
            {
                return m_record;
            }

            set
            {
                m_record = value;
            }
        }
    }
}
