using Agilent.SA.InstInterfaces;
using Keysight.SA.Data;
using System;
using System.Collections;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using Agilent.Common.Data;
using Agilent.Common.MemoryManager;
using Agilent.Physics;
using Agilent.SA.Dsp.NetSA;
using Agilent.SA.MAC;
using Agilent.SA.PlatformDatabase;
using Agilent.SA.RathMath;
using Agilent.SA.StateMachine;
using Agilent.SA.SystemInternal;
using Agilent.SA.Types;
using Agilent.SA.Utils;
using Agilent.SAPhysics;
using Agilent.SAPhysics.Interfaces.Data;
using Agilent.SAPhysics.NoiseSource;
using Agilent.SAPhysics.Raw;
using Agilent.SAPhysics.Tasks.PeakSearch.v1;
using Agilent.SAPhysics20;
using Agilent.SAPhysics5;

namespace Agilent.SA.GPSA
{
    /// <summary>
    /// Runs sweeps through a StateRunner driving GpsaEngineSM and republishes the results to
    /// clients. State machine callbacks arrive on the runner's thread. m_idleEvent is reset when a
    /// cycle starts and set when it ends, and most waits in this class block on it.
    /// </summary>
    public class GpsaEngine : MarshalByRefObject, IGpsaSMCallbacks, IDisposable, IArrayManager
    {
        /// <summary>
        /// Represents all the GpsaEngine Data structures.
        /// The first 3 are in order of inclusiveness.  So, if BaseSweep is reported, all of the 
        /// remaining items should be updated also.  Similarly, if UserTraces is reported,
        /// Limits should also be updated, but not BaseSweep.
        /// The others are independent
        /// </summary>
        public enum Data
        {
            /// <summary>
            /// DataChangedInternal compares these values with &lt;=, so the numeric order decides
            /// which updates run. A value triggers every stage from its own level down the list.
            /// DRITrace updates only the DRI trace, and no other value updates it.
            /// </summary>
            BaseSweep = 0,
            UserTracesRecalled,
            UserTraces,
            Limits,
            BaseMarkers,
            Markers,
            PeakSearches,
            BandFunctions,
            NdBPoints,
            DRITrace
        }

        /// <summary>
        /// Diagnostic trace switch for this engine
        /// </summary>
        private static TraceSwitch m_debug = new DiagTraceSwitch("GpsaEngine", "GPSA Meas Engine");

        /// <summary>
        /// A Simple EventArgs containing an enum value indicating what was changed
        /// </summary>
        public class DataChangeEventArgs : EventArgs
        {
            public Data ChangedData;

            public DataChangeEventArgs(Data whatChanged)
            {
                ChangedData = whatChanged;
            }
        }

        /// <summary>
        /// Fired after a complete set of data is available
        /// </summary>
        public event EventHandler ResultsChanged;

        /// <summary>
        /// Fired after the requested amount of sweeps has been acquired
        /// </summary>
        public event EventHandler Completed;

        /// <summary>
        /// Signal GpsaEngine clients that something _really_ bad just happened.
        /// </summary>
        /// <remarks>
        /// The only client expected is the GUI.  It should fail fast and hard (Environment.Exit(1), no UI callbacks)
        /// to limit recursion of an issue that seems to leave the UI in a bad spot that recovery isn't possible
        /// and can cause other odd issues -- see SSA-32983 for example pop-up manner
        /// </remarks>
        public event UnhandledExceptionEventHandler FatalError;

        /// <summary>
        /// Fired when a new peak search is complete
        /// </summary>
        public event PkSearchDelegate PeakSearchComplete;

        public event EventHandler SNSConnected;
        public event EventHandler EEPROMReadComplete;
        public event EventHandler EEPROMReadFailure;

        /// <summary>
        /// The engine is beginning playback measurements
        /// (which can happen because the engine was set back to normal after being paused,
        /// or it can happend because you've adjusted measurement parms that require
        /// you to hit trigger to display accurate results -- i.e. when turning storage off)
        /// </summary>
        public event EventHandler PlaybackStarting;


        /// <summary>
        /// The current measurement cycle is complete.
        /// </summary>
        public event EventHandler PlaybackComplete;

        /// <summary>
        /// The engine is starting to pause.
        /// </summary>
        public event EventHandler Pausing;

        /// <summary>
        /// The engine is now paused.
        /// </summary>
        public event EventHandler Paused;

        /// <summary>
        /// The engine has resumed from pause.
        /// </summary>
        public event EventHandler Resumed;

        /// <summary>
        /// A pause was aborted.
        /// </summary>
        public event EventHandler PauseAborted;

        /// <summary>
        /// Trace whose storage InitialPlaybackAfterPause reads as storage trace 1.
        /// </summary>
        int _powergramStorageTraceIndex = 6;
        public int PowergramStorageTraceIndex
        {
            get { return _powergramStorageTraceIndex; }
            set { this._powergramStorageTraceIndex = value; }
        }

        /// <summary>
        /// Trace whose storage InitialPlaybackAfterPause reads as storage trace 0.
        /// </summary>
        int _spectrogramStorageTraceIndex = 0;
        public int SpectrogramStorageTraceIndex
        {
            get { return this._spectrogramStorageTraceIndex; }
            set { this._spectrogramStorageTraceIndex = value; }
        }

        /// <summary>
        /// This is used by the legacy to specify that the user traces are not to be destroyed when
        /// trying to clean up before the StateMachine is processed.
        /// When the StateMachine is Stop'ed with the StopON enabled (and its a full stop to reconfigure, not
        /// just to Pause), we need to make sure that we don't destroy the User traces so as to allow the
        /// legacy cod that wangs on the UserTrces property during trace configurations not to crash.
        /// Unfortunately, the Stop code also gets called when the user clicks on the Stop button, in which case
        /// we need the UserTraces to be destroyed.  
        /// I added this variable because I couldn't find another way to pass this information along to
        /// the ReleaseResources function without breaking other code that uses the GpsaEngine DLL and thus
        /// could cause unknown side effects.
        /// </summary>
        bool _keepTraceResource = false;

        #region Local Members

        /// <summary>
        /// This is busy unless we are not currently acquiring.  Used by the state machine.
        /// </summary>
        private ManualResetEvent m_idleEvent;

        /// <summary>
        /// True if we are in the process of aborting and should not fire results events.
        /// </summary>
        private bool m_aborting = false;

        /// <summary>
        /// The state machine runner driving this engine.
        /// </summary>
        private StateRunner m_stateRunner;

        /// <summary>
        /// True when a restart has been issued and the next data change should be skipped.
        /// </summary>
        private bool m_restart_pending;

        /// <summary>
        /// True when a pause was requested while a sweep was running.
        /// </summary>
        private bool m_pausedWhileRunning;

        /// <summary>
        /// True while the engine is paused.
        /// </summary>
        private bool m_paused;

        /// <summary>
        /// True when the last start left a paused state.
        /// </summary>
        private bool m_resumed;

        /// <summary>
        /// True while a data change is queued on another thread.
        /// </summary>
        private bool m_dataChangePending;

        /// <summary>
        /// Guards m_dataChangePending only.
        /// </summary>
        private object m_dataChangedLock = new object();

        /// <summary>
        /// Static, so SNSConnected raises are serialized across every engine instance.
        /// </summary>
        private static object m_SNSConnectedLockValue = new object();

        /// <summary>
        /// Do when we get a playback cycle complete. Could be due to a next cycle or pause request.
        /// </summary>
        private bool m_doInitialLoadOfDataAfterPause = true;

        public bool DoInitialLoadOfDataAfterPause
        {
            get { return this.m_doInitialLoadOfDataAfterPause; }
            set { this.m_doInitialLoadOfDataAfterPause = value; }
        }

        private bool m_supportSteppedBucket = false;

        public bool SupportSteppedBucket
        {
            get { return m_supportSteppedBucket; }
            // Writes straight through to the sweep inputs, so it must not be set after Dispose has
            // cleared m_sweep.
            set
            {
                m_supportSteppedBucket = value;
                m_sweep.Inputs.SteppedBucketEnable = (m_supportSteppedBucket ? OnOffAuto.On : OnOffAuto.Off);
            }
        }


        /// <summary>
        /// True if this engine is shutting down and not suppose to fire UI events.
        /// </summary>
        private bool m_disposing;


