using System;
using System.Diagnostics;
using System.Threading;
using System.Xml.Serialization;
using System.Collections;
using System.Collections.Generic;
using Agilent.Physics;
using Agilent.Physics.DistributionTransformers;
using Agilent.SA.Types;
using Agilent.SA.MAC;
using Agilent.SA.GPSA.Rules;
using Agilent.SA.InstInterfaces;
using Agilent.SA.Utils;
using Agilent.SA.GPSA;
using Keysight.Physics;

namespace Agilent.SA.GPSA {    
    public class SweepEngine : MarshalByRefObject, IDisposable, Agilent.SA.MAC.IMac, Agilent.SA.MAC.IArrayManager, ISweepEngine, ISpectrogramControl {
                        
        #region Public data
        
        public const int MaxTraceLength = 100001;
	    /// <summary>
	    /// UseFastPower only applies to Multichannel Power, it is no longer set in code but is retained for scripts that may use it.
	    /// </summary>
	    public bool UseFastPower = false;

        public event EventHandler WaitForTrigger;
        public event EventHandler Triggered;
        public event EventHandler Changed;
        public event EventHandler Completed;
        public event EventHandler Overload;
        public event EventHandler OverloadSetup;
        public event EventHandler RFPreselOverload;
        public event EventHandler UsbPreampOverload;
        public event EventHandler Aborted;
        public event AcquisitionErrorHandler AcquisitionError;
        public event UnhandledExceptionEventHandler UnhandledException;
        public event EventHandler RequestProcessing;
        public event EventHandler PlaybackComplete;
        public event EventHandler PlaybackStarting;
        public event EventHandler<int> StreamingMarkBit;

        public SweepEngine(PhysicsRequestFactory phys, Hashtable platformConfig,
            IArrayManagerObserverImpl parentArrManObserver, 
            object syncRoot = null, int maxDataAmount = MaxTraceLength, HwDataProvider hwData = null) {
            // One lock object is shared by trace storage, local ring storage, and every provider
            // built later.
            if (syncRoot == null) {
                syncRoot = new object();
            }
            m_syncRoot = syncRoot;
            MaxDataAmount = maxDataAmount;
            m_physics = phys;
            m_hwData = hwData;
            bool[] allowLocalStorage;
            
            // Without a platform database, the system one is used, or a fake one when no system
            // service exists.
            if (platformConfig == null) {
                ISystemDataService sysDataService = InstrumentServiceProvider.GetService<ISystemDataService>();
                if (sysDataService == null) {
                    Trace.WriteLineIf(m_debug.TraceInfo, "No platform database, no system service, making fake capabilities");
                    platformConfig = GpsaEngine.BuildFakePlatformDatabase();
                } else {                
                    platformConfig = Util.GetSystemPlatformDatabase();
                }
            }
            m_platformConfig = platformConfig;

            m_platformCanSweep = m_platformConfig.SafeGet<bool>("LOCanSweep");
            m_platformCanStep = m_platformConfig.SafeGet<bool>("SteppedBucketsAvailable");
            m_allowWideZspan = m_platformConfig.SafeGet<bool>("WideZerospanAvailable");

            m_alignmentService = InstrumentServiceProvider.GetService<IAlignmentService>();
            if (m_alignmentService != null) {
                m_nfeCount = m_alignmentService.GetNoiseFloorCount();
            }
            
            m_usbPAService = InstrumentServiceProvider.GetService<IUsbPreampService>();
            if (m_usbPAService != null) {
                m_usbPreampCount = m_usbPAService.GetUsbPreampCount();
            }

            // Create various storage objects for Spectrum to use for trace data
            m_localTraceStorage = new Agilent.SA.Utils.RingArrayStorage[4];
            // Only the first two storage slots allow local storage.
            allowLocalStorage = new bool[4];
            // Each of the first two traces has its own local and remote storage object to allow file storage
            m_localTraceStorage[0] = new Agilent.SA.Utils.RingArrayStorage(m_syncRoot);
            allowLocalStorage[0] = true;
            m_localTraceStorage[1] = new Agilent.SA.Utils.RingArrayStorage(m_syncRoot);
            allowLocalStorage[1] = true;
            m_localTraceStorage[2] = new Agilent.SA.Utils.RingArrayStorage(m_syncRoot);
            allowLocalStorage[2] = false;
            m_localTraceStorage[3] = new Agilent.SA.Utils.RingArrayStorage(m_syncRoot);
            allowLocalStorage[3] = false;
            // Remote collection and TraceStorage object
            m_remoteTraceStorage = new Agilent.SA.Utils.RemoteStorage(allowLocalStorage, 
                m_localTraceStorage.Length, 1001, 1001, 0.15);
            m_traceStorage = new Agilent.SA.Utils.TraceStorage(m_syncRoot, m_localTraceStorage, m_remoteTraceStorage);

            m_parms = new SweepParms();

            // The engine starts with one 1001-point trace. Setup grows the set as the trace count
            // requires.
            m_allTraces = new Spectrum[1];
            m_allTraces[0] = new Spectrum(MaxTraceLength, m_traceStorage, 0);
            m_allTraces[0].AlwaysReallocOnResize = m_forceRightSizeArrays;
            m_allTraces[0].Resize(1001);

            m_traces = new Spectrum[1];
            m_traces[0] = m_allTraces[0];

            m_completeHandler = new EventHandler(BucketsComplete);
            m_dataHandler = new EventHandler(BucketsIn);
            m_triggerHandler = new EventHandler(BucketsTriggered);
            m_triggerArmedHandler = new EventHandler(BucketsTriggerArmed);
            m_abortHandler = new EventHandler(BucketsAborted);
            m_errorHandler = new AcquisitionErrorHandler(ProviderError);
            m_overloadHandler = new EventHandler(ProviderOverload);
            m_rfPreselOverloadHandler = new EventHandler(ProviderRFPreselOverload);
            m_usbPreampOverloadHandler = new EventHandler(ProviderUsbPreampOverload);
            m_exceptionHandler = new UnhandledExceptionEventHandler(ProviderException);
            m_processingHandler = new EventHandler(ProviderProcessing);
            m_playbackCompleteHandler = new EventHandler(ProviderPlaybackComplete);
            m_playbackStartingHandler = new EventHandler(ProviderPlaybackStarting);
            m_alignmentComplete = new EventHandler(AlignmentComplete);
            m_streamingMarkBitHandler = new EventHandler<int>(ProviderStreamingMarkBit);

            m_aborted = new ManualResetEvent(false);
            m_arrManObserver = new ArrayManagerObserver();
            m_arrManObserver.AllocateArraySegments += 
                new EventHandler(OnAllocateArraySegments);
            m_arrManObserver.AddParentArrayManagerObserver((IArrayManagerObserver)parentArrManObserver);
            m_noise = new NoiseCorrections(phys, m_arrManObserver, MaxDataAmount);
            m_noise.AlwaysReallocOnResize = m_forceRightSizeArrays;
            
            m_chirpSweepParams = new ChirpSweepParams();

            // Set up the defaults
            m_parms.UpdateInterval = 0.05;
            m_parms.CenterFrequency = 50 * SweepSpec.MHz;
            m_parms.Span = 1 * SweepSpec.MHz;
            m_parms.ResolutionBW = 1 * SweepSpec.MHz;
            m_parms.VideoBW1 = 1 * SweepSpec.MHz;
            m_parms.DataAmount = 1001;
            m_parms.SweepTime = 1 * SweepSpec.msec;
            m_parms.SimultaneousTraces = 1;
            m_parms.ActiveTraces = 1;
            m_parms.BandLock = -1;
            m_parms.LoBandLock = -1;

            m_parms.AcquisitionTech = AcquisitionTech.Swept;  
            m_parms.AutoTech = false;
            m_parms.AutoTechRule = SwpTypeAutoRule.Fastest;  
            m_parms.FftPerSpan = 1;
            m_parms.Detector1 = Detector.Positive;
            m_parms.DataSourceParam = "";
            m_parms.DataSourceType = SweepSpec.DataSourceType.HadsDirect;
            m_parms.FeGain = 0;
            m_parms.FeGainMode = ManualAutoOff.Off;  
            m_parms.SignalPathOptimizationMode = SignalPathOptimizationMode.SweptSAFrontend;
            m_parms.MechAttenuation = 10;
            m_parms.BypassElecAttenuation = true;
            // The input power range is created only when SweepParms did not already provide one.
            if (m_parms.RFInputPowerRange == null) {
                m_parms.RFInputPowerRange = new RFInputPowerRange();
            } 
            m_parms.SweepTimeRule = SwpTimeAutoRule.Normal;  
            m_parms.PhaseNoiseOpt = PhaseNoiseOpt.Medium;
            m_parms.PNOMappingTable = PNOMappingTable.Normal;    
            m_parms.DetermineLoMode = false;   
            m_parms.TGState = false;                        
            m_parms.RfBurstTriggerLevelType = RfBurstTriggerLevelType.Auto;
            m_parms.RfBurstTriggerBandwidth = RfBurstTriggerBandwidth.NORM;
            m_parms.FrameTrigSyncRfBurstBandwidth = RfBurstTriggerBandwidth.NORM;
            m_parms.StripChartMode = false;
            m_parms.IobCustomOutput = 31;
            m_parms.UserPort1Direction = LISNUserPortDirection.Output;
            m_parms.RFPresel_CalPath = RFPresel_CalPathEnum.AnalyzerInput;
            m_parms.EMIDetInitialSettlingMode = true;
            // The preselector filter segments come from the platform's "RFPreselBands" entry.
            List<Tuple<double, double, double>> filterListFromPlatform = (List<Tuple<double, double, double>>)m_platformConfig["RFPreselBands"];
            m_parms.FilterSegments = FilterSegment.BuildList(filterListFromPlatform);
            m_parms.AllowChirpSweep = false;
            m_parms.SetupOnly = false;
        
            m_parms.AmpcorHandler.AlwaysReallocOnResize = m_forceRightSizeArrays;
            m_parms.MPAdapterAmpcorHandler.AlwaysReallocOnResize = m_forceRightSizeArrays;

            m_parms.ImageProtect = ImageProtectMode.Off;
        }

        public void SetTraceLevel(System.Diagnostics.TraceLevel newLevel) {
            m_debug.Level = newLevel;
        }

        public void SetTraceLevelProviders(System.Diagnostics.TraceLevel newLevel) {
            if (m_sweptProvider != null) {
                m_sweptProvider.DebugSwitch.Level = newLevel;
            }
            
            if (m_fftProvider != null) {
                m_fftProvider.DebugSwitch.Level = newLevel;
            }

            if (m_powerAcqProvider != null) {
                m_powerAcqProvider.DebugSwitch.Level = newLevel;
            }
        }

        /// <summary>
        /// Going dormant first disconnects and disposes the providers before the shared noise and
        /// remote storage objects are disposed.
        /// </summary>
        public virtual void Dispose() {
            GoDormant();
            m_noise.Dispose();
            m_remoteTraceStorage.Dispose();
        }
        
        /// <summary>
        /// 
        /// Enable/Disable sweeping.    Sweep engine wakes and sleeps instead of
        /// being deleted, because of its slow construction.    It doesn't need
        /// to construct the DSP engine.    Here it sets an internal flag.
        /// 
        /// </summary>
        public bool Enabled {
            get { return m_enabled; }
            // Disabling compacts providers and disconnects the current one without disposing it.
            // The next Setup reconnects through the Dirty check, since m_provider is then null.
            set {
                m_enabled = value;
                if (!m_enabled) {
                    if(m_remoteTraceStorage != null && !IoUtils.IsRemoteTraceStorageDisabled)
                        m_remoteTraceStorage.StopDataAccess();
                    Compact();
                    DisconnectProvider();
                } else {
                    //force re-reading the fe gain so changes from the
                    //settings dialog appear immediately.
                    m_noise.Invalidate();
                    if(m_remoteTraceStorage != null && !IoUtils.IsRemoteTraceStorageDisabled)
                        m_remoteTraceStorage.StartDataAccess();
                }
            }
        }

        public IAmpcorHandler AmpcorHandler {
            get {
                return m_parms.AmpcorHandler;
            }
            set {
                m_parms.AmpcorHandler = value;
            }
        }

        public IMPAdapterAmpcorHandler MPAdapterAmpcorHandler {
            get {
                return m_parms.MPAdapterAmpcorHandler;
            }
            set {
                m_parms.MPAdapterAmpcorHandler = value;
            }
        }


        public IAmpcorGroupHandler[] AmpcorGroupHandler {
            get {
                return m_parms.AmpcorGroupHandler;
            }
            set {
                m_parms.AmpcorGroupHandler = value;
            }
        }

        public bool SkipPhysicsCompleteADCOverload {
            get {
                return (m_sweptProvider != null && m_sweptProvider.SkipPhysicsCompleteADCOverload);
            }
            set {
                if (m_sweptProvider != null) {
                    m_sweptProvider.SkipPhysicsCompleteADCOverload = value;
                }
            }
        }


        protected virtual void OnAllocateArraySegments(
            object sender, EventArgs args) {
        }

        protected Agilent.Common.MemoryManager.ArraySegmentEx<T> AllocSegment<T>(
            Agilent.Common.MemoryManager.ArraySegmentEx<T> segmentToAllocate,
            int maxLength) {
            return m_arrManObserver.AllocSegment<T>(segmentToAllocate, maxLength);
        }

        #region IArrayManagerObserver Members

        // Adding parent observers to a non-static observer
        public void AddParentArrayManagerObserver(IArrayManagerObserver parentArrManObserver) {
            m_arrManObserver.AddParentArrayManagerObserver(parentArrManObserver);
        }

        #endregion
        
        public bool AllowFft {
            get {
                return m_allowFft;
            }
            set {
                if (m_fftProvider != null) {
                    // The FFT configuration is fixed once the FFT provider exists. A different
                    // value after that only asserts and is ignored.
                    AssertUtil.DebugAssert("SweepEngine.AllowFft.set()", m_allowFft == value, 
                        String.Format("FFT provider has already been created with AllowFft({0}). You cannot change it to {1} anymore." +
                            "You can change it only before you ever call Setup(). (m_name={2})", m_allowFft, value, m_name));
                    return;
                }
                m_allowFft = value;
            }
        }

        private bool m_allowFft = true;

        public FftConfigType FftConfigType {
            get {
                return m_configType;
            }
            set {
                if (m_fftProvider != null) {
                    // Same rule as AllowFft: a config type differing from the one the FFT provider
                    // was built with is ignored once it exists.
                    AssertUtil.DebugAssert("SweepEngine.FftConfigType.set()", m_configType == value,
                        String.Format("FFT provider has already been created with a different FftConfigType({0}). " +
                            "You cannot change it to {1} anymore. You can change it only before you ever call Setup(). (m_name={2})", m_configType, value, m_name));
                    return;
                }
                m_configType = value;
            }
        }
        private FftConfigType m_configType = FftConfigType.CSAS_None;


        public bool UpdateSweepingState {
            get {
                return m_provider != null && m_provider.UpdateSweepingState;
            }
            set {
                if (m_provider != null)
                    m_provider.UpdateSweepingState = value;
            }

        }

        #region Dormant/Awaken State

        private bool m_dormant = true;
        private bool m_forceRightSizeArrays = true;

        /// <summary>
        /// Dormancy is how the engine sleeps instead of being rebuilt. Providers are disposed and
        /// the alignment subscription is dropped, and the early return makes repeated calls
        /// harmless.
        /// </summary>
        private void GoDormant() {
            if (m_dormant) return;
            m_dormant = true;
            // Setting the abort event releases any Abort call still waiting for confirmation,
            // because the provider is disconnected next and will never send it.
            m_aborted.Set();
            DisconnectProvider();
            ShutdownProviders();
            if(m_alignmentService != null) {
                m_alignmentService.AlignmentActivityCompleted -= m_alignmentComplete;
            }
        }

        /// <summary>
        /// The alignment subscription exists only while awake. The dormant check stops the handler
        /// from being added twice.
        /// </summary>
        private void Awaken() {
            if (!m_dormant) return;
            if (m_alignmentService != null) {
                m_alignmentService.AlignmentActivityCompleted += m_alignmentComplete;
            }
            m_dormant = false;
        }
        #endregion

        #region State Methods
 
        /// <summary>
        /// InputsBlock is for development and system testing & debugging only
        /// Allows an alternate source of params unrelated to DataStore or Parms
        /// </summary>        
        public SweepSpec InputsBlock {
            set {
                m_parms.DataStore = value;
                m_parms.Dirty = true;
            }
            get {
                return m_parms.DataStore;
            }
        }	            
    
        public SweepParms Inputs {
            get {
                return m_parms;
            }
        }

        public ITimePlots[] Data {
            get {
                return m_traces;
            }
        }

        public double[] ChannelPower {
            get { return ((m_channelPower == null)? null : m_channelPower.ChannelPower); }
        }

        public RtsaResults RtsaResults {
            get { return (m_rtsaProvider == null) ? null : m_rtsaProvider.Results; }
        }

        public bool OverloadState {
            get { return m_overload; }
        }


        public bool AlwaysReallocOnResize {
            get {
                return m_forceRightSizeArrays;
            }
            set {
                m_forceRightSizeArrays = value;
                // This goes to every trace ever allocated, including inactive ones, so reactivated
                // traces behave the same.
                foreach(Spectrum trace in m_allTraces) {
                    trace.AlwaysReallocOnResize = m_forceRightSizeArrays;
                }
                m_noise.AlwaysReallocOnResize = m_forceRightSizeArrays;
                m_parms.AmpcorHandler.AlwaysReallocOnResize = m_forceRightSizeArrays;
                m_parms.MPAdapterAmpcorHandler.AlwaysReallocOnResize = m_forceRightSizeArrays;
            }
        }

        public double StreamingScaleFactor {
            get {
                if (m_provider == null) {
                    // NaN marks that no provider is connected.
                    return Double.NaN;
                } else {
                    return m_provider.StreamingScaleFactor;
                }
            }
        } 

        public Agilent.Common.MemoryManager.ArraySegmentEx<float> NoiseFactors {
            get {
                // This needs a connected provider. Providers that correct noise supply their own
                // factors; otherwise the engine's NFE factors are returned.
                if (m_provider.CanCorrectNoise)
                     return m_provider.GetNoiseFactors();
                return m_noise.GetNoiseFactor();
            }
        }	

        /// <summary>
		/// 
		/// Take a single sweep, the multibucket flavor.    Sweeps in the
		/// background until complete or aborted.    Results are accumulated in
		/// member arrays then typically retrieved in either Changed or
		/// Completed events.
		/// 
		/// Also used for FFTs.
		/// 
		/// </summary>
		public virtual void Execute() {
		    TakeSweep();
		}
		
		public PhysicsResultEventArgs PreviewSettings() {
            return m_provider.PreviewSettings();
        }

        public void WaitForIdle() {
            if (m_provider != null) {
                m_provider.WaitForIdle(); // CSAS_UpdateUserMarkers requires values after this call
            }
        }