        /// <summary>
        /// The default platform configuration paramters.  Values in here can be overridden by a specific InstMode.
        /// Some are mandatory, but the keys that aren't required can be added if missing by BuildFakePlatformDatabase()
        /// when the GpsaEngine isn't using a SA service to provide data.
        /// </summary>
        private Hashtable m_config;

        /// <summary>
        /// The Sweep engine object.
        /// </summary>
        private SweepEngine m_sweep;



        /// <summary>
        /// A list of all user (non ndb, peak search, marker or limit) traces
        /// </summary>
        private UserTraceHandler m_userTraces;

        /// <summary>
        /// The DRI trace handler, so that we can extract the DRI trace on-demand.
        /// We're trying to replace the "DistanceToIndefinitePersistence" enum concept (an indirect
        /// way to refer to a DRI trace) with a boolean function that determines if this user trace
        /// supports DRI or not, and thereby conveying information not usually found in the UI.
        /// <note>
        /// Since the DRI trace is not user exposed very much, it will follow along the same lines
        /// of the ndB and other internal traces. We basically write to it internally.  We also feed
        /// the Limit trace from it so that we get faster user trace updates on that Limit trace, but
        /// that doesn't mean that people can/should calculate/process off of the Limit line.
        /// </note>
        /// </summary>
        private DRITraceHandler m_driHandler;

        /// <summary>
        /// The manager of the markers (and I mean ALL the markers, across various traces/wnd/dimensions)
        /// </summary>
        private MarkerHandler m_markers;

        /// <summary>
        /// The manager of the limit lines
        /// </summary>
        private LimitHandler m_limitHandler;

        /// <summary>
        /// The manager of the ndb data points (not the averages, or ndBv)
        /// </summary>
        private NdBPointHandler m_ndbPoints;

        /// <summary>
        /// The manager of the band functions
        /// </summary>
        private BandFunctionHandler m_bandfcts;

        /// <summary>
        /// The manager of the peak search data points
        /// </summary>
        private PeakSearchHandler m_pkSearchHandler;

        /// <summary>
        /// The manager of the freq cnt data points (I bet it only supports 2 basically...one for each measurement type)
        /// </summary>
        private FreqCountHandler m_freqCountHandler;

        private SigTrackHandler m_sigTrackHandler;

        /// <summary>
        /// The analog demod connect for AM, FM and Phase Demod listen capabilities.
        /// </summary>
        private AnalogDemodListen m_analogDemod;

        private NoiseSourceControl m_NoiseSourceControls;

        /// <summary>
        /// Hardware data cache to speed up read of register values
        /// </summary>
        private HwDataProvider m_hwData;

        private const string m_name = "GpsaEngine";
        private const string m_smName = "GpsaEngineSM"; // for diagnostic messages

        protected IMessageService m_messageServiceRef;

        private EventHandler m_SNSConnectedDelegate;
        private EventHandler m_ENRDataReadCompleteDelegate;
        private EventHandler m_NoiseSourceRequestFailureDelegate;

        public bool SNSConnectedState
        {
            get { return m_NoiseSourceControls.SNSConnectedState; }
        }

        #endregion

        #region Constructors

        ArrayManagerObserver m_arrManObserver;

        /// <summary>
        /// Order matters: m_config and m_arrManObserver must exist before SweepEngine is built from
        /// them. m_sweep must exist before ConnectEvents and before every handler built on its Data
        /// or Inputs.
        /// </summary>
        public GpsaEngine(PhysicsRequestFactory acqSource, Hashtable platformConfig,
            ArrayManagerObserver parentArrManObserver, int numUserTraces)
        {
            PhysicsRequestFactory physicsSource = acqSource;
            if (platformConfig != null)
            {
                m_config = platformConfig;
            }
            else
            {
                m_config = BuildFakePlatformDatabase();
            }
            // Starts signaled, so the first Execute or ReleaseResources does not block.
            m_idleEvent = new ManualResetEvent(true);
            m_hwData = new HwDataProvider(physicsSource);

            m_arrManObserver = new ArrayManagerObserver();
            m_arrManObserver.AllocateArraySegments += OnAllocateArraySegments;
            m_arrManObserver.AddParentArrayManagerObserver(parentArrManObserver);

            // config the sweepdata engine
            m_sweep = new SweepEngine(physicsSource, m_config, m_arrManObserver, this, 100001, m_hwData)
            {
                AllowFft = true,
                FftConfigType = default(FftConfigType),
            };

            m_sweep.Inputs.SAInputOutputs.DebugName = "GpsaSweep";
            ConnectEvents();
            m_sweep.AlwaysReallocOnResize = false;  // we want to be sure to always have our user trace buffers be the same size as our sweep engine data buffers so that we don't thrash on memory allocs because we were two different lengths

            // Any value under LegacyEmuMode that is not an IEnumParameter counts as absent and
            // selects the standard handlers. BuildFakePlatformDatabase leaves the key out.
            IEnumParameter emu = m_config["LegacyEmuMode"] as IEnumParameter;
            if (emu == null)
            {
                // CreateUserTraceHandler is virtual and called here, so an override runs before a
                // derived constructor's body.
                m_userTraces = CreateUserTraceHandler(numUserTraces, m_sweep.Data, m_sweep.TraceStorage);
            }
            else
            {
                m_userTraces = new LegacyUserTraceHandler(numUserTraces, m_sweep.Data);
            }
            // Built on sweep data 0; UpdateDRITrace also passes Data[0].
            m_driHandler = new DRITraceHandler(m_sweep.Data[0]);


            // One count sizes markers, peak searches, band functions, ndB points and the frequency
            // counter, so a marker index is valid in each.
            int numMarkers = 12;
            m_markers = new MarkerHandler(numMarkers);

            m_limitHandler = new LimitHandler(6, m_userTraces);
            // Each limit reports through DataChanged(Data.Limits), which also reruns markers, band
            // functions and ndB points.
            foreach (Limit l in m_limitHandler.Items)
            {
                // limit objects will point to data that changes under them often, so we want to be able
                // to signal this without actually reassigning limit objects.
                l.DataChanged = delegate() { this.DataChanged(Data.Limits); };
            }

            m_pkSearchHandler = new PeakSearchHandler(numMarkers);

            IEnumParameter legacyEmu = m_config["LegacyEmuMode"] as IEnumParameter;
            if (legacyEmu == null)
            {
                // Signal tracking follows peak search 0 and marker 0.
                m_sigTrackHandler = new SigTrackHandler(m_pkSearchHandler.Items[0], m_markers[0]);
            }
            else
            {
                m_sigTrackHandler = new LegacySigTrackHandler(m_pkSearchHandler.Items[0], m_markers[0]);
            }

            m_bandfcts = new BandFunctionHandler(numMarkers, m_hwData);
            m_ndbPoints = new NdBPointHandler(numMarkers);

            m_analogDemod = new AnalogDemodListen(physicsSource);
            // Analog demod completion and abort feed the same state machine events as the sweep.
            m_analogDemod.Completed += PhysicsComplete;
            m_analogDemod.Aborted += PhysicsAborted;

            m_freqCountHandler = null;
            object fCntSetting = m_config["FrequencyCountAvailable"];
            // Only a boxed true enables the counter. Otherwise m_freqCountHandler stays null and
            // StartFreqCount completes the step at once.
            bool fCntAvailable = (fCntSetting is bool) && (bool)fCntSetting;
            if (fCntAvailable)
            {
                m_freqCountHandler = new FreqCountHandler(physicsSource, m_config, m_arrManObserver, m_sweep.Inputs,
                    m_markers.Items, m_userTraces, numMarkers);
                m_freqCountHandler.AllComplete += FreqCountComplete;
            }
            Trace.WriteLineIf(m_debug.TraceInfo, "MeasEngine constructed", "GPSAMeasEngine");

            // Initialize noise source controls if available
            IPhysicsRequestFactories phyService = InstrumentServiceProvider.GetService<IPhysicsRequestFactories>();
            // Without this service no noise source controls or delegates exist, and the
            // NoiseSource* methods and ReadENRFromSNS must not be called.
            if (phyService != null)
            {
                string hostName = phyService.HostName;
                m_NoiseSourceControls = new NoiseSourceControl(hostName);
            }
            if (m_NoiseSourceControls != null)
            {
                // Created once here, subscribed in PrepareResources and unsubscribed in
                // ReleaseResources. Reusing the same delegate instances lets -= remove what +=
                // added.
                m_SNSConnectedDelegate = PhysicsResultShim.Create(OnSNSConnected);
                m_ENRDataReadCompleteDelegate = PhysicsResultShim.Create(OnENRDataReadComplete);
                m_NoiseSourceRequestFailureDelegate = PhysicsResultShim.Create(OnNoiseSourceRequestFailure);
            }
            m_messageServiceRef = InstrumentServiceProvider.GetService<IMessageService>();
        }