        public virtual void TakeSweep() {
            // A sweep already in progress is only logged, not refused. The state is still reset to
            // Working below.
            if (m_state != SweepState.Idle) {
                Trace.WriteLineIf(m_debug.TraceWarning, "Redundant takesweeps", m_name);
            }
            // A dormant engine has no connected provider, so the sweep is silently skipped.
            if (m_dormant) {
                return;
            }
            IInstrumentEventNotifier instrumentNotifier =
                InstrumentServiceProvider.GetService<IInstrumentEventNotifier>();
            // While recording, every non-null SweepParms property is sent as a string. Null-valued
            // properties are left out.
            if (instrumentNotifier != null && instrumentNotifier.IsRecording)
            {
                Dictionary<string, object> paramList = new Dictionary<string, object>();
                // Get Property Names and values
                System.Reflection.PropertyInfo[] pis = m_parms.GetType().GetProperties();
                foreach (System.Reflection.PropertyInfo pi in pis)
                {
                    object value = pi.GetValue(m_parms, null);
                    if(value != null) {
                        paramList[pi.Name] = value.ToString();
                    }
                }
                instrumentNotifier.SendUserInformation("SweepEngine:Execute", paramList);
            }
            m_state = SweepState.Working;
            m_lastBucket = 0;
            m_overload = false;
            m_rfpreseloverload = false;
            m_usbPreampOverload = false;
            m_signalDone = false;
            
			Trace.WriteLineIf(m_debug.TraceVerbose, "TakeSweep", m_name);

            foreach (Spectrum trace in m_traces) {
                // In ampcor group mode, valid points are cleared only on the first group pass,
                // counter 0. Later passes keep the points already gathered.
                if (!m_parms.IsAmpcorGroup || (m_parms.IsAmpcorGroup && m_parms.AmpcorGroupCounter == 0)) {
                    trace.NumValidPoints = 0;
                }
			    //
			    // Must update the Data() metadata too.    Changed() event
			    // can be called before task finishes and worker thread is able
			    // to update Data() Gen number.
			    //
			    trace.m_metaData.averCountNoLimit = m_parms.AverageCountNoLimit;
                // The generation is bumped before Initiate, because Changed can fire before the
                // worker thread updates the trace.
                trace.IncrementGeneration();
            }

		    // A reference level, scale, or scale-type change since the last Setup reconfigures the
		    // provider before starting. The shadow copy keeps it from happening twice.
		    if (m_parms.SAInputOutputs.AnalogOut == AnalogOutMode.TrkGen && !CompareAnalogOutParms()) {
		        ShadowAnalogOutParms();
		        m_provider.Setup(m_parms); // update the provider then continue
		    }	
            // A change in image-shift mixing forces the provider to be set up again before this
            // sweep, even when nothing else changed.
            if (m_lastMixingMode != m_parms.ImageShiftMixing) {
                m_lastMixingMode = m_parms.ImageShiftMixing;
                m_provider.Setup(m_parms); // update the provider then continue
            }
            if (m_parms.IsAmpcorGroup) {
                m_provider.Setup(m_parms); // update the provider then continue
            }
            if(m_parms.AcquisitionTech == AcquisitionTech.POWER_ACQ_W_BUCKET) {
                m_provider.Setup(m_parms);
            }
            

            // A forced NFE refresh happens here only after an alignment or preamp change. The
            // normal refresh runs in Setup.
            if (ShouldDoNoiseCorrections() || _nfeAppliedExternally) {
	            bool forceNfeUpdate = ShouldForceNfeUpdate();
                if (forceNfeUpdate) {
                    UpdateNoiseCorrections(true);
                }
	        }
            m_provider.PipelinedAcqEnabled = m_pipelinedAcqEnabled;

            // Only MCP acquisition also receives the channel power collection.
            if(m_parms.AcquisitionTech == AcquisitionTech.MCP) {
                m_provider.Initiate(m_traces, m_channelPower);
            } else {
                m_provider.Initiate(m_traces);
            }
        }

        public virtual void Setup() {
            Trace.WriteLineIf(m_debug.TraceVerbose, "Setup", m_name);
            if (m_dormant) {
                Awaken();
            }
            
            // Only copy current values to RF Input/Output if on Setup
			if (m_parms.CopyFromSystemOnSetup == CopyFromSystemOnSetupType.YES) { // 0, True for backwards compat
				m_parms.SAInputOutputs.CopySystemParameterValues();  
			}

            ApplySAInputOutputEnforceSettings();
                
    	    // The shortcut applies only when parameters are unchanged and a provider is already
    	    // connected. The first Setup, or any Setup after the provider was disconnected, always
    	    // rebuilds.
    	    if (!m_parms.Dirty && m_provider != null) return;    // speed up repeat setups
    	    
    	    Trace.WriteLineIf(m_debug.TraceVerbose, "Rebuilding structures, config changed", m_name);

    	    m_parms.ApplySAInputOutputSettings();
            
            int dataAmount = m_parms.DataAmount;
            // DataAmount sizes the trace arrays, so zero or negative values are rejected before
            // anything is resized.
            if (dataAmount <= 0) {  // this check moved from Run since it uses DataAmount for arrays too
                throw new ApplicationException("Bad dataAmount");
            }

		
            // The fast power path skips acquisition-technique selection and sweep-time calculation
            // altogether. It only sizes the channel power collection to the channel count.
            if (UseFastPower) {
                if (m_channelPower == null) {
                    m_channelPower = new ChannelPowerCollection();
                }

                if (m_parms.Channels != null) {
                    m_channelPower.Resize(m_parms.Channels.Length);
                }
            } else if (m_platformCanSweep) {
                m_chirpSweepParams.RbwShape = m_parms.RbwShape;
                m_chirpSweepParams.VbwAverageType1 = m_parms.VbwAvgType1;
                m_chirpSweepParams.VbwAverageType2 = m_parms.VbwAvgType2;
                m_chirpSweepParams.VbwAverageType3 = m_parms.VbwAvgType3;

                // SPECAN-38954 If sweep time is autofix or auto type then do the work...
                if(m_parms.AutoTech || m_parms.SweepTimeAuto) {
        			// -1 means not computed yet. FastestSweepType may fill it through its out
        			// parameter, and the auto sweep-time step below computes it only while it is
        			// still negative.
        			double calcSweepTime = -1;

                    if(m_sweepTimeRule == null) {
                        m_sweepTimeRule = new SweepTimeRule(m_physics, Agilent.Physics.DataSource.LocationType.Native);
                    }

                    if (m_parms.AutoTech) { // do the work to get acquisition tech IF/FFT & Swept
        				//
        				// API can set parms directly to any combination of values
        				// that's not smart to allow hw to do.    Do some checks
        				// here to treat that case gracefully.    For example
        				// you can only do real time BW in zero span.
        				//
                        if(m_parms.AutoTechRule == SwpTypeAutoRule.Fastest) {
	        				// Start and stop come from center and span. For example, 50 MHz center
	        				// and 1 MHz span give 49.5 MHz to 50.5 MHz.
	        				double freqStart = m_parms.CenterFrequency - (m_parms.Span/2);
		        			double freqStop = freqStart + m_parms.Span;
                            m_parms.AcquisitionTech = SweepTypeRule.FastestSweepType(
                                freqStart, freqStop, m_parms.ResolutionBW, m_parms.VideoBW1, m_parms.DataAmount,
								m_parms.Detector1, m_parms.GateMethod, m_parms.GateState, 
                                m_parms.GateDelay, m_parms.GateControl, m_parms.LoMode, m_parms.FftPerSpan, 
                                m_parms.PhaseNoiseOpt,
                                m_sweepTimeRule, out calcSweepTime, 
                                m_parms.SAInputOutputs.UseRFPreselector, m_parms.RFPresel_BandLock,
			                    m_parms.SAInputOutputs.RFSignalInput, m_parms.SAInputOutputs.RFInputPort, m_parms.SAInputOutputs.MixerSetup,
                                LOTechnology.YIG, true, m_parms.AllowChirpSweep ? m_chirpSweepParams : null);
                        } else {
                            m_parms.AcquisitionTech = SweepTypeRule.OptimalSweepType(
                                m_parms.Span, m_parms.SweepTime, m_parms.ResolutionBW,
			                    m_parms.Detector1, m_parms.AutoTechRule, m_parms.SAInputOutputs.UseRFPreselector);
                        }
						
                        // An FFT choice made by the auto rule can still be overridden to Swept
                        // here: for signal ID, when image protection is on and the FFT provider
                        // cannot preselect in software, or when FFT is disallowed.
                        if (m_parms.AcquisitionTech == AcquisitionTech.IF_FFT) {

                            if (m_parms.SignalIdActive) {
                                // Always Swept for signal ID
				                // OSA-1352, all points need calced & updated at same
				                // time for continuous tests or analysis can be wrong
                                m_parms.AcquisitionTech = AcquisitionTech.Swept;
                            }

							// This check can only apply after an FFT provider has been built. On
							// the first Setup m_fftProvider is null, so it does not force Swept.
							if (m_parms.ImageProtect != ImageProtectMode.Off && m_fftProvider != null && !m_fftProvider.CanDoSWPreselection) {
								// Swept acquisition
								m_parms.AcquisitionTech = AcquisitionTech.Swept;
							}

                            if (m_allowFft == false) {
                                AssertUtil.DebugAssert("SweepEngine.Setup()", false,
                                    "FFT was selected via auto rule, but FFT is disallowed by m_allowFft setting. Forcing AcquisitionTech to be Swept. GPSA.SweepEngine");
                                m_parms.AcquisitionTech = AcquisitionTech.Swept;
                            }
                        }
                    }
                    //SPECAN-38954 SR140119 If time is auto then go get it.
                    if(m_parms.SweepTimeAuto) {
                        // A sweep time is computed here only for Swept acquisition when the
                        // auto-technique path did not already supply one.
                        if(calcSweepTime < 0 && m_parms.AcquisitionTech == AcquisitionTech.Swept) {
                            //little gain to do the full hog if its not needed, but there is an optimization that skips the lo engine but we have this here anyway, see CalcSweptAcqSweepTime
                            double halfSpan = m_parms.Span / 2.0d;
                            double freqStart = m_parms.CenterFrequency - halfSpan;
                            double freqStop = m_parms.CenterFrequency + halfSpan;
                            calcSweepTime = m_sweepTimeRule.CalcSweptAcqSweepTime(freqStart, freqStop, m_parms.ResolutionBW, m_parms.VideoBW1, m_parms.DataAmount,
                                m_parms.Detector1, m_parms.SweepTimeRule, m_parms.GateMethod, m_parms.GateState,
                                m_parms.GateDelay, m_parms.GateControl, m_parms.LoMode, m_parms.SAInputOutputs.UseRFPreselector, m_parms.RFPresel_BandLock,
                                m_parms.SAInputOutputs.RFSignalInput, m_parms.SAInputOutputs.RFInputPort, m_parms.SAInputOutputs.MixerSetup,
                                m_parms.UsePreselector, m_parms.AllowChirpSweep ? m_chirpSweepParams : null, m_parms.ImageProtect);
                        }
                        m_parms.SweepTime = calcSweepTime;
                    }
                }
            // The platform cannot sweep so we don't support Swept Tech Mode, support FFT or Step.
            } else {

                // This condition must stay the same as the stepped-provider test in
                // RequiredProvider. Otherwise the technique chosen here and the provider chosen
                // there would disagree.
                if (m_platformCanStep && 
                    (((OnOffAuto.Auto == (m_parms.SteppedBucketEnable))
                        && (SignalPathOptimizationMode.FFTAnalysis == m_parms.SignalPathOptimizationMode))
                    || (OnOffAuto.On == m_parms.SteppedBucketEnable) // User force stepped bucket capable, button == On for NoSweepHW
                    || (IoUtils.IsSteppedBucketsForceEnabled))) // env var hack for testing
                {
                    double calcSweepTime;
                    double freqStart = m_parms.CenterFrequency - (m_parms.Span / 2);
                    double freqStop = freqStart + m_parms.Span;

                    // With zero span, start equals stop. Stepped hardware then uses power
                    // acquisition with zero sweep time; any nonzero span uses IF FFT with a fixed
                    // 0.42.
                    if (freqStart == freqStop)  {
                        m_parms.AcquisitionTech = AcquisitionTech.PowerAcq;
                        calcSweepTime = 0.0;
                    } else {
                        m_parms.AcquisitionTech = AcquisitionTech.IF_FFT;
                        calcSweepTime = 0.42;
                    }
                    if (m_parms.SweepTimeAuto) {
					    m_parms.SweepTime = calcSweepTime; // reset in SC1 types because there is no real sweepTime until we calc & load each bucket
                    }
                } else {
                
                    double freqStart = m_parms.CenterFrequency - (m_parms.Span/2);
                    double freqStop = freqStart + m_parms.Span;
					//Patch in the new LOTechnology argument for backend generation
                    double calcSweepTime;
                    m_parms.AcquisitionTech = SweepTypeRule.NonSweepingHwSweepType(
                    	freqStart, freqStop, m_parms.ResolutionBW,
						m_parms.VideoBW1, m_parms.FftPerSpan, m_parms.PhaseNoiseOpt, out calcSweepTime, IoUtils.ZeroSpanAvailable(), LOTechnology.YIG);

                    // On non-sweeping hardware an FFT choice also fixes FFT width and
                    // FFT-per-span. If FFT is disallowed, it falls back to Swept with an assert.
                    if(m_parms.AcquisitionTech == AcquisitionTech.IF_FFT) {
                        if(m_allowFft) {
                            SetupInvisibleFftSweep();
                        } else {
                            AssertUtil.DebugAssert("SweepEngine.Setup", false, 
                                string.Format("Asked for FFT on non-sweeping HW. (m_parms.Span={0}) However, m_allowFft is false. {1}", m_parms.Span, m_name));
                            m_parms.AcquisitionTech = AcquisitionTech.Swept;
                        }
                    }

                    if(m_parms.SweepTimeAuto) { 
                        m_parms.SweepTime = calcSweepTime;
                    }
                }
            }
            
			// Traces are configured before the provider is set up, because the provider is set up
			// against the current m_traces and m_parms.
			SetupResultTraces();  // also builds acqBw
            SetupProvider();
            ShadowAnalogOutParms();

            // Noise corrections are updated after SetupProvider, because ShouldDoNoiseCorrections
            // reads m_provider.CanCorrectNoise, which needs a connected provider.
            if (ShouldDoNoiseCorrections() || _nfeAppliedExternally) {
                bool forceNfeUpdate = ShouldForceNfeUpdate();
                UpdateNoiseCorrections(forceNfeUpdate);
            }    
            // Dirty is cleared only after the whole rebuild succeeds. An exception above leaves it
            // set, so the next Setup rebuilds again.
            m_parms.Dirty = false;

            if (OverloadSetup != null) {
                OverloadSetup(this, null);
            }
        }

        public void TracesTransformed() {
            if (m_provider != null) {
                m_provider.TracesTransformed();
            }
        }

        /// <summary>
        /// Given the current measurement situation, update the computed
        /// noise floor extension array as needed.
        /// 
        /// Has a caching mechanism so we only recompute if something
        /// changes.    This is just a defensive measure, though    
        ///  redundant processing is fast.
        /// 
        /// Note, this usually will get called twice on every setup, at 100
        /// ms or so apart.    First when the simple noise measurement state
        /// is calculated by spectrum to decide whether to NF normalization
        /// and correction state, and second by gpsa at the normal setup.
        /// This seems redundant, but  they get there in different
        /// sequences.    They start by being different, so commonality
        /// would have to be extracted into code owned by neither.    Because
        /// it's cached, it doesn't actually do the work twice, instead just
        /// requiring virtually zero compute resources.
        /// 
        /// </summary>
        private void UpdateNoiseCorrections(bool force) {
            SweepParms noiseParams;
            // EMI meter mode computes NFE from a separate two-point, zero-span, RMS parameter set.
            // Otherwise the live m_parms is passed in.
            if (m_parms.NoiseCorrectionsEMIMS) {
                noiseParams = new SweepParms();
                // Specify parms used for NFE computation
                noiseParams.DataStore = m_parms.DataStore;
                noiseParams.Span = 0.0;
                noiseParams.DataAmount = 2;
                noiseParams.AcquisitionTech = AcquisitionTech.Swept;
                noiseParams.ResolutionBW = m_parms.MeterRBW3dB;
                noiseParams.SimultaneousTraces = m_parms.NumDetectors;
                noiseParams.VbwAvgType1 = AverageType.RMS;
            } else {
                noiseParams = m_parms;
            }

            if(NfeAppliedExternally) {
                bool averageOn = noiseParams.AverageState;
                // When the live m_parms is used, this changes its AverageState for the call and
                // then restores it. An exception from Update would leave it false.
                noiseParams.AverageState = false; // Always single sweeps; we are averaging instead.
                m_noise.Update(noiseParams, force, (float)noiseParams.ExtAmpGain);
                noiseParams.AverageState = averageOn;
            } else {
                m_noise.Update(noiseParams, force);
            }
        }

        /// <summary>
        /// 
        /// calculates if an update of the noise floor extension data
        /// is necessary.    An update is necessary if either the cal
        /// module indicates a cal has been performed since the last setup
        /// or the sweep engine determines a change has occured in the
        /// measurement scenario which would render the current nfe data
        /// invalid.
        /// 
        /// </summary>
        private bool ShouldForceNfeUpdate() {
            // A change in USB preamp count forces an update by itself. It returns before the
            // alignment flag is read, so a pending alignment is still checked on the next call.
            if (m_usbPAService!= null) {
                int currentCount = m_usbPAService.GetUsbPreampCount();
                if(currentCount != m_usbPreampCount) {
                    m_usbPreampCount = currentCount;
                    return true;
                }
            }

            // The alignment flag is used once. It is cleared here so one alignment causes at most
            // one noise-count comparison.
            if(!m_alignRan) {
                return false;
            }
            m_alignRan = false;

            if(m_alignmentService == null) {
                return false;
            }

            int nfeCount = m_alignmentService.GetNoiseFloorCount();
            // An update is needed only when the noise floor count changed since the last check.
            // The stored count moves forward either way.
            bool ret = (nfeCount != m_nfeCount);
            m_nfeCount = nfeCount;
            return ret;
        }

        private void SetupInvisibleFftSweep() {
            AssertUtil.DebugAssert("SweepEngine.SetupInvisibleFftSweep", m_allowFft, 
                string.Format("This method can be called only when m_allowFft({0}) is true. {1}", m_allowFft, m_name));
            if (m_parms.FftPerSpan != 1) {
                m_parms.FftPerSpan = 1;
            }

            double proposedWidth = FftDirective.MaxFftChunkSize(m_platformConfig);
            proposedWidth = SnapToValidWBDifShiftedIfBwRange(m_parms.CenterFrequency, proposedWidth, m_platformConfig);  // ifbw, not acqbw

            if (m_parms.FftWidth != proposedWidth) {
                m_parms.FftWidth = proposedWidth;
            }
        }

        /// <summary>
        /// Each platform row is [low frequency, high frequency, max IF BW], with inclusive bounds,
        /// and the first matching row wins. For example, with a row {1e9, 2e9, 40e6}, a center of
        /// 1.5e9 and a proposed 160e6 return 40e6. Without WBDIF the value is returned unchanged.
        /// </summary>
        public static double SnapToValidWBDifShiftedIfBwRange(double centerFreq, double proposedIfBw, Hashtable platformDb) {
            const string shiftedRangeKey = "WBDIF Shifted IF BW Range";
            if (platformDb.SafeGet<bool>("WBDIFAvailable")) {
                double[][] shiftedRange = platformDb.SafeGet<double[][]>(shiftedRangeKey);

                for (int i = 0; i < shiftedRange.Length; ++i) {
                    if (centerFreq >= shiftedRange[i][0] && centerFreq <= shiftedRange[i][1]) {  // at shifted frequency 
                        proposedIfBw = Math.Min(proposedIfBw, shiftedRange[i][2]); // reduce to limit
                        break;
                    }
                }
            }
            return proposedIfBw;
        }

        public virtual void Abort() {
            // The event is reset before the provider is told to abort. The Set from WorkerAborted
            // then belongs to this abort, not to an earlier one or to GoDormant.
            m_aborted.Reset();
            if (m_provider != null) {
                m_provider.Abort(); // this call is async, returns right away, callback sets aborted event
                const int abortTimeoutMs = 30 * 1000; // cannot exceed form timeout
                // This blocks for at most 30 s. On timeout it only asserts, and the state still
                // becomes Idle and Aborted is still raised. With no provider there is nothing to
                // wait for.
                bool ok = m_aborted.WaitOne(abortTimeoutMs, false); // always wait for confirmation event before continuing
                if (ok == false) {
                    AssertUtil.DebugAssert("SweepEngine", false, "SweepEngine timed out waiting for abort confirmation");
                }
            }
            m_state = SweepState.Idle;
            if (Aborted != null) {
                Aborted(this, EventArgs.Empty);
            }
        }


        public void ProcessingTick() {
            m_rtsaProvider.ProcessingTick();
        }