        /// <summary>
        /// Allows someone to specify a custom IUserTraces object (for the user trace manager)
        /// </summary>
        /// <param name="numOfTraces">The number of user traces the UserTraceHandler is suppose to have</param>
        /// <param name="sourceTraces">An array to the data that the user traces need to be based on</param>
        /// <param name="traceStorage">the limit storage for explicit storage management</param>
        /// <returns>A new instance of a concrete IUserTraceHandler class</returns>
        protected virtual UserTraceHandler CreateUserTraceHandler(int numOfTraces, ISpectrum[] sourceTraces, 
            Agilent.SA.Utils.TraceStorage traceStorage)
        {
            return new UserTraceHandler(numOfTraces, sourceTraces, traceStorage, m_sweep.NoiseCorrector);
        }

        /// <summary>
        /// Connect to important events that comes from the acq source.
        /// </summary>
        private void ConnectEvents()
        {
            // m_sweep is assigned globally.. as such, it is tracked easily.
            m_sweep.Completed += this.PhysicsComplete;
            m_sweep.Changed += this.PhysicsData;
            m_sweep.Aborted += this.PhysicsAborted;
            m_sweep.UnhandledException += this.SignalUnhandedException;
            m_sweep.RequestProcessing += this.RequestProviderProcessing;
            m_sweep.PlaybackComplete += this.ProviderPlaybackComplete;
            m_sweep.PlaybackStarting += this.ProviderPlaybackStarting;

            // m_phyStatusComm is not assigned globally, and I don't know when it could get nulled...as such
            // we'll have to wix off the Reference Counting.
            IPhysicsStatusProvider phyStatusComm = InstrumentServiceProvider.GetService<IPhysicsStatusProvider>();
            phyStatusComm.UnhandledException += this.SignalUnhandedException;
        }

        private void DisConnectEvents() 
        { 
            // m_sweep is assigned globally.. as such, it is tracked easily.
            if (m_sweep != null)
            {
                m_sweep.Completed -= this.PhysicsComplete;
                m_sweep.Changed -= this.PhysicsData;
                m_sweep.Aborted -= this.PhysicsAborted;
                m_sweep.UnhandledException -= this.SignalUnhandedException;
                m_sweep.RequestProcessing -= RequestProviderProcessing;
                m_sweep.PlaybackComplete -= ProviderPlaybackComplete;
                m_sweep.PlaybackStarting -= ProviderPlaybackStarting;
            }
            // m_phyStatusComm is not assigned globally, and I don't know when it could get nulled...as such
            // we'll have to wix off the Reference Counting.
            IPhysicsStatusProvider phyStatusComm = InstrumentServiceProvider.GetService<IPhysicsStatusProvider>();
            phyStatusComm.UnhandledException -= this.SignalUnhandedException;
        }

        #endregion
        #region IDisposable


        /// <summary>
        /// m_disposing is set first so state machine callbacks and DataChanged return early while
        /// ReleaseResources waits for idle. Handlers are detached before m_sweep is disposed, so no
        /// sweep event reaches the engine afterwards.
        /// </summary>
        public void Dispose()
        {
            Trace.WriteLineIf(m_debug.TraceInfo, "MeasEngine Shutdown", "GPSAMeasEngine");
            m_disposing = true;

            ReleaseResources();
            DisConnectEvents();

            if (m_sweep != null)
            {
                m_sweep.Dispose();
                m_sweep = null;
            }
            if (m_freqCountHandler != null)
            {
                m_freqCountHandler.Dispose();
                m_freqCountHandler = null;
            }
            if (m_analogDemod != null)
            {
                m_analogDemod.Dispose();
                m_analogDemod = null;
            }


            if (m_NoiseSourceControls != null)
            {
                m_NoiseSourceControls.DisconnectEvents();
            }
        }
        #endregion

        #region Public Methods

        /// <summary>
        /// Builds a default platform configuration, used when no platform database is provided.
        /// </summary>
        /// <returns>A hashtable with the default platform configuration values</returns>
        public static Hashtable BuildFakePlatformDatabase()
        {
            // Used when no platform database is supplied. LegacyEmuMode is absent, so the standard
            // trace and signal-track handlers are chosen. FrequencyCountAvailable is true, so a
            // frequency counter is built.
            Hashtable config = new Hashtable();
            config["MaxInfoBWForFftSweep"] = 25e6;
            config["NarrowbandCutoff"] = 7.99e6;
            config["NumMarkers"] = 12;
            config["NumTraces"] = 6;
            config["MaxPoints"] = 20001;
            config["ZoomSearchMaxFOS"] = 0.005;
            config["FreqMax"] = 26.5e9;
            config["MaxIfGainInDb"] = 10.0;
            config["LOCanSweep"] = true;
            config["RFInputPowerRangingExists"] = false;
            config["WBDIFAvailable"] = true;
            config["WBDIF_ExtendedAvailable"] = false;
            config["WBDIFMaxIFBw"] = 510e6;
            config["FeGainModeExisted"] = false;
            config["SteppedBucketsAvailable"] = true;
            config["SingleLimitedAttenuator"] = false;
            config["LOMapping"] = new DualLoopLoMapping();
            config["RfBurstTriggerNarrowAllowedOnWbdif"] = false;
            config["AuxWBDIFAvailable"] = false;
            config["WideZerospanAvailable"] = false;
            config["FrequencyCountAvailable"] = true;
            config["DIFB40MAvailable"] = false;
            config["RtsaSpanMax"] = 160e6;
            config["RtsaSteppedDensityMax"] = 160e6;
            config["RtsaMaxStepWhileStreaming"] = 160e6;
            config["UWStopFreqMin"] = -1.0;
            config["SyncPXIeSupported"] = false;
            return config;
        }

        /// <summary>
        /// Creates the state machine and enables the engine resources.
        /// </summary>
        public void PrepareResources()
        {
            // Builds a fresh state machine and runner on every call. PrepareResources and
            // ReleaseResources must alternate, or the noise source handlers are subscribed more
            // than once.
            lock (this)
            {
                GpsaEngineSM stateMachine = new GpsaEngineSM();
                m_stateRunner = new StateRunner(stateMachine, this, m_smName);
                m_sweep.Enabled = true;
                m_userTraces.PrepareResources();
                m_userTraces.Enabled = true;
            }

            m_analogDemod.ForceOffState();

            if (m_NoiseSourceControls != null)
            {
                m_NoiseSourceControls.SNSConnected += m_SNSConnectedDelegate;
                m_NoiseSourceControls.SNSDataReadComplete += m_ENRDataReadCompleteDelegate;
                m_NoiseSourceControls.SNSDataReadFailure += m_NoiseSourceRequestFailureDelegate;
            }
        }

        /// <summary>
        /// Releases the engine resources, optionally keeping the user trace resources.
        /// </summary>
        /// <param name="keepTraceResources">true to keep the user trace resources</param>
        public void ReleaseResources(bool keepTraceResources)
        {
            // The flag is cleared in the parameterless overload's finally block, so it applies to
            // this one release only.
            _keepTraceResource = keepTraceResources;
            ReleaseResources();
        }

        /// <summary>
        /// Stops the state machine and disables the engine resources.
        /// </summary>
        public void ReleaseResources()
        {
            try
            {
                // Blocks without timeout until the current cycle sets m_idleEvent.
                m_idleEvent.WaitOne();

                if (m_analogDemod != null && m_analogDemod.Active)
                {
                    m_analogDemod.StopAnalogDemodListen();
                }

                StopStateMachine();

                if (m_sweep != null)
                {
                    m_sweep.Enabled = false;
                }

                // User traces survive only while the one-shot _keepTraceResource flag is set.
                if (m_userTraces != null && !_keepTraceResource)
                {
                    m_userTraces.Enabled = false;
                    m_userTraces.ReleaseResources();
                }

                if (m_NoiseSourceControls != null)
                {
                    m_NoiseSourceControls.SNSConnected -= m_SNSConnectedDelegate;
                    m_NoiseSourceControls.SNSDataReadComplete -= m_ENRDataReadCompleteDelegate;
                    m_NoiseSourceControls.SNSDataReadFailure -= m_NoiseSourceRequestFailureDelegate;
                }
            }
            finally
            {
                _keepTraceResource = false;
            }
        }

        /////////////////////////////////////////
        // State Machine Related functions
        /////////////////////////////////////////

        public void StopStateMachine()
        {
            // Returns at once when the runner is already stopped.
            if (m_stateRunner == null) { return; }

            m_stateRunner.Dispose();
            m_stateRunner = null;

            // No runner is left to finish a cycle, so the idle event is set here to release
            // threads waiting on it.
            m_idleEvent.Set();
        }

        /// <summary>
        /// PhysicsNewData event calls this to wake the state machine with new data ready.
        /// </summary>
        private void PhysicsData(object sender, EventArgs e)
        {
            Trace.WriteLineIf(m_debug.TraceVerbose, "ProviderNewdata", m_name);
            // Events arriving after StopStateMachine are dropped by this null check; the handlers
            // below do the same.
            if (m_stateRunner != null)
            {
                m_stateRunner.PushEvent((int)Event.PhysicsNewData);
            }
        }

        /// <summary>
        /// PhysicsComplete event calls this to wake the state machine with completed.
        /// </summary>
        private void PhysicsComplete(object sender, EventArgs e)
        {
            Trace.WriteLineIf(m_debug.TraceVerbose, "ProviderComplete", m_name);
            if (m_stateRunner != null)
            {
                m_stateRunner.PushEvent((int)Event.MeasCycleComplete);
            }
        }

        /// <summary>
        /// PhysicsAborted event calls this to wake the state machine with aborted.
        /// </summary>
        private void PhysicsAborted(object sender, EventArgs e)
        {
            Trace.WriteLineIf(m_debug.TraceVerbose, "ProviderAborted", m_name);
            if (m_stateRunner != null)
            {
                m_stateRunner.PushEvent((int)Event.MeasCycleAborted);
            }
        }

        /// <summary>
        /// The provider requests processing time from the state machine.
        /// </summary>
        protected void RequestProviderProcessing(object sender, EventArgs e)
        {
            if (m_stateRunner != null)
            {
                m_stateRunner.PushEvent((int)Event.ProcessProviderRequest);
            }
        }

        /// <summary>
        /// MeasComplete event calls this to wake the state machine with complete for continuous measurements.
        /// </summary>
        protected void ProviderPlaybackComplete(object sender, EventArgs e)
        {
            Trace.WriteLineIf(m_debug.TraceVerbose, "ProviderPlaybackComplete", m_name);

            // need sweep complete, so that trace calcs and limit testing gets done
            PhysicsData(sender, e);
            // PhysicsNewData is queued ahead of MeasCycleComplete, so the state machine sees the
            // new data before the completion.
            if (m_stateRunner != null)
            {
                m_stateRunner.PushEvent((int)Event.MeasCycleComplete);
            }

            if (this.PlaybackComplete != null)
            {
                this.PlaybackComplete(sender, e);
            }
        }

        /// <summary>
        /// Callback when playback is getting ready to start.
        /// </summary>
        /// <param name="sender">Who sent it</param>
        /// <param name="e">Data to process</param>
        protected void ProviderPlaybackStarting(object sender, EventArgs e)
        {
            Trace.WriteLineIf(m_debug.TraceVerbose, "ProviderPlaybackStarting", m_name);

            // Setting up the state machine to continue this current measurement.
            // this may not happen until all commands are processed!
            m_idleEvent.Reset();
            // The idle event was reset above, so waiters block until this playback ends. If the
            // runner does not accept PlaybackStarting, the playback is aborted. With no runner,
            // the playback is left running.
            if ((m_stateRunner != null) &&
                (!m_stateRunner.PushEvent((int)Event.PlaybackStarting)))
            {
                m_sweep.AbortCurrentPlayback();
            }

            // tell others that we're getting ready to restart
            if (this.PlaybackStarting != null)
            {
                this.PlaybackStarting(sender, e);
            }

        }

        /// <summary>
        /// FreqCountHandler complete event calls this to wake the state machine with completed.
        /// </summary>
        private void FreqCountComplete(object sender, EventArgs e)
        {
            Trace.WriteLineIf(m_debug.TraceVerbose, "FreqCountHandler complete", m_name);
            // Checks the runner under lock(this), the same lock PrepareResources holds while
            // creating it.
            lock (this)
            {
                if (m_stateRunner != null)
                {
                    m_stateRunner.PushEvent((int)Event.MeasCycleComplete);
                }
                else
                {
                    Trace.WriteLineIf(m_debug.TraceWarning, "FreqCountComplete, but we're Released", m_name);
                }
            }
        }

        /// <summary>
        /// A callback method that waits for the Noise Source License 
        /// is checked in to the system.
        /// </summary>
        /// <param name="sender">The source of this notification methodss</param>
        /// <param name="e">The arguments accompanies this notification.</param>
        private void OnSNSConnected(object sender, EventArgs e)
        {
            lock (m_SNSConnectedLockValue)
            {
                if (SNSConnected != null)
                {
                    SNSConnected(sender, e);
                }
            }
        }

        /// <summary>
        /// A callback method indicating that the ENR data has been
        /// completly read from the SNS noise source.
        /// </summary>
        /// <param name="sender">The source of this notification</param>
        /// <param name="e">The arguments accompanies with this notification.</param>
        private void OnENRDataReadComplete(object sender, EventArgs e)
        {
            if (this.EEPROMReadComplete != null)
            {
                // Raised with the engine as sender; the other two noise source forwarders pass the
                // original sender.
                this.EEPROMReadComplete(this, e);
            }
        }

        /// <summary>
        /// A callback method to notify when something goes
        /// wrong in the noise source request handling mechanism.
        /// </summary>
        /// <param name="sender">The source for this notification</param>
        /// <param name="e">The arguments accompanies with this notification.</param>
        private void OnNoiseSourceRequestFailure(object sender, EventArgs e)
        {
            if (EEPROMReadFailure != null)
            {
                this.EEPROMReadFailure(sender, e);
            }
        }
        #endregion

        #region IGpsaSMCallbacks
        //
        ///////////////////////////////////////
        //  GpsaSM state machine callbacks
        ///////////////////////////////////////
        //

        /// <summary>
        /// Start and control an acquisition and any necessary followon.  Call back PhysicsComplete when complete.
        /// If data is ready to be read, will call back PhysicsNewData.
        /// NOTE: This is called from the State Machine, probably from a thread other than the UI.
        /// </summary>
        public void Execute()
        {
            Trace.WriteLineIf(m_debug.TraceInfo, "Execute()", m_name);

            if (m_disposing)
            {
                return;
            }

            m_sweep.SetRemoteStorageAccess(false);

            lock (this)
            {
                if ( m_pausedWhileRunning )
                {
                    m_pausedWhileRunning = false;
                }
            }

            // Waits for the previous cycle and for the sweep before clearing m_aborting. Late
            // BaseSweep results and completions of an aborted cycle therefore stay suppressed.
            m_idleEvent.WaitOne();

            m_sweep.WaitForIdle();

            m_aborting = false;

            // Reset before StartCont is pushed, so a waiter cannot see idle between the push and
            // the cycle starting.
            m_idleEvent.Reset();
            if (m_stateRunner != null)
            {
                m_stateRunner.PushEvent((int)Event.StartCont);
            }
        }

        /// <summary>
        /// Stop and control an acquisition and any necessary followon.  Call back PhysicsAborted when complete.
        /// If data is ready to be read, will call back PhysicsNewData.
        /// NOTE: This is called from the State Machine, probably from a thread other than the UI.
        /// </summary>
        public void Abort()
        {
            Trace.WriteLineIf(m_debug.TraceInfo, "Abort()", m_name);
            
            lock (this)
            {
                // Stays set until Execute, StartResume or StartPlayback clears it. Until then,
                // Completed and BaseSweep ResultsChanged are not raised.
                m_aborting = true;

                if (m_stateRunner != null)
                {
                    m_stateRunner.PushEvent((int)Event.Abort);
                }
            }

            // Returns only after pending storage requests drain, the cycle sets idle and the sweep
            // is idle.
            m_sweep.WaitForStorageRequestBufferToClear();
            
            m_idleEvent.WaitOne();
            m_sweep.WaitForIdle();
        }