        /// <summary>
        /// 
        /// pause all acquisition; a counterpart to Abort.  Has nothing to do
        /// with pause, gate method = TriggerPause!
        /// 
        /// </summary>
        public bool Pause(bool pause) {
            // The provider is paused first. Remote storage access is turned on only while paused
            // and not simulating; it is turned off again on resume.
            bool success = m_provider.Pause(pause);
            if(m_traceStorage != null) {
                if(pause) {
                    // When pausing, only enable remote storage if we have it and we are not simulating something
                    // because performing invalid simulations requests will block the cals
                    SetRemoteStorageAccess(m_parms.DataSourceType != SweepSpec.DataSourceType.InternalSimulated);
                } else {
                    // When unpausing, make sure out remote storage request buffer is clear
                    // so we do not get leftover requests
                    SetRemoteStorageAccess(false);
                    // The state returns to Working only on resume, and only when trace storage
                    // exists.
                    m_state = SweepState.Working;
                }
            }
            return success;
        }

        /// <summary>
        ///
        /// Moves data into instances of Specturm with a given start and stop
        /// offsets to get the data from file.  Keeps a rolling data set called
        /// block of data.  Used for playback, and for instruments that
        /// need to show more than one trace, but have only one physical
        /// trace memory.
        /// 
        /// </summary>
        public void ReadStorage(int traceNumber, long startIndex, long stopIndex) {
            // A trace number past the active count is ignored silently.
            if (traceNumber < m_traces.Length) {
                m_traces[traceNumber].LoadBlockOfArrays(startIndex, stopIndex);
            }
        }
        public void InitialPlayback(object o)
        {
        }
        /// <summary>
        ///
        /// Starts handling the actual grabbing of the data, typically used
        /// for a single acquisition.    
        /// 
        /// </summary>
        public void ExecutePlayback() {
            m_provider.ExecutePlayback();
        }

        /// <summary>
        /// Turns the remote access on or off to the traces depending the state requested.
        /// </summary>
        /// <param name="accessOn">True for turning on access, False to turn off access</param>
        public void SetRemoteStorageAccess(bool accessOn) {
            bool requestAccess = accessOn;
            m_traceStorage.SetRemoteStorageAccess(requestAccess);
        }

        /// <summary>
        /// Clear Remote Storage request buffer of any outstanding requests 
        /// and disable access to remote storage
        /// </summary>
        public void ClearStorageRequestBuffer() {
            // Access is turned off before the buffer is cleared so no new request can slip in
            // while it empties.
            SetRemoteStorageAccess(false);// Disable any new requests
            m_remoteTraceStorage.ClearStorageRequestBuffer();
        }


        /// <summary>
        /// Wait till Remote Storage request buffer is clear of all outstanding requests 
        /// </summary>
        public void WaitForStorageRequestBufferToClear() {
            m_remoteTraceStorage.WaitForStorageRequestBufferToClear();
        }

        public void AbortCurrentPlayback() {
            m_remoteTraceStorage.RequestAbort();
        }

        public void ClearOverload() {
            m_overload = false;
            if(m_provider != null) {
                m_provider.ClearOverload();
            }
        }

        public IBucketProvider DIAGProvider {
            get {
                return m_provider;
            }
        }

        public FftDirective DIAGFftConfig {
            get {
                return m_fftProvider.DIAGCurrentConfig;
            }
            set {
                m_fftProvider.DIAGCurrentConfig = value;
            }
        }

        public NoiseCorrections NoiseCorrector {
            get {
                return m_noise;
            }
        }

        public TraceLevel DebugLevel {
            get {
                return m_debug.Level;
            }
            set {
                m_debug.Level = value;
            }
        }

        #endregion
                        
        #region Utility Methods

        
        private void SetupResultTraces() {  // configure and connect m_traces to current state of m_parms

            // With AllActive image protection the trace count follows ActiveTraces, otherwise
            // SimultaneousTraces. WorkerData uses the same rule, so both loops cover the same
            // traces.
            int traceCount = (m_parms.ImageProtect == ImageProtectMode.AllActive)
                ? m_parms.ActiveTraces : m_parms.SimultaneousTraces;
            if (traceCount != m_traces.Length) {
                // m_allTraces only ever grows. When the count shrinks and then grows again, the
                // same Spectrum objects, with their data and storage slot, are reused.
                if (m_allTraces.Length < traceCount) {
                    var newTraces = new Spectrum[traceCount];
                    for (int i = 0; i < traceCount; ++i) {
                        if(i < m_allTraces.Length) {
                            newTraces[i] = m_allTraces[i];
                        } else {
                            // Only the first four traces are bound to the four storage slots built
                            // in the constructor. Any further trace gets plain storage with no
                            // remote access.
                            if (i == 0) {
                                newTraces[i] = new Spectrum(MaxTraceLength, m_traceStorage, 0);
                            } else if (i == 1) {
                                newTraces[i] = new Spectrum(MaxTraceLength, m_traceStorage, 1);
                            } else if (i == 2) {
                                newTraces[i] = new Spectrum(MaxTraceLength, m_traceStorage, 2);
                            } else if (i == 3) {
                                newTraces[i] = new Spectrum(MaxTraceLength, m_traceStorage, 3);
                            } else {
                                newTraces[i] = new Spectrum(MaxTraceLength); // A catch-all just in case, but it doesn't use remote storage
                            }
                            newTraces[i].AlwaysReallocOnResize = m_forceRightSizeArrays;
                        }
                    }
                    m_allTraces = newTraces; // to handle a trace count that gets smaller and them larger later
                }

                m_traces = new Spectrum[traceCount];
                for (int i = 0; i < traceCount; ++i) {
                    m_traces[i] = m_allTraces[i];  // wraps active traces in an unchanging overall (aka allTraces) array
                }
            }

            // One metadata instance is shared by every active trace in this setup. Changing it
            // through one trace affects them all.
            SpectrumMetaData myMetaData = new SpectrumMetaData();
            myMetaData.xscaleType = ScaleType.LINEAR;
            myMetaData.atten = m_parms.TotalAtten;
            myMetaData.preampState = m_parms.PreampState;
            myMetaData.preampBand = m_parms.PreampBand;
            myMetaData.triggerSource = m_parms.TriggerType;
            myMetaData.triggerDelay = m_parms.TriggerDelay;
            myMetaData.triggerLevel = m_parms.TriggerLevel;
            myMetaData.triggerSlope = m_parms.TriggerSlope;
            myMetaData.phaseNoiseOpt = m_parms.PhaseNoiseOpt;
            myMetaData.sweptIfGain = m_parms.SweptIfGain;
            myMetaData.fftIfGain = m_parms.FftIfGain;
            myMetaData.inputCoupling = (m_parms.SAInputOutputs.DCCoupled)
                ? InputCoupling.DC
                : InputCoupling.AC;

            myMetaData.fftWidth = m_parms.FftWidth;
            myMetaData.extRefFreq = m_parms.SAInputOutputs.ExternalReferenceFrequency;
            myMetaData.signalInput = m_parms.SAInputOutputs.RFSignalInput;
            myMetaData.rflOffset = m_parms.RflOffset;
            myMetaData.extAmpGain = m_parms.ExtAmpGain;
            myMetaData.averCountNoLimit = m_parms.AverageCountNoLimit;
            myMetaData.forceTimeDomain = false;

            for (int trace = 0; trace < traceCount; ++trace) {
                Spectrum t = m_traces[trace];
                t.NumValidPoints = 0;
                // Time-domain traces in dual-domain mode take DataAmountTimeDomain points and are
                // resized only when their size differs. Every other trace takes DataAmount.
                if (m_parms.DualDomain && Array.Exists(m_parms.TimeDomainTraceIndex, n => n == trace)) {
                    if (t.NumPoints != m_parms.DataAmountTimeDomain) {
                        t.Resize(m_parms.DataAmountTimeDomain);
                        t.ForceTimeDomain = true;
                    }
                } else if (t.NumPoints != m_parms.DataAmount) {
                    t.Resize(m_parms.DataAmount);
                }
                t.MetaData = myMetaData;
                t.AverageType = m_parms.VbwAvgType1;
                t.AcquisitionTech = m_parms.AcquisitionTech;

                t.Vbw = m_parms.VideoBW1;
                t.Rbw = m_parms.ResolutionBW;
                t.FftWindowType = m_parms.FFTWindow;
                t.RbwShape = m_parms.RbwShape;

                t.SetCFSpan(m_parms.CenterFrequency, m_parms.Span);
                if (m_parms.TraceTimeUsesTriggerDelay) {
                    t.SetSweepTimeAndOffset(m_parms.SweepTime, m_parms.TriggerDelay);
                } else {
                    t.SweepTime = m_parms.SweepTime;
                }

                // Only traces 0 to 2 get a detector assigned. A fourth trace keeps whatever
                // detector it had before.
                if (m_parms.AcquisitionTech != AcquisitionTech.POWER_ACQ_W_BUCKET) {
                    if (trace == 0) {
                        t.DetectorMode = m_parms.Detector1;
                    }
                    if (trace == 1) {
                        t.DetectorMode = m_parms.Detector2;
                    }
                    if (trace == 2) {
                        t.DetectorMode = m_parms.Detector3;
                    }
                } else {
                    if (trace == 0) {
                        t.DetectorMode = m_parms.IFFFTDetector;
                    }
                    if (trace == 1) {
                        t.DetectorMode = m_parms.IFFFTDetector;
                    }
                    if (trace == 2) {
                        t.DetectorMode = m_parms.IFFFTDetector;
                    }
                }

                t.ClearStartTimeReference();
            }
        }

        /// <summary>
        /// Unsubscribing every handler before dropping the provider keeps a replaced or disabled
        /// provider from raising events into this engine.
        /// </summary>
        private void DisconnectProvider() {
            if (m_provider == null) return;
            m_provider.Active(false);
            m_provider.Complete -= m_completeHandler;
            m_provider.NewData -= m_dataHandler;
            m_provider.Triggered -= m_triggerHandler;
            m_provider.Aborted -= m_abortHandler;
            m_provider.AcquisitionError -= m_errorHandler;
            m_provider.Overload -= m_overloadHandler;
            m_provider.RFPreselOverload -= m_rfPreselOverloadHandler;
            m_provider.UsbPreampOverload -= m_usbPreampOverloadHandler;
            m_provider.FatalError -= m_exceptionHandler;
            m_provider.TriggerArmed -= m_triggerArmedHandler;
            m_provider.RequestProcessing -= m_processingHandler;
            m_provider.StreamMarkBit -= m_streamingMarkBitHandler;



            // The remote storage delegates were attached only for the RTSA provider, so they are
            // removed only in that case.
            if(m_provider is RtsaBucketProvider && m_rtsaProvider != null) {
                if(m_remoteTraceStorage != null) {
                    m_remoteTraceStorage.RemoveLoadDataDelegate();
                    m_remoteTraceStorage.RemoveLoadSingleDataDelegate();
                    m_remoteTraceStorage.RemoveNumberOfItemsStoredDelegate();
                    m_remoteTraceStorage.DataResultsAvailable -= m_playbackCompleteHandler;// This is the only player with a complete function
                    m_rtsaProvider.PlaybackComplete -= m_remoteTraceStorage.ReadComplete;
                }
                m_rtsaProvider.PlaybackStarting -= m_playbackStartingHandler;
            }
            m_provider = null;
        }