        /// <summary>
        /// Do a setup.  Not guaranteed to complete before primary method thread signals that it is finished.
        /// NOTE: This is called from the State Machine, probably from a thread other than the UI.
        /// </summary>
        public void Setup()
        {
            Trace.WriteLineIf(m_debug.TraceInfo, "Setup");
            // Waiting outside lock(this) leaves DataChanged and the other locked sections free
            // while the sweep finishes.
            m_sweep.WaitForIdle();

            lock (this)
            {
                Trace.WriteLineIf(m_debug.TraceVerbose, "Setup()", m_name);
                m_pausedWhileRunning = false;
                m_sweep.Setup();
                m_userTraces.Setup(m_sweep.Data);

                // Copied after m_sweep.Setup, so the demod uses the port and preselector settings
                // just applied.
                m_analogDemod.AnalogOutConflict = ((ISAInputOutputProperties)m_sweep.Inputs.SAInputOutputs).AnalogOutConflict;
                m_analogDemod.UseRFPreselector = ((ISAInputOutputProperties)m_sweep.Inputs.SAInputOutputs).UseRFPreselector;
                m_analogDemod.RfInputPort = ((ISAInputOutputProperties)m_sweep.Inputs.SAInputOutputs).RFInputPort;
            }
        }

        /// <summary>
        /// Transition in and out of pause mode.
        /// </summary>
        /// <param name="pause">true to pause, false to go to non-paused mode</param>
        /// <returns>Flag indicating that a pause state change occurred</returns>
        public bool Pause(bool pause)
        {
            // Returns false when the engine is already in the requested state.
            bool pausedNow;
            bool changed = true;

            lock (this)
            {
                // m_paused becomes true only when the pause completes, in PauseComplete or
                // InitialPlaybackAfterPause. A second Pause(true) before then pushes another
                // PauseRequest.
                pausedNow = m_paused;
            }

            lock (m_dataChangedLock)
            {
                // Clearing this lets the next PlaybackCycleDone queue an update even if one is
                // still running.
                m_dataChangePending = false;
            }

            if (pause && !pausedNow)    // time to pause
            {
                Trace.WriteLineIf(m_debug.TraceInfo, "Pause() - true", m_name);
                lock (this)
                {
                    // Suppresses Completed and BaseSweep results from the cycle being interrupted.
                    m_aborting = true;
                }
                m_idleEvent.Reset();
                if (m_stateRunner != null)
                {
                    m_stateRunner.PushEvent((int)Event.PauseRequest);
                }
            }
            else if (!pause && pausedNow)   // time to resume
            {
                Trace.WriteLineIf(m_debug.TraceInfo, "Pause() - false", m_name);

                m_sweep.SetRemoteStorageAccess(false);

                // Resuming blocks the caller. Abort is pushed, then the call waits for storage
                // requests to drain and for idle before StartResume.
                if (m_stateRunner != null)
                {
                    m_stateRunner.PushEvent((int)Event.Abort);
                }

                m_sweep.WaitForStorageRequestBufferToClear();
                m_idleEvent.WaitOne();

                StartResume();
            }
            else
            {
                changed = false;
            }

            return changed;
        }

        public void StartSweep()
        {
            // Runs on the state machine thread. Exceptions go to FatalError instead of reaching
            // the runner; the other try/catch callbacks below follow the same rule.
            try
            {
                lock (this)
                {
                    // m_resumed is decided under the lock, and Resumed is raised outside it.
                    SetPauseFlags();
                    m_userTraces.OnSweepStart();
                    // A continuous listen runs alongside each sweep; a single listen runs in
                    // StartTuneListen instead.
                    if (m_analogDemod.Continuous && m_analogDemod.Active)
                    {
                        m_analogDemod.Execute();
                    }
                }
                if (Resumed != null && m_resumed)
                {
                    Resumed(this, EventArgs.Empty);
                }

                m_sweep.Execute();
            }
            catch (Exception err)
            {
                SignalUnhandedException(this, new UnhandledExceptionEventArgs(err, false));
            }
        }

        public void AbortSweep()
        {
            try
            {
                if (m_analogDemod.Continuous && m_analogDemod.Active)
                {
                    m_analogDemod.StopAnalogDemodListen();
                }
                m_sweep.Abort();
            }
            catch (Exception err)
            {
                SignalUnhandedException(this, new UnhandledExceptionEventArgs(err, false));
            }
        }

        public void AbortOnPause()
        {
            // Does nothing unless m_paused. PauseAborted is raised before idle is set.
            ClearBuffers();

            // Despite the state machine being in the middle of an abort, we need to send the paused signal.
            if (PauseAborted != null)
            {
                PauseAborted(this, EventArgs.Empty);
            }
            m_idleEvent.Set();
        }

        public void ProcessSweptData()
        {
            try
            {
                // Base sweep results are published before the user traces are stored.
                DataChanged(Data.BaseSweep);
                m_userTraces.StoreTraces(false);
            }
            catch (Exception err)
            {
                SignalUnhandedException(this, new UnhandledExceptionEventArgs(err, false));
            }
        }

        public void ProviderProcessing()
        {
            try
            {
                m_sweep.ProcessingTick();
            }
            catch (Exception err)
            {
                SignalUnhandedException(this, new UnhandledExceptionEventArgs(err, false));
            }
        }

        public void SweepComplete()
        {
            try
            {
                StartFreqCount();
            }
            catch (Exception err)
            {
                SignalUnhandedException(this, new UnhandledExceptionEventArgs(err, false));
            }
        }

        public void StartFreqCount()
        {
            try
            {
                // Without an active counter the step completes at once. Otherwise
                // FreqCountComplete pushes MeasCycleComplete when counting ends.
                if (m_freqCountHandler != null && m_freqCountHandler.CounterOn)
                {
                    m_freqCountHandler.Execute();
                }
                else if (m_stateRunner != null)
                {
                    m_stateRunner.PushEvent((int)Event.MeasCycleComplete);
                }
            }
            catch (Exception err)
            {
                SignalUnhandedException(this, new UnhandledExceptionEventArgs(err, false));
            }
        }

        public void AbortFreqCount()
        {
            try
            {
                // Waits up to 10000 ms for the counter. MeasCycleAborted is pushed whether or not
                // the counter went idle.
                bool idle = (m_freqCountHandler == null) ||
                    m_freqCountHandler.Idle.WaitOne(10000, true);
                if (!idle)
                {
                    Trace.WriteLineIf(m_debug.TraceWarning, "Freq count didn't finish in time.", m_name);
                }
                if (m_stateRunner != null)
                {
                    m_stateRunner.PushEvent((int)Event.MeasCycleAborted);
                }
            }
            catch (Exception err)
            {
                SignalUnhandedException(this, new UnhandledExceptionEventArgs(err, false));
            }
        }

        public void ProcessFreqCountData()
        {
        }

        public void StartTuneListen()
        {
            try
            {
                lock (this)
                {
                    // Only an active single listen runs here; otherwise the step completes at
                    // once.
                    if (m_analogDemod.Active && !m_analogDemod.Continuous)
                    {
                        m_analogDemod.Execute();
                    }
                    else if (m_stateRunner != null)
                    {
                        m_stateRunner.PushEvent((int)Event.MeasCycleComplete);
                    }
                }
            }
            catch (Exception err)
            {
                SignalUnhandedException(this, new UnhandledExceptionEventArgs(err, false));
            }
        }

        public void AbortTuneListen()
        {
            m_analogDemod.Abort();
        }

        public void MeasCycleComplete()
        {
            MeasCycleDone(false);
        }

        public void MeasCycleAborted()
        {
            MeasCycleDone(true);
        }