        private void SetupProvider() {            
            IBucketProvider bp = RequiredProvider();
            // Handlers are attached only when the provider actually changes, which avoids double
            // subscription. Setup is still passed to the provider on every call.
            if (bp != m_provider) {
                DisconnectProvider();
                m_provider = bp;
                m_provider.Complete += m_completeHandler;
                m_provider.NewData += m_dataHandler;
                m_provider.Triggered += m_triggerHandler;
                m_provider.Aborted += m_abortHandler;
                m_provider.AcquisitionError += m_errorHandler;
                m_provider.Overload += m_overloadHandler;
                m_provider.RFPreselOverload += m_rfPreselOverloadHandler;
                m_provider.UsbPreampOverload += m_usbPreampOverloadHandler;
                m_provider.FatalError += m_exceptionHandler;
                m_provider.TriggerArmed += m_triggerArmedHandler;
                m_provider.RequestProcessing += m_processingHandler;
                m_provider.StreamMarkBit += m_streamingMarkBitHandler;

                // Remote storage reads spectrogram data through the RTSA provider's offsets and
                // counts. It is wired up only while that provider is current.
                if(m_provider is RtsaBucketProvider && m_rtsaProvider != null) { //remote storage operates on rtsa buckets because of assumptions inside m_storage object
                    if(m_remoteTraceStorage != null) {
                        m_remoteTraceStorage.SetLoadDataDelegate(m_rtsaProvider.SetDataOffset);
                        m_remoteTraceStorage.SetLoadSingleDataDelegate(m_rtsaProvider.SetSingleDataOffset);
                        m_remoteTraceStorage.SetNumberOfItemsStoredDelegate(m_rtsaProvider.NumberOfSpectrogramScansStored);
                        m_remoteTraceStorage.DataResultsAvailable += m_playbackCompleteHandler;
                        m_rtsaProvider.PlaybackComplete += m_remoteTraceStorage.ReadComplete;
                    }
                    m_rtsaProvider.PlaybackStarting += m_playbackStartingHandler;
                }
                m_provider.Active(true);
            }
            m_provider.Setup(m_parms);
        }

        /// <summary>
        /// Order matters. The first match decides, so simulated data wins over everything except
        /// RTSA, and MCP wins over Swept. Each provider is created once and reused on later calls.
        /// </summary>
        private IBucketProvider RequiredProvider() {
            if (m_parms.DataSourceType == SweepSpec.DataSourceType.InternalSimulated
            && m_parms.AcquisitionTech != AcquisitionTech.RTSA) {
                if(m_fakeProvider == null) {
                    m_fakeProvider = new FakeBucketProvider(m_platformConfig, m_arrManObserver, m_syncRoot);					
                }
                m_fakeProvider.AddParentArrayManagerObserver(m_arrManObserver);
                return m_fakeProvider;
            }

            if (m_parms.AcquisitionTech == AcquisitionTech.MCP) {
                if (m_powerBucketAcqProvider == null) {
                    m_powerBucketAcqProvider = new PowerBucketProvider(m_physics, m_platformConfig, m_arrManObserver, m_syncRoot, m_maxDataAmount);
                }
                m_powerBucketAcqProvider.AddParentArrayManagerObserver(m_arrManObserver);
                return m_powerBucketAcqProvider;
            }

            if (m_parms.AcquisitionTech == AcquisitionTech.Swept 
            && m_platformCanSweep) {  
                // Zero span with RBW above 8 MHz uses the wide zero-span provider, but only when
                // the platform reports WideZerospanAvailable.
                if (m_parms.ResolutionBW > 8e+6 && m_parms.Span == 0 && m_allowWideZspan) {
                    if(m_wideZSpanProvider == null) {
                        m_wideZSpanProvider = new WideZSpanBucketProvider(m_physics, m_platformConfig, m_arrManObserver, m_syncRoot);
                    }
                    m_wideZSpanProvider.AddParentArrayManagerObserver(m_arrManObserver);
                    return m_wideZSpanProvider;
                }
                if (m_sweptProvider == null) {
                    m_sweptProvider = new SweptBucketProvider(m_physics, m_platformConfig, m_arrManObserver, m_syncRoot,	m_maxDataAmount);
                }
                m_sweptProvider.AddParentArrayManagerObserver(m_arrManObserver);
                return m_sweptProvider;
            } 
            if (m_parms.AcquisitionTech == AcquisitionTech.RTSA) {
                if(m_rtsaProvider == null) {
                    m_rtsaProvider = new RtsaBucketProvider(m_physics, m_platformConfig, m_arrManObserver, m_syncRoot, m_parms.AmpcorHandler, m_hwData);
                }
                m_rtsaProvider.AddParentArrayManagerObserver(m_arrManObserver);
                return m_rtsaProvider;
            }

            if(m_parms.AcquisitionTech == AcquisitionTech.PowerAcq) {
                if (m_powerAcqProvider == null) {
                    m_powerAcqProvider = new PowerAcquisitionBucketProvider(m_physics, m_platformConfig, m_arrManObserver, m_syncRoot, m_maxDataAmount);
                }
                m_powerAcqProvider.AddParentArrayManagerObserver(m_arrManObserver);
                return m_powerAcqProvider;
            }

            // FFT is the only choice left at this point. If FFT is disallowed, a simulated
            // provider is returned instead of failing, unless stepped buckets are forced.
            if (!m_allowFft && !IoUtils.IsSteppedBucketsForceEnabled) {
                AssertUtil.DebugAssert("Asked to do FFT, but not constructed to allow FFTs" + m_name, false);
                if (m_fakeProvider == null) {
                    m_fakeProvider = new FakeBucketProvider(m_platformConfig, m_arrManObserver, m_syncRoot);
                }
                return m_fakeProvider;
            }
            
            if (m_parms.AcquisitionTech == AcquisitionTech.IF_FFT) {
                if (m_platformCanStep && 
                    (((OnOffAuto.Auto == (m_parms.SteppedBucketEnable))
                        && (SignalPathOptimizationMode.FFTAnalysis == m_parms.SignalPathOptimizationMode))
                    || (OnOffAuto.On == m_parms.SteppedBucketEnable) // User force stepped bucket capable, button == On for NoSweepHW 
                    || (IoUtils.IsSteppedBucketsForceEnabled))) { // env var hack for testing
	 
                    if(m_steppedProvider == null) {
                        m_steppedProvider = new SteppedBucketProvider(m_physics, m_platformConfig, m_arrManObserver, m_syncRoot, m_maxDataAmount);
                    }
                    m_steppedProvider.AddParentArrayManagerObserver(m_arrManObserver);
                    return m_steppedProvider;
                } 

                // One field holds whichever FFT-family provider is in use. When a different flavor
                // is needed, the existing one is disposed and replaced, so only one exists at a
                // time.
                if (m_fftProvider == null || m_fftProvider.AcquisitionTech != AcquisitionTech.FFT) {
                    if (m_fftProvider != null) m_fftProvider.Dispose();
                    // Under the fastest auto rule, segment-request configuration is switched to
                    // new-acquire before the provider is built. The switch persists in
                    // m_configType.
                    if(Inputs.AutoTech == true && Inputs.AutoTechRule == SwpTypeAutoRule.Fastest && m_configType == FftConfigType.CSAS_SegmentRequest) {
                        m_configType = FftConfigType.CSAS_NewAquire;  // This weird case is SC1 platform with SystemView
                    }
                    m_fftProvider = new FftBucketProvider(m_physics, m_platformConfig, m_arrManObserver, m_configType, m_syncRoot, AllowFftManualSweepTime);
                }
                m_fftProvider.AddParentArrayManagerObserver(m_arrManObserver);
                return m_fftProvider;        
            } else if (m_parms.AcquisitionTech == AcquisitionTech.IF_FFT_TIME) {
                if (m_fftProvider == null || m_fftProvider.AcquisitionTech != AcquisitionTech.EMC) {
                    if (m_fftProvider != null) m_fftProvider.Dispose();
                    if(Inputs.AutoTech == true && Inputs.AutoTechRule == SwpTypeAutoRule.Fastest && m_configType == FftConfigType.CSAS_SegmentRequest) {
                        m_configType = FftConfigType.CSAS_NewAquire;  // This weird case is SC1 platform with SystemView
                    }
                    m_fftProvider = new FftBucketProviderEmcTime(m_physics, m_platformConfig, m_arrManObserver, m_configType, m_syncRoot, false);
                }
                m_fftProvider.AddParentArrayManagerObserver(m_arrManObserver);
                return m_fftProvider;        
            } else {
                if (m_fftProvider == null || m_fftProvider.AcquisitionTech != AcquisitionTech.Meter) {
                    if (m_fftProvider != null) m_fftProvider.Dispose();
                    if(Inputs.AutoTech == true && Inputs.AutoTechRule == SwpTypeAutoRule.Fastest && m_configType == FftConfigType.CSAS_SegmentRequest) {
                        m_configType = FftConfigType.CSAS_NewAquire;  // This weird case is SC1 platform with SystemView
                    }
                    m_fftProvider = new FftBucketProviderEmcSpec(m_physics, m_platformConfig, m_arrManObserver, m_configType, m_syncRoot, false);
                }
                m_fftProvider.AddParentArrayManagerObserver(m_arrManObserver);
                return m_fftProvider;                
            }
        }

        private void ShutdownProviders() {
            if (m_fakeProvider != null) m_fakeProvider.Dispose();
            if (m_sweptProvider != null) m_sweptProvider.Dispose();
            if (m_fftProvider != null) m_fftProvider.Dispose();
            if (m_powerAcqProvider != null) m_powerAcqProvider.Dispose();
            if (m_rtsaProvider != null) m_rtsaProvider.Dispose();
            if (m_powerBucketAcqProvider != null) m_powerBucketAcqProvider.Dispose();
            m_fakeProvider = null; 
            m_sweptProvider = null; 
            m_fftProvider = null; 
            m_powerAcqProvider = null; 
            m_rtsaProvider = null;
            m_powerBucketAcqProvider = null;
        }

        private void Compact() {
            if (m_fakeProvider != null) m_fakeProvider.Compact();
            if (m_sweptProvider != null) m_sweptProvider.Compact();
            if (m_fftProvider != null) m_fftProvider.Compact();
            if (m_powerAcqProvider != null) m_powerAcqProvider.Compact();
            if (m_rtsaProvider != null) m_rtsaProvider.Compact();
        }

        private void ShadowAnalogOutParms() {
            m_lastRefLev = m_parms.RefLevel;
            m_lastScaleDiv = m_parms.ScalePerDiv;
            m_lastScaleType = m_parms.ScaleTypeLog;
        }

        /// <summary>
        /// Before the first Setup the shadow values are MaxValue, so the comparison reports a
        /// change.
        /// </summary>
        private bool CompareAnalogOutParms() {
            return (m_parms.RefLevel == m_lastRefLev 
                && m_parms.ScalePerDiv == m_lastScaleDiv
                && m_parms.ScaleTypeLog == m_lastScaleType);
        }
        
        private void AlignmentComplete(object sender, EventArgs args) {
            m_alignRan = true;
        }

        private void BucketsIn(object o, EventArgs e) {
            Trace.WriteLineIf(m_debug.TraceVerbose, "BucketsIn", m_name);
            // Events from a provider that is no longer current are ignored, so a replaced provider
            // cannot affect this sweep.
            if (o == m_provider) {
                WorkerData();
            } else {
                IBucketProvider provider = (IBucketProvider)o;
            }
        }
                 
        private void BucketsComplete(object o, EventArgs e) {
            Trace.WriteLineIf(m_debug.TraceVerbose, "BucketsComplete", m_name);
            if (o == m_provider) {
                WorkerCompleted();
            } else {
                IBucketProvider provider = (IBucketProvider)o;
            }
        }
                        
        private void BucketsTriggered(object o, EventArgs e) {
            Trace.WriteLineIf(m_debug.TraceVerbose, "BucketsTriggered", m_name);
            if (o == m_provider) {
                if (Triggered != null) {
                    Triggered(this, null);
                }
            } else {
                IBucketProvider provider = (IBucketProvider)o;
            }
        }
                                
        private void BucketsTriggerArmed(object o, EventArgs e) {
            Trace.WriteLineIf(m_debug.TraceVerbose, "BucketsTriggerArmed", m_name);
            if (o == m_provider) {
                if (WaitForTrigger != null) {
                      WaitForTrigger(this, null);
                }
            } else {
                IBucketProvider provider = (IBucketProvider)o;
            }
        }

        private void BucketsAborted(object o, EventArgs e) {
            Trace.WriteLineIf(m_debug.TraceInfo, "BucketsAborted", m_name);
            if (o == m_provider) {
                WorkerAborted();
            } else {
                IBucketProvider provider = (IBucketProvider)o;                                
            }
        }
        
        private void ProviderError(object o, AcquisitionErrorsEventArgs a) {
            if (AcquisitionError != null) {
                AcquisitionError (o, a);
            }
        }
                        
        private void ProviderException(object o, UnhandledExceptionEventArgs e) {
            if (UnhandledException != null) {
                UnhandledException(o, e);
            }
        }
        
        private void ProviderOverload(object sender, EventArgs e) {
            // Overload is latched. Only the first overload of a sweep raises the event, until
            // TakeSweep or ClearOverload resets the flag.
            if (!m_overload) {
                m_overload = true;
                if (Overload !=  null) {
                    Overload(this, null);
                }
            }
        }

        private void ProviderRFPreselOverload(object sender, EventArgs e) {
            // The RF preselector overload is latched per sweep, like the main overload.
            if (!m_rfpreseloverload) {
                m_rfpreseloverload = true;
                if (RFPreselOverload != null) {
                    RFPreselOverload(this, null);
                }
            }
        }

        private void ProviderUsbPreampOverload(object sender, EventArgs e) {
            // The USB preamp overload is latched per sweep, like the main overload.
            if (!m_usbPreampOverload) {
                m_usbPreampOverload = true;
                if (UsbPreampOverload != null) {
                    UsbPreampOverload(this, null);
                }
            }
        }

        private void ProviderProcessing(object sender, EventArgs e) {
            if(RequestProcessing != null) {
                RequestProcessing(sender, e);
            }
        }

        private void ProviderPlaybackComplete(object sender, EventArgs e) {
            // Playback drives the sweep state directly: starting sets Working and completion sets
            // Idle.
            m_state = SweepState.Idle;
            if(PlaybackComplete != null) {
                PlaybackComplete(sender, e);
            }
        }

        private void ProviderPlaybackStarting(object sender, EventArgs e) {
            m_state = SweepState.Working;
            if(PlaybackStarting != null) {
                PlaybackStarting(sender, e);
            }
        }

        private void ProviderStreamingMarkBit(object sender, int bit) {
            if(StreamingMarkBit != null) {
                StreamingMarkBit(sender, bit);
            }
        }


		
        private void WorkerData() {
            if (m_dormant) return;
            
            // Trace 0's valid-point count is read before and after ProcessRawData to find the span
            // of new points, and all traces are taken to fill in step with it. For example, 200
            // valid points before and 450 after means noise and amplitude corrections touch 250
            // points starting at index 200.
            int firstBucketReady = m_traces[0].NumValidPoints;  // assumption: bucket assembly order is consistent across traces so 0 stands in for all of them
            try {
                // While this flag is set, a Complete callback arriving in the middle of processing
                // is deferred through m_signalDone. Completed is then raised only after this pass
                // has applied corrections and raised Changed.
                m_processingData = true;
                m_provider.ProcessRawData();
            } catch (Exception e) {
                // Exceptions from the provider's processing are not rethrown. They are passed on
                // through UnhandledException, and the rest of this pass still runs on whatever
                // points became valid.
                ProviderException(m_provider, new UnhandledExceptionEventArgs(e, false));
            } finally {
                m_processingData = false;
            }
            int lastBucketReady = m_traces[0].NumValidPoints;

            // Noise floor extension is applied here only when neither the provider nor an outside
            // caller does it. Otherwise the same correction would be applied twice.
            if (ShouldDoNoiseCorrections() && !_nfeAppliedExternally) {
                m_noise.Apply(m_traces, firstBucketReady, lastBucketReady - firstBucketReady);
            }
            
            int traceCount = (m_parms.ImageProtect == ImageProtectMode.AllActive)
                ? m_parms.ActiveTraces : m_parms.SimultaneousTraces;

            if (m_parms.AmpcorHandler.ApplyCorrections) {
                if (!this.m_parms.SAInputOutputs.UseMPAdapter && !m_provider.AmpcorAlreadyApplied) {
                    for (int trace = 0; trace < traceCount; ++trace) {
                        m_parms.AmpcorHandler.Execute(m_traces[trace], firstBucketReady, lastBucketReady);
                    }
                }
            }

            if (m_parms.MPAdapterAmpcorHandler.ApplyCorrections) {
                if (this.m_parms.SAInputOutputs.UseMPAdapter && !m_provider.AmpcorAlreadyApplied) {
                    for (int trace = 0; trace < traceCount; ++trace) {
                        m_parms.MPAdapterAmpcorHandler.Execute(m_traces[trace], firstBucketReady, lastBucketReady);
                    }
                }
            }

            if (m_parms.AmpcorGroupHandler != null) {
                // This loop always visits indices 0 through 9, so any AmpcorGroupHandler array set
                // here must hold at least ten non-null entries.
                for (int i = 0; i < 10; ++i) {
                    if (m_parms.AmpcorGroupHandler[i].ApplyCorrections) {
                        if (!this.m_parms.SAInputOutputs.UseMPAdapter && !m_provider.AmpcorAlreadyApplied) {
                            IAmpcorGroupHandler agh = m_parms.AmpcorGroupHandler[i];
                            for (int trace = 0; trace < traceCount; ++trace) {
                                agh.Execute(m_traces[trace], firstBucketReady, lastBucketReady);
                            }
                        }
                    }
                }
            }
            //if in continuous mode, internal generation has to be updated by the underlying buckets.
            //if in spectrogram mode, this can be remotely decoupled, done on the server which knows
            //what generation is has last written to remote storage.
            if (m_provider.ConstantlyUpdating) {
                for (int trace = 0; trace < traceCount; ++trace) {
                    m_traces[trace].IncrementGeneration();
                }
            }

            // Changed is raised only when the valid-point count moved since the last pass, or on
            // every pass when the provider updates constantly. TakeSweep resets m_lastBucket to 0
            // so the first new data of a sweep is always reported.
            if (m_provider.ConstantlyUpdating || m_lastBucket != lastBucketReady) {
                m_lastBucket = lastBucketReady;

                if (Changed != null) {
                    Changed(this, null);
                }
            }

            // This delivers a completion that arrived while ProcessRawData was running. It comes
            // after Changed so listeners see the last data before Completed.
            if (m_signalDone) {
                m_signalDone = false;
                WorkerCompleted();
            }
        }
                        
        private void WorkerAborted() {
            // Could remove this and let Abort wait from the call but from OO thinking it's better to 
            // wait for the layer to agree to the abort by sending this event.
            m_aborted.Set();

            // Don't send an event from here because we want Abort() to wait before raising Aborted()
            // event.    It's possible the context we're on could continue with operations before the layers
            // that did the aborting have really gotten there, and we'll use old data or worse, create new 
            // exceptions while waiting too soon.
            } 
        