        private void MeasCycleDone(bool aborted)
        {
            // Idle is set in finally, so waiters are released even when processing throws.
            try
            {
                if (!aborted)
                {
                    // OnSweepComplete runs before UserTraces data is published and before
                    // Completed is raised.
                    m_userTraces.OnSweepComplete();
                    if (m_userTraces.StorageOn)
                    {
                        DataChanged(Data.UserTraces);
                    }
                    SignalComplete();
                }
                else        // aborted
                {
                    // If we land here during a pause process,
                    // it is important not to notify the end user
                    // that the sweep was aborted in any form.
                    if (m_pausedWhileRunning)
                    {
                        SignalComplete();
                    }
                    else
                    {
                        m_userTraces.OnAborted();
                    }
                }
            }
            catch (Exception err)
            {
                SignalUnhandedException(this, new UnhandledExceptionEventArgs(err, false));
            }
            finally
            {
                m_idleEvent.Set();
            }
        }

        public void UnexpectedAbort()
        {
            // Idle is set before Completed is raised.
            m_idleEvent.Set();
            SignalComplete();
        }

        /// <summary>
        /// Abort the current action and follow it up by pausing.
        /// In this case, we do not want to signal completion back to
        /// the caller, since the state machine will instead call PauseComplete, which
        /// will send the paused signal.
        ///<seealso cref="PauseComplete"/><br/>
        /// We do want to let ourselves know later on that we had had this kind of situation
        /// so that we can respond correctly.  Setting the member varibale pausedWhileRunning.
        /// </summary>
        public void PauseSweep()
        {
            if (m_disposing)
            {
                return;
            }
            Trace.WriteLineIf(m_debug.TraceInfo, "PauseSweep()", m_name);
            // Makes the following abort end through SignalComplete rather than
            // m_userTraces.OnAborted.
            m_pausedWhileRunning = true;
            m_sweep.Abort();
        }

        /// <summary>
        /// Wait until avaiable before pausing.  Called from a sep thread in the measengine that does not own the lock.
        /// </summary>
        public void StartPause()
        {
            if (m_disposing)
            {
                return;
            }
            Trace.WriteLineIf(m_debug.TraceInfo, "StartPause()", m_name);
            PauseWork(true);
        }

        /// <summary>
        /// Order: Pausing first, then the abort bookkeeping when aborted, then storage clearing and
        /// m_sweep.Pause(true), then MeasCycleComplete to advance the state machine.
        /// </summary>
        protected void PauseWork(bool aborted)
        {
            if (this.Pausing != null)
            {
                this.Pausing(this, EventArgs.Empty);
            }
            if (aborted)
            {
                MeasCycleDone(true);
            }

            if (m_doInitialLoadOfDataAfterPause)
            {
                if (m_userTraces.StorageOn)
                {
                    for (int i = 0; i < m_userTraces.UserTraces.Length; i++)
                    {
                        // Every user trace's Output must be a SpectrumCollection here, since the
                        // cast runs before SupportStorage is checked.
                        SpectrumCollection sc = (SpectrumCollection)m_userTraces.UserTraces[i].Output;
                        if ((m_userTraces.UserTraces[i].SupportStorage) && (sc.StorageOn) && sc.DirectAccessStorage)
                        {
                            sc.ClearScans(false, true);
                        }
                    }
                }
                m_sweep.Pause(true);  // Turns off continuous storage, turns off num buffers management.
            }

            if (m_stateRunner != null)
            {
                m_stateRunner.PushEvent((int)Event.MeasCycleComplete);
            }
        }

        /// <summary>
        /// wait until acquisition is idle, then pauseoffline
        /// Called from MeasBase::Pause() after doing an Acquire::Pause().
        /// Also may be called by the state machine directly without specification or indication to the
        /// end user.
        /// This will occur on a sep thread in the measengine that does not a lock on
        /// it's this object.  We owe it to ourselves to handle this case, as we may
        /// also have a 'RequestPause' event triggering.
        ///<seealso cref="PauseWork"/>
        /// </summary>
        public void PauseOnIdle()
        {
            if (m_disposing)
            {
                return;
            }
            Trace.WriteLineIf(m_debug.TraceInfo, "PauseOnIdle()", m_name);
            PauseWork(false);
        }

        /// <summary>
        /// Abort what we are doing to go from a running state to a pause state. 
        /// Called from the state machine, after a Pause state waited idle.
        /// </summary>
        public void PauseDuringAbort()
        {
            if (m_disposing)
            {
                return;
            }
            Trace.WriteLineIf(m_debug.TraceInfo, "PauseDuringAbort()", m_name);
            m_pausedWhileRunning = true;
        }

        /// <summary>
        /// After aborting from a pause, we need to clear out unprocessed trace storage requests.
        /// Called from the state machine.
        /// </summary>
        public void AbortDuringPause()
        {
            if (m_disposing)
            {
                return;
            }
            Trace.WriteLineIf(m_debug.TraceInfo, "AbortDuringPause()", m_name);
            m_pausedWhileRunning = false;
        }

        /// <summary>
        /// Signal that pause is ready to go. Called from the state machine.
        /// </summary>
        public void PauseComplete()
        {
            if (m_disposing)
            {
                return;
            }
            Trace.WriteLineIf(m_debug.TraceInfo, "PauseComplete()", m_name);

            // send initial trace storage requests
            if (m_doInitialLoadOfDataAfterPause)
            {
                // With initial load, the pause finishes on a thread-pool thread, and m_paused and
                // Paused follow the storage reads. Otherwise both happen here.
                ThreadPool.QueueUserWorkItem(new WaitCallback(this.InitialPlaybackAfterPause));
            }
            else
            {
                lock (this)
                {
                    m_paused = true;
                }

                if (this.Paused != null)
                {
                    this.Paused(this, EventArgs.Empty);
                }
            }

            // Let the measurement finish up any last request pieces.
            // Such as clean up/reset download response handlers, etc.
            m_idleEvent.Set();
        }

        protected void InitialPlaybackAfterPause( object o )
        {
            // Proceeds only once PauseComplete has set the idle event.
            m_idleEvent.WaitOne();
            if (m_userTraces[this.SpectrogramStorageTraceIndex].SupportStorage)
            {
                SpectrumCollection spgm = (SpectrumCollection)m_userTraces[this.SpectrogramStorageTraceIndex].Output;
                if (spgm != null && spgm.StorageOn)
                {
                    // Reads entries 0 to 999 of storage trace 0.
                    ReadTraceStorage(0, 0, 999);   // We hardcode to the max ours supports right now, since we can't control GPSA over time.
                }
            }
            // The powergram trace is read as storage trace 1.
            if ((m_userTraces.UserTraces.Length > PowergramStorageTraceIndex - 1) &&
                (m_userTraces[PowergramStorageTraceIndex].SupportStorage))
            {
                SpectrumCollection spgm1 = (SpectrumCollection)m_userTraces[this.PowergramStorageTraceIndex].Output;
                if (spgm1 != null && spgm1.StorageOn)
                {
                    ReadTraceStorage(1, 0, 999);   // We hardcode to the max ours supports right now, since we can't control GPSA over time.
                }
            }
            // m_paused is set only after the reads are requested, so EnginePaused stays false
            // until then.
            lock (this)
            {
                m_paused = true;
            }

            if (this.Paused != null)
            {
                this.Paused(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Resume from pause mode to non-pause mode, returning to Idle state.
        /// Called from UI/measmgr thread.
        /// </summary>
        public void ResumeSweep()
        {
            if (m_disposing)
            {
                return;
            }

            Trace.WriteLineIf(m_debug.TraceInfo, "ResumeSweep()", m_name);
            
            /*
             * the effect of this is to split the action in half - we know we need to leave pause and resume execution.  we are doing the pausing part here in the middle.
             */
            
            lock (this)
            {
                SetPauseFlags();
            }

            // The sweep is resumed only after the pause flags are cleared.
            m_sweep.Pause(false);

            if (Resumed != null && m_resumed)
            {
                Resumed(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Callers hold lock(this). m_resumed is true only when this call leaves the paused state;
        /// callers read it to decide whether to raise Resumed.
        /// </summary>
        protected void SetPauseFlags()
        {
            if ( m_pausedWhileRunning )
            {
                m_pausedWhileRunning = false;
            }

            m_sweep.SetRemoteStorageAccess(false);

            if ( m_paused )
            {
                m_paused = false;
                m_resumed = true;
            }
            else
            {
                m_resumed = false;
            }
        }
        /// <summary>
        /// Called from the State machine to return to non-pause mode, returning to Running state.
        /// </summary>
        public void StartResume()
        {
            bool resuming;

            lock (this)
            {
                resuming = m_pausedWhileRunning;
            }

            // Cleared so the resumed cycle's results are published.
            m_aborting = false;
            m_idleEvent.Reset();
            
            // A pause that interrupted a running sweep resumes it through ResumeSweep; otherwise a
            // fresh continuous start is pushed.
            if (resuming)
            {
                if (m_stateRunner != null)
                {
                    m_stateRunner.PushEvent((int)Event.ResumeSweep);
                }
            }
            else
            {
                if (m_stateRunner != null)
                {
                    m_stateRunner.PushEvent((int)Event.StartCont);
                }
            }
        }
        #endregion
        #region Playback Methods 

        public void StartPlayback()
        {
            // Cleared so playback results are published.
            m_aborting = false;
            if (m_stateRunner != null)
            {
                m_stateRunner.PushEvent((int)Event.ProcessProviderRequest);
            }
        }

        public void ExecutePlayback()
        {
            m_sweep.ExecutePlayback();
        }

        public void ClearBuffers()
        {
            // No-op unless paused. Pending storage requests are cleared before the current
            // playback is aborted.
            if (!m_paused) return;
                m_sweep.ClearStorageRequestBuffer();
                m_sweep.AbortCurrentPlayback();
        }

        public void PlaybackCycleDone(bool aborted)
        {
            try
            {
                if (!aborted)
                {
                    // At most one update is queued at a time. Completions arriving while one is
                    // queued or running are dropped, not queued again. The update runs at
                    // UserTraces level on a thread-pool thread, off the state machine thread.
                    lock (m_dataChangedLock)
                    {
                        if (!m_dataChangePending)
                        {
                            m_dataChangePending = true;
                            Data data = Data.UserTraces;
                            ThreadPool.QueueUserWorkItem(DataChangedOnDifferentThread, data);
                        }
                    }
                }
            }
            finally
            {
                // Idle is set in finally, for aborted cycles too.
                m_idleEvent.Set();
            }
        }

        public void PlaybackCycleComplete()
        {
            this.PlaybackCycleDone(false);
        }

        public void PlaybackCycleAborted()
        {
            ClearBuffers();
            this.PlaybackCycleDone(true);
        }

        public void DataChangedOnDifferentThread(object o)
        {
            // o must be a boxed Data value.
            Data data = (Data)o;
            DataChanged(data);

            // Cleared only after the update finishes, so the next completion can queue again.
            lock (m_dataChangedLock)
            {
                m_dataChangePending = false;
            }
        }
        #endregion
        #region Public properties

        public SweepEngine Sweep
        {
            get { return m_sweep; }
        }

        public SweepParms SweepParms
        {
            get { return m_sweep.Inputs; }
        }

        public AnalogDemodListen AnalogDemod
        {
            get { return m_analogDemod; }
        }

        public UserTrace[] UserTraces
        {
            get { return m_userTraces.UserTraces; }
        }

        public IUserTraces UserTraceHandler
        {
            get { return m_userTraces; }
        }

        public DRITraceHandler DRITraceHandler
        {
            get { return m_driHandler; }
        }

        public LimitHandler LimitHandler
        {
            get { return m_limitHandler; }
        }

        public Marker[] Markers
        {
            get { return m_markers.Items; }
        }

        public SigTrackHandler SignalTrack
        {
            get { return m_sigTrackHandler; }
        }

        public NdBPoint[] NdBPoints
        {
            get { return m_ndbPoints.Items; }
        }

        /// <summary>
        /// Allows the sytem to extract the current/latest set of data from the freq count
        /// handler as a whole.
        /// </summary>
        public FreqCountHandler FreqCntHandler
        {
            get { return m_freqCountHandler; }
        }

        /// <summary>
        /// Allows the system to extract the current/latest set of data from the PeakSearch
        /// handler as a whole
        /// </summary>
        public PeakSearchHandler PkSearchHandler
        {
            get { return m_pkSearchHandler; }
        }

        public IBandFunction[] BandFunctions
        {
            get { return m_bandfcts.Items; }
        }

        /// <summary>
        /// Mode for each markers within GpsaEngine which can
        /// be of either Noise at 1 Hz, RMS Noise Density, Average
        /// Noise, Averaging Time Density, Averaging Time and off
        /// when Band Function is off.
        /// </summary>
        public BandFunctionMode[] BandFunctionModes
        {
            get { return m_bandfcts.Mode; }
        }

        /// <summary>
        /// Fake or real, Agilent.SA.PlatformDatabase.PlatformDb format, 
        /// it's just a hashtable of objects of various types -- hope this doesn't break in the future.
        /// </summary>
        public Hashtable PlatformConfig
        {
            get { return m_config; }
        }

        /// <summary>
        /// Expose idle event that is signaled when not acquiring.
        /// </summary>
        public System.Threading.WaitHandle IdleWait
        {
            get { return m_idleEvent; }
        }

        /// <summary>
        /// For remote updates, but do we really want to expose this?  Risky but deal with it
        /// at the state machine level.  For now.
        /// </summary>
        public bool Aborting
        {
            get { return m_aborting; }
        }

        /// <summary>
        /// Gives access to the end user of what the current state name
        /// this engine is operating under.
        /// </summary>
        public string StateName
        {
            // Valid only between PrepareResources and ReleaseResources; m_stateRunner is null
            // outside that span.
            get { return m_stateRunner.CurrentState; }
        }

        public IPhysicsStatusProvider PhysicsStatusProvider
        {
            get { return InstrumentServiceProvider.GetService<IPhysicsStatusProvider>(); }
        }

        public HwDataProvider HwData
        {
            get { return m_hwData; }
        }

        /// <summary>
        /// Allows us to synchronize the continuous peak search and the windows
        /// all within GpsaEngine.
        /// </summary>
        public bool ContPkOn
        {
            get { return this.PkSearchHandler.ContPeakOn; }
            set { this.PkSearchHandler.ContPeakOn = value; }
        }

        /// <summary>
        /// Whenever we call processes like CalibrationOn, this will tell us that
        /// we have issued a restart command, and hence will report it to the DataChanged
        /// code as appropriate (skipping processing for one frame...etc)
        /// </summary>
        public bool RestartPending
        {
            set { m_restart_pending = value; }
        }

        public TraceLevel DebugLevel
        {
            get { return m_debug.Level; }
            set { m_debug.Level = value; }
        }

        /// <summary>
        /// This allows us to control the potential data loss versus update speed performance
        /// impact found in GPSA.
        /// <note>
        /// Since this is a performance issue, we do not based on anything going on in GPSA.
        /// Instead, we simply allow the user to specify what the user wants the next time GPSA
        /// is restarted.  USer can control it at any time, but the value will only be consumed
        /// at state changes due only to a restart (or change) instrument status event.
        /// </note>
        /// </summary>
        /// <remarks>Gets the Update rate of the forced stored traces</remarks>
        /// <returns>The number of updates from the GPSA engine to force them to be stored. This number will be used to evenly skip the buffer
        /// so that we preserve the first and last updates going into every buffer we feed upwards.</returns>
        public int LimitTraceStorageUpdate
        {
            get
            {
                int val = 0;    // Forces all updates back up to GPSA to merit trace storage points.
                if (m_sweep != null)
                {
                    val = m_sweep.LimitTraceStorageUpdate;
                }
                return val;
            }
            set
            {
                // Ignored once Dispose has cleared m_sweep.
                if (m_sweep != null)
                {
                    m_sweep.LimitTraceStorageUpdate = value;
                }
            }
        }

        public bool EnginePaused { get { return m_paused; } }

        public void ReadTraceStorage(int traceNumber, long startIndex, long stopIndex)
        {
            if (m_sweep != null)
            {
                m_sweep.ReadStorage(traceNumber, startIndex, stopIndex);
            }
        }

        /// <summary>
        /// Set the NoiseSource's State and execute the request. 
        /// For now, we are going to just send the state to the noise source.
        /// No noisesource status check is set currently.
        /// </summary>
        /// <param name="state">The state to be set to the noise source</param>
        public void NoiseSourceStateUpdate(OnOffValue state)
        {
            this.m_NoiseSourceControls.SourceState = state;
            this.m_NoiseSourceControls.ProcessNoiseSourceRequest();
        }

        /// <summary>
        /// Sets the NoiseSource's type and execute.
        /// </summary>
        /// <param name="type">The type to be saved.</param>
        public void NoiseSourceTypeUpdate(NoiseSourceType type)
        {
            this.m_NoiseSourceControls.SourceType = type;
            this.m_NoiseSourceControls.ProcessNoiseSourceRequest();
        }

        public void ReadENRFromSNS()
        {
            m_NoiseSourceControls.ReadSNSData();
        }

        public bool PeakSearch(int selectedMarker, PeakSearchType psType) 
        {
            bool result;
            // The search runs under lock(this), so DataChanged cannot update markers midway.
            // PeakSearchComplete is raised outside the lock for every outcome; Markers data
            // changes only on success.
            lock (this)
            {
                m_pkSearchHandler.UpdateInputs(m_markers.Items);
                result = m_pkSearchHandler.Execute(selectedMarker, psType);

            }
            if (result)
            {
                DataChanged(Data.Markers);
            }
            if (PeakSearchComplete != null)
            {
                PeakSearchComplete(result, selectedMarker, psType);
            }

            return result;
        }
        #endregion
        /// <summary>
        /// Lets the GpsaEngine know that some source data has changed and it needs to update some of its data
        /// This was made public so that the TM tasks can explicitly control the frequency of updates.
        /// ie: force an update now instead of waiting for some other state to trigger an update.
        /// </summary>
        /// <param name="dataSet">What data sets have been changed and need to be made available for client consumption</param>
        public void DataChanged(Data dataSet)
        {
            if (m_disposing)
            {
                return;
            }
            try
            {
                // Updates run under lock(this), and ResultsChanged is raised after the lock is
                // released. Exceptions are logged and asserted, not passed to FatalError or to the
                // caller.
                lock (this)
                {
                    DataChangedInternal(dataSet);
                }
                SignalResults(dataSet);
            }
            catch (Exception err)
            {
                Trace.WriteLineIf(m_debug.TraceError, "Exception caught: " + err.Message, m_name);
                MessageLogger.Instance.PublishException(err);
                AssertUtil.DebugAssert("GpsaEngine.DataChanged", false, "Exception caught: " + err.Message, err.StackTrace, null);
            }
        }

        /// <summary>
        /// This method is the core method of all data changes as it allows a combined package of data to be published whenever
        /// and as many times as necessary to keep it up to date.
        /// </summary>
        /// <param name="dataSet">Which data structures have been modified</param>
        private void DataChangedInternal(Data dataSet)
        {
            /*
             * we can short circuit the process possibly.  if we look like we are going to recompute traces, 
             * we don't need to do the recalled beforehand.  So, we'll short circuit it by marking we've done it, but not do very much.
             * 
             *  KEEP IN MIND! that the data set is ORDERED by composite.  ie: they are in order of 
             *  importance.  if a lower level needs to be updated, all above need to be updated, too.
             *  and, one above, does not need re update for ones below.  it is almost hierarchial in this regard.
             *  so...if you do recall, there may already be the data you need to logically compare and update the higher level traces.
             *  thus, do not always trust the next level down to be valid...if you need it, that is - override that thought.
             */
            bool skipRecalled = false;
            if (dataSet <= Data.BaseSweep)
            {
                ITimePlots td = m_sweep.Data[0];

                // m_restart_pending changes only through RestartPending. While it is true, every
                // BaseSweep change skips the trace update, yet limits, markers and the later
                // stages still run on the existing traces.
                if (!m_restart_pending)
                {
                    UpdateUserTraces();
                    m_sweep.TracesTransformed();
                }
                else
                {
                    Trace.WriteLineIf(m_debug.TraceWarning, "ignore DataChanged since restart pending", "GPSAMeasEngine");
                }
            }

            if (dataSet <= Data.UserTraces)
            {
                // Only UserTracesRecalled passes true to the marker update; every other level
                // passes false.
                if (dataSet == Data.UserTracesRecalled)
                {
                    skipRecalled = true; // Don't run it twice.
                }
            }

            if (dataSet <= Data.Limits) { UpdateLimits(); }

            if (dataSet <= Data.BaseMarkers)
            {
                UpdateMarkers(skipRecalled);
                // Signal tracking runs only for BaseSweep; the continuous peak runs only for
                // UserTraces and lower levels.
                UpdateSigTrack(dataSet);
                UpdateContPeak(dataSet);
            }

            if (dataSet <= Data.BandFunctions) { UpdateBandFunctions(); }

            if (dataSet <= Data.NdBPoints) { UpdateNdBPoints(); }

            if (dataSet == Data.DRITrace) { UpdateDRITrace(); }
        }

        private void UpdateUserTraces()
        {
            m_userTraces.Execute();

            // The count advances with each trace update only when more than one update happens per
            // trigger.
            if ((m_sweep.Inputs.UpdatesPerTrigger > 1)) { m_userTraces.CurrentCount++; }
        }

        private void UpdateDRITrace()
        {
            m_driHandler.Execute(m_sweep.Data[0]);
        }

        private void UpdateMarkers(bool modifyMarker)
        {
            if (m_userTraces.StorageOn)
            {
                // Markers get a third dimension only while trace storage is on.
                m_markers.ActiveDimensions = 3;
            }
            else
            {
                m_markers.ActiveDimensions = 2;
            }
            m_markers.UpdateInputs(m_userTraces.UserTraces);
            m_markers.Execute(modifyMarker);
        }

        private void UpdateLimits()
        {
            m_limitHandler.UpdateInputs(m_userTraces.UserTraces);
        }

        private void UpdateSigTrack(Data dataSet)
        {
            if (dataSet == Data.BaseSweep)
            {
                m_sigTrackHandler.UpdateInputs(m_markers.Items);
                m_sigTrackHandler.Execute();
            }
        }

        private void UpdateContPeak(Data dataSet)
        {
            if (dataSet <= Data.UserTraces)
            {
                m_pkSearchHandler.UpdateInputs(m_markers.Items);
                bool result = m_pkSearchHandler.UpdateContPeak();
                // Raised with marker 0 and Cont after every continuous peak update, whether or not
                // a peak was found.
                if (PeakSearchComplete != null)
                {
                    PeakSearchComplete(result, 0, PeakSearchType.Cont);
                }
            }
        }

        private void UpdateBandFunctions()
        {
            m_bandfcts.UpdateInputs(m_markers.Items, m_userTraces.UserTraces);
            m_bandfcts.Execute();
        }

        private void UpdateNdBPoints()
        {
            m_ndbPoints.UpdateInputs(m_markers.Items);
            m_ndbPoints.Execute();
        }

        private void SignalResults(Data whatChanged)
        {
            // Only BaseSweep is suppressed while aborting; the other levels are still raised.
            if (ResultsChanged == null)
            {
                return;
            }

            // Note that performance could suffer if acq completes faster than ui can render it -
            // we could end up with a event queue backup.
            if (m_aborting && whatChanged == Data.BaseSweep)
            {
                return;
            }
            ResultsChanged(this, (new DataChangeEventArgs(whatChanged)));
        }

        private void SignalComplete()
        {
            // Nothing is raised while m_aborting is set. Completed carries null event args.
            if (!m_aborting && Completed != null)
            {
                Completed(this, null);
            }
        }
        /// <summary>
        /// Latch and report an uncaught runtime exception
        /// </summary>
        private void SignalUnhandedException(object sender, UnhandledExceptionEventArgs e)
        {
            // With no subscriber the exception is not reported further.
            if (FatalError != null)
            {
                FatalError(sender, e);
            }
        }

        # region Public methods
        public void ClearStoredTraces()
        {
            if (m_userTraces != null)
            { 
                m_userTraces.CleanUpStorage(); 
            }
        }
        # endregion

        /// <summary>
        /// Handler for the array segment allocation request of this object.
        /// </summary>
        private void OnAllocateArraySegments(object sender, EventArgs args)
        {
        }

        protected ArraySegmentEx<T> AllocSegment<T>(ArraySegmentEx<T> segmentToAllocate, int maxLength)
        {
            return m_arrManObserver.AllocSegment<T>(segmentToAllocate, maxLength);
        }

        #region IArrayManager implementaion
        public void AddParentArrayManagerObserver(IArrayManagerObserver parentArrManObserver)
        {
            m_arrManObserver.AddParentArrayManagerObserver(parentArrManObserver);
        }
        #endregion

    }


}