        private void WorkerCompleted() {		
            // Completion is postponed while WorkerData is processing. In that case WorkerData
            // calls this again once its own work and its Changed event are done.
            if (m_processingData) {  // Changed()s can require more work before complete
                m_signalDone = true;
            } else {
                m_state = SweepState.Idle;
                if (Completed != null) {
                    Completed(this, null);
                }
            }
        }

        /// <summary>
        /// This reads m_provider, so it may only be called once a provider is connected.
        /// </summary>
        private bool ShouldDoNoiseCorrections() {
            return (!(this.m_provider.CanCorrectNoise)
                    && m_parms.NoiseCorrections
                    && (m_parms.SAInputOutputs.RFSignalInput != RFSignalInput.Calibrator));
        }

        protected void ApplySAInputOutputEnforceSettings() {
            // A service LO mode other than Auto overrides the user LO mode and turns off automatic
            // LO mode selection.
            if(m_parms.SAInputOutputs.ServiceLoMode != ServiceLoModeType.Auto) {
                m_parms.DetermineLoMode = false;
                m_parms.LoMode = ConvertServiceLOModeToPhysics(m_parms.SAInputOutputs.ServiceLoMode);
            }
        }

        private LOMode ConvertServiceLOModeToPhysics(ServiceLoModeType serviceLoMode) {
            if(serviceLoMode == ServiceLoModeType.LowNoise) {
                return LOMode.LowNoise;
            }
            if(serviceLoMode == ServiceLoModeType.Wideband) {
                return LOMode.Wideband;
            }
            if(serviceLoMode == ServiceLoModeType.Auto_NoCertify) {
                return LOMode.Auto_NoCertify;
            }
            if(serviceLoMode == ServiceLoModeType.Optimized) {
                return LOMode.Optimized;
            }
            if(serviceLoMode == ServiceLoModeType.Balanced) {
                return LOMode.Balanced;
            }
            if(serviceLoMode == ServiceLoModeType.PhaseNoiseMedium) {
                return LOMode.PhaseNoiseMedium;
            }
            if(serviceLoMode == ServiceLoModeType.PhaseNoiseHigh) {
                return LOMode.PhaseNoiseHigh;
            }
            if(serviceLoMode == ServiceLoModeType.PhaseNoiseMaximum) {
                return LOMode.PhaseNoiseMaximum;
            }
            if(serviceLoMode == ServiceLoModeType.PhaseNoiseMediumPrefSpur) {
                return LOMode.PhaseNoiseMediumPrefSpur;
            }
            if(serviceLoMode == ServiceLoModeType.Legacy) {
                return LOMode.Legacy;
            }
            if(serviceLoMode == ServiceLoModeType.FastTuning) {
                return LOMode.FastTuning;
            }
            // Any service mode not listed maps to Wideband.
            return LOMode.Wideband;
        }

        #endregion
        
        #region VSA Properties        
        public bool PipelinedAcqEnabled {
            get { return m_pipelinedAcqEnabled; }
            set { m_pipelinedAcqEnabled = value; }
        }

        //if true, manual IF FFT sweep times are allowed, otherwise they are forced off.
        public bool AllowFftManualSweepTime {
            get { return _allowFftManualSweepTime; }
            set { _allowFftManualSweepTime = value; }
        }

        // Do NFE correction outside of the sweep engine, do not do any normalization
        public bool NfeAppliedExternally {
            get { return _nfeAppliedExternally; }
            set { _nfeAppliedExternally = value; }
        }
        private bool _nfeAppliedExternally = false;

        // For C1p we start a new acquisition every sweep
        private bool m_pipelinedAcqEnabled = false;
        private bool _allowFftManualSweepTime = false;

        #endregion

        #region Spectrogram

        /// <summary>
        /// Sets the starting sweep index into the remote storage.  This index is the first sweep to
        /// be transferred to be remote processed
        /// </summary>
        /// <param name="startIndex">Zero based starting sweep index</param>
        /// <param name="stopIndex">Zero based ending sweep index</param>
        public long SetDataOffset(long startIndex, long stopIndex, StoredGramType storageType) {
            // Only RTSA provider allows Rtsa playback manipulation
            if (m_provider != m_rtsaProvider) {
                // -1 is returned whenever the current provider differs from the RTSA provider.
                return -1;
            }
            return m_rtsaProvider.SetDataOffset(startIndex, stopIndex, storageType);
        }

        /// <summary>
        /// Limit on trace storage updates, passed on to the provider and the trace storage.
        /// </summary>
        public int LimitTraceStorageUpdate {
            get {
                // 0 is reported when the current provider has no spectrogram control.
                int limit = 0;
                ISpectrogramControl spectrogramControl = m_provider as ISpectrogramControl;
                if (spectrogramControl != null) {
                    limit = spectrogramControl.LimitTraceStorageUpdate;
                }
                return limit;
            }
            set {
                ISpectrogramControl spectrogramControl = m_provider as ISpectrogramControl;
                if (spectrogramControl != null) {
                    // The limit goes both to the provider and to trace storage, so they stay in
                    // step.
                    spectrogramControl.LimitTraceStorageUpdate = value;
                }
                if (m_traceStorage != null) {
                    m_traceStorage.LimitTraceStorage = value;
                }
            }
        }

        public int AverHoldCount {
            set {
                if (m_provider != null) {
                    m_provider.UpdateAverHoldCount(value);
                }
            }
        }

        public bool SWPreselected {
            get {
                return m_provider != null && m_provider.SWPreselected;
            }
        }

        #endregion  

        #region Misc. member variables
        /// <summary>
        /// The total number of bucket spectrum traces and thus data points sizes used
        /// to create the Spectrum trace storage. This maximum value must be set before the
        /// storage is constructed and cannot be changed. Make sure this time at least
        /// as large as the largest bucket spectrum data size.
        /// </summary>
        public int MaxDataAmount {
            // Providers take this value when they are constructed, so changing it later affects
            // only providers not yet built.
            get { return m_maxDataAmount; }
            set { m_maxDataAmount = value; }
        }
        private int m_maxDataAmount = MaxTraceLength;

        /// <summary>
        /// The access for the trace storage.
        /// </summary>
        public TraceStorage TraceStorage {
            get { return m_traceStorage; }
        }
        private TraceStorage m_traceStorage;
        private RingArrayStorage[] m_localTraceStorage;
        private RemoteStorage m_remoteTraceStorage;
        #endregion Misc. member variables

        #endregion

        #region Private data

        protected static System.Diagnostics.TraceSwitch m_debug = 
            new DiagTraceSwitch("SweepEngine", "Sweep Engine");

        /// <summary>
        /// -1 until the first sweep. TakeSweep sets it to 0.
        /// </summary>
        private int m_lastBucket = -1;

        enum SweepState {
            Idle, 
            Working
        }

    	private const string m_name = "GPSA.SweepEngine";
        
		private ManualResetEvent m_aborted;
        private SweepParms m_parms;     
        private Spectrum[] m_traces;  // [0] used for all trace-level query and display in STA1, others used for NFE,  Ampcor -- NOT ACTUALLY Owned & populated by SweepProcessor via results events
        private Spectrum[] m_allTraces;  // unchanged over lifetime of this object
        private Hashtable m_platformConfig;                        
        private ChannelPowerCollection m_channelPower = null;
        // With the dormant & Awaken state, the providers should only be constructed once. SWPEngine is only constructed once, and the specific drivers required are only created once. 
        private IBucketProvider m_provider = null;
        private FakeBucketProvider m_fakeProvider = null; 
        private SweptBucketProvider m_sweptProvider = null; 
        private FftBucketProvider m_fftProvider = null;
        private SteppedBucketProvider m_steppedProvider = null;
        private RtsaBucketProvider m_rtsaProvider = null;
        private PowerAcquisitionBucketProvider m_powerAcqProvider = null;
        private PowerBucketProvider m_powerBucketAcqProvider = null;
        private WideZSpanBucketProvider m_wideZSpanProvider = null;
        private PhysicsRequestFactory m_physics = null; 
        
        private bool m_overload /* = false */;
        private bool m_rfpreseloverload;
        private bool m_usbPreampOverload;
        private bool m_signalDone /* = false */;
        private bool m_processingData;
        private SweepTimeRule m_sweepTimeRule;

        private HwDataProvider m_hwData;

        private EventHandler m_completeHandler, m_dataHandler, m_triggerHandler, m_triggerArmedHandler, m_abortHandler, m_overloadHandler,
            m_rfPreselOverloadHandler, m_usbPreampOverloadHandler, m_processingHandler, m_playbackCompleteHandler, m_playbackStartingHandler, 
            m_alignmentComplete;

        private EventHandler<int> m_streamingMarkBitHandler;
        private AcquisitionErrorHandler m_errorHandler;
        private UnhandledExceptionEventHandler m_exceptionHandler;
        /// <summary>
        /// The state is volatile because it is written both by the API calls and by the provider
        /// event handlers.
        /// </summary>
        private volatile SweepState m_state = SweepState.Idle;

        private ChirpSweepParams m_chirpSweepParams;

        private bool m_platformCanSweep, m_platformCanStep, m_allowWideZspan;

        protected ArrayManagerObserver m_arrManObserver;  
    
        private NoiseCorrections m_noise;

        private bool m_enabled = false;

        // Following flag used to force a noise correction update whenever the 
        // signal input changes after an alignment (affecting preamp options
        // that control background noise offset).    This need stems from some slow 
        // procesing related to the affected properties in SystemDatarPoint.
        private bool m_alignRan = false;

        // Update needed if the number of installed noise floor extensions
        // changes; to update the DSP engine nfe count.
        private int m_nfeCount;

        // Usb preamp overload status depends in part 
        // on the number of preamps connected; track that here
        // to allow detection of connect/disconnect to cause a 
        // recalibration
        private int m_usbPreampCount = -1;

        private IAlignmentService m_alignmentService = null;

        private IUsbPreampService m_usbPAService = null;

        private object m_syncRoot;

        // Following are used to detect changes to the analog out 
        // configuration made by user via front panel; scpi induced
        // changes are found explicitly by scpi.
        private bool m_lastScaleType = false;  // ao now works in watts too, so has to track the state
        
        private double m_lastRefLev = Double.MaxValue;
        private double m_lastScaleDiv = Double.MaxValue;

        private bool m_lastMixingMode;
    
        #endregion
	}
}
