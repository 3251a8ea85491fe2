/*
 * Runs a real-time spectrum acquisition through a physics request, or through a simulator, and
 * turns its events into results: histogram density, a real-time spectrum trace, spectrogram and
 * powergram scan storage, and real-time power versus time. Setup configures the request from sweep
 * parameters, and Initiate, Pause and LaunchAcq start processing. Each data event clears its own
 * waiting flag. Once no flag remains, SignalProcessingIfNeeded queues a ProcessData item, and
 * ProcessingTick later consumes it under m_syncRoot; Complete items advance to the next chunk of a
 * multi-chunk sweep. Playback runs in steps through ExecutePlayback, which first asks for the
 * available scan ranges and then for history that PhysicsPlaybackData copies into storage. Aborts
 * are paired with their AbortComplete events through a queue of confirm flags and the
 * m_abortInterlock event.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.IO;
using System.Diagnostics;
using System.Windows.Forms;
using System.Threading.Tasks;
using System.Threading;

using Agilent.Physics;
using Agilent.SA.GpsaTypes;
using Agilent.SA.Instrument.Shared;
using Agilent.SA.GPSA.Rules;
using Agilent.SA.InstInterfaces;
using Agilent.SA.Utils;
using Agilent.SA.Dsp;
using Agilent.SA.MAC;
using Agilent.SA.MapCow;
using Agilent.SA.PlatformDatabase;
using Agilent.SAPhysics;
using Agilent.SAPhysics.CapturePlayback;
using Agilent.SAPhysics.ResourceLock;
using Agilent.SAPhysics.DataMarshalling;

using Agilent.SAPhysics.HardwareServices;
using Agilent.SAPhysics.RealTimeSA;
using Agilent.SA.Types;
using Keysight.NativeMemory.Arrays;
using Keysight.SA.InstAccess;
using Keysight.SAPhysics.RealTimeSA;
using Agilent.SA.MacUtilities;

namespace Agilent.SA.GPSA
{
    /// <summary>
    /// Acts as the bucket provider for real-time acquisitions and also serves the
    /// ISpectrogramControl playback calls, so live data and history playback share the same result
    /// buffers and trace storage.
    /// </summary>
    public class RtsaBucketProvider : BucketProvider, ISpectrogramControl
    {
        /// <summary>
        /// Created on the first Setup and dropped by Compact. Outside simulation it stays
        /// allocated, but Setup turns off all of its Do flags.
        /// </summary>
        private RtsaSim m_rtsaSim;
        /// <summary>
        /// Shared result buffers, built with a fixed histogram size and the provider's sync root.
        /// Every event handler and ProcessingTick reads or writes these.
        /// </summary>
        private RtsaResults m_results;
        /// <summary>
        /// Merges histogram blocks into the density result. Setup configures it from the chunk
        /// layout, and it is reset at the end of each sweep, on Initiate and on resume.
        /// </summary>
        private RtsaDensityMerge m_densityMerge;
        /// <summary>
        /// Merges spectrum blocks into one trace across chunks and incremental updates. Its
        /// UpdatedStart and UpdatedEnd give the range that changed last.
        /// </summary>
        private RtsaBucketMerge m_traceMerge;
        /// <summary>
        /// Gives the auto excursion that Setup uses to raise the amplitude offset when only the
        /// real-time spectrum is active.
        /// </summary>
        private AutoPeakCriteria m_noiseVar;

        protected static TraceSwitch m_debugRtsa = new DiagTraceSwitch("RtsaBucketProvider", "RTSA Bucket Provider");

        private bool m_simulating;
        /// <summary>
        /// Width of the histogram buffers handed to RtsaResults at construction.
        /// </summary>
        private const int MaxHistogramWidth = 2048;     // Edited inside diag
        /// <summary>
        /// Setup also passes this value as the histogram magnitude bin count, so the physics bins
        /// and the local buffers agree.
        /// </summary>
        private const int MaxHistogramHeight = 225;     // physics physics produces 225 parts, last is hit count
        /// <summary>
        /// Lower bound for the incremental density update interval in GetIncrementalUpdateInterval.
        /// </summary>
        private const double IncrementalDensityInterval = 0.1;  // 25 buckets after 2.5 sec

        /// <summary>
        /// Overwritten with SweepTime by SetUpdateRate. In simulation it is converted to an integer
        /// and passed to Thread.Sleep before each simulated result.
        /// </summary>
        private double _acqTime = .03;  // Physics Update Interval
        /// <summary>
        /// Restarted at Initiate and after each processed update. Its elapsed seconds are passed to
        /// the density merge as the time since the last update.
        /// </summary>
        private Stopwatch m_updateClock;
        /// <summary>
        /// Caps the scans copied into trace storage per gram event in continuous mode. A larger gap
        /// between the newest scan and the last one stored counts as falling behind. Initiate and
        /// the property setter clamp it to MaxScans.
        /// </summary>
        private int m_limitTraceStorageUpdate = 1000;

        /// <summary>
        /// True when AcquisitionCount is 0, meaning acquisition repeats until aborted.
        /// </summary>
        private bool m_continuous;
        /// <summary>
        /// Set while physics or the simulator is producing results. Cleared by PhysicsComplete,
        /// PhysicsAbortComplete or a simulated abort.
        /// </summary>
        private bool m_running;
        /// <summary>
        /// Copied from AcquisitionCount at Initiate. In single mode it bounds the scans stored and
        /// the histogram count left on resume.
        /// </summary>
        private int m_acqCount;
        /// <summary>
        /// Spectrogram slices produced per histogram update, computed only in the spectrogram
        /// branch of SetUpdateRate. It sets how many scans GetGramData asks for next.
        /// </summary>
        private int m_slicesPerUpdate;
        /// <summary>
        /// Incremental updates per acquisition. Edition modulo this value tells the first and the
        /// last update of an acquisition apart.
        /// </summary>
        private int m_updatesPerAcq;
        /// <summary>
        /// Running mean of FFT counts per histogram result, maintained by UpdateFftCount.
        /// </summary>
        private float m_averageFftCount;

        /// <summary>
        /// The five waiting flags are set by SetWaitingFlags for each active result, cleared by the
        /// matching event, and all cleared by an abort. Processing is queued only when every flag
        /// is false.
        /// </summary>
        private bool m_waitingForHistogram;
        private bool m_waitingForSpectrum;
        private bool m_waitingForSpectrogram;
        private bool m_waitingForPvt;
        private bool _waitingForRtPvt;
        /// <summary>
        /// Holds one flag per AbortInternal call, telling whether SignalAborted should be raised.
        /// PhysicsAbortComplete dequeues it, or AbortInternal does so directly in simulation.
        /// </summary>
        private Queue<bool> m_confirmAbort;
        // Playback related
        private int _numberOfStorageTypes = 2;
        private bool m_playbackOn;
        /// <summary>
        /// Per storage type, true once a ranges query has completed since the last Initiate or
        /// resume. Until then ExecutePlayback issues that query first.
        /// </summary>
        private bool[] m_playbackScansDetermined;
        /// <summary>
        /// Set for both types on pause and cleared on resume. It makes the first playback load go
        /// forward through RequestPlaybackData and write over slots instead of appending.
        /// </summary>
        private bool[] m_firstLoadAfterPause;
        /// <summary>
        /// True for single-offset playback. Scans are then placed after m_singleUpdateOffset and
        /// not counted in m_playbackAccumulator; new live gram data clears it.
        /// </summary>
        private bool m_singlePlayback;
        /// <summary>
        /// Set while ExecutePlayback is stepping through a playback and cleared when that playback
        /// completes or a new Initiate runs.
        /// </summary>
        private bool m_playbackInProgress;
        /// <summary>
        /// Scans asked for in the last history request, capped at MaxScans. The playback response
        /// is checked against it.
        /// </summary>
        private long m_playbackRequested;
        /// <summary>
        /// Scans copied during a multi-scan playback. ExecutePlayback hands the total to
        /// AddDataToRead when the playback completes.
        /// </summary>
        private long m_playbackAccumulator;
        /// <summary>
        /// The start and stop offsets count back from the newest stored scan. ExecutePlayback
        /// replaces one of them with the label that RequestPlaybackData returns, and -1 ends the
        /// playback.
        /// </summary>
        private long m_startOffset;
        private long m_stopOffset;
        private long m_singleUpdateOffset;
        /// <summary>
        /// First trace point not yet refreshed during incremental updates. It moves past each
        /// finished acquisition and wraps to 0 at DataAmount.
        /// </summary>
        private int m_traceChangeStart;
        // Sweep parms
        private RtsaSweptDensitySetup m_sweepSpec;
        /// <summary>
        /// True for one chunk with one update per acquisition. The whole trace is then merged and
        /// copied each time.
        /// </summary>
        private bool m_simpleTransform;
        /// <summary>
        /// Index of the chunk being acquired. ApplyToAcq sets the centre frequency from it, and
        /// continuous mode wraps it to 0.
        /// </summary>
        private int m_curChunk;
        /// <summary>
        /// When set, GetGramData moves the next request to the newest scan after falling behind.
        /// </summary>
        private bool m_spectrogramForceLatestScan;
        /// <summary>
        /// OR of the streaming mark bits seen in events since the last SetWaitingFlags, which
        /// resets it.
        /// </summary>
        private int m_streamBitsFired;
        /// <summary>
        /// True when the auxiliary request carries the powergram or time-correlated power results.
        /// Setup turns it off again when the main request has no active results.
        /// </summary>
        private bool _useWBDIFDuplex;
        /// <summary>
        /// Passed to the simple trace merge, so it is false for the first spectrum after Initiate
        /// or TracesTransformed and true afterwards.
        /// </summary>
        private bool m_traceAccum;

        /// <summary>
        /// Starts signalled and means no abort or playback is outstanding. AbortInternal resets it
        /// before calling Abort, and it is set when the last queued AbortComplete or a playback
        /// response arrives. Setup, Initiate, Pause and RequestPlaybackData block on it.
        /// </summary>
        private ManualResetEvent m_abortInterlock = new ManualResetEvent(true);
        /// <summary>
        /// Work items waiting for ProcessingTick. WaitForIdle blocks until this queue drains.
        /// </summary>
        private ProcessingQueue m_pendingTicks = new ProcessingQueue();

        private Agilent.SA.InstInterfaces.IPhysicsResourceLockProvider m_physicsResourceLockProvider;
        /// <summary>
        /// Resource list holding only SpectralEstimation, used to add, acquire, release and look up
        /// the lock handle.
        /// </summary>
        private List<Enum> m_rtsaResourceList;

        // Physics
        private RealTimeSARequest m_acq;
        /// <summary>
        /// Kept across Setup calls and attached to the main request only while duplex is in use.
        /// </summary>
        private AuxiliaryRealTimeSASetup _auxRealTimeSetup;

        /// <summary>
        /// The handlers are wrapped by shims and kept in fields, so Setup and Dispose can detach
        /// exactly the instances they attached.
        /// </summary>
        private Agilent.SAPhysics.RealTimeSA.CompleteEventHandler m_complete;
        private Agilent.SAPhysics.RealTimeSA.NewPersistenceDataEventHandler m_densityData;
        private Agilent.SAPhysics.RealTimeSA.NewSpectrumDataEventHandler m_spectrumData;
        private Agilent.SAPhysics.RealTimeSA.NewSpectrogramDataEventHandler m_spectrogramData;
        private Agilent.SAPhysics.RealTimeSA.NewPowerVsTimeDataEventHandler m_pvtData;
        private Agilent.SAPhysics.RealTimeSA.NewRealTimePowerVsTimeDataEventHandler _rtPvtData;
        private Agilent.SAPhysics.CapturePlayback.CompleteEventHandler m_playbackData;
        private Agilent.Physics.BaseCompleteEventHandler m_baseComplete;
        private Agilent.Physics.AbortCompleteEventHandler m_abortComplete;
        private Agilent.Physics.WaitForTriggerEventHandler m_waitForTriggerHandler;
        private EventHandler m_triggeredHandler;
        private Keysight.SAPhysics.RealTimeSA.StreamingEventHandler m_streamingHandler;

        /// <summary>
        /// One request serves two operations. A ranges query uses m_playbackSizeID and a history
        /// fetch uses m_playbackSpectroID, and PhysicsPlaybackData branches on that ID.
        /// </summary>
        private CapturePlaybackRequest m_playback;
        private DataMarshallingObject m_dataMarshal;
        private ClientSideBuffer m_clientBuf;
        private SpectrogramPlaybackBuffer m_spectrogramPlayback;
        /// <summary>
        /// Guards m_playbackOn and m_playbackInProgress against concurrent ConfigurePlayback,
        /// Initiate and SignalPlaybackComplete calls.
        /// </summary>
        private object m_playbackLock = new object();
        /// <summary>
        /// Reusable scan-argument wrappers, one per storage type. The gram handlers store the event
        /// args in them before calling GetGramData.
        /// </summary>
        private IScanArgs[] _scanArgs;
        /// <summary>
        /// Storage type of the current playback, set by ConfigurePlayback and read by
        /// ExecutePlayback and PhysicsPlaybackData.
        /// </summary>
        private StoredGramType _storageType;

        /// <summary>
        /// Volts per count from the last streaming event.
        /// </summary>
        private double m_streamingScale;

        /// <summary>
        /// Fixed request IDs that tell the two kinds of playback response apart.
        /// </summary>
        private Guid m_playbackSizeID;
        private Guid m_playbackSpectroID;

        /// <summary>
        /// Capture IDs for the main and auxiliary requests. Playback picks one of them through
        /// UseAuxDif.
        /// </summary>
        private Guid _wbDifCaptureID;
        private Guid _wbAuxDifCaptureID;

        /// <summary>
        /// Staging buffers the history fetch writes into. They are allocated on the first request,
        /// sized MaxScans by MaxWidth of the requested type, and released by Compact.
        /// </summary>
        private double[] m_specTempBuf;
        private ulong[] m_specTempTimesBuf;

        public event EventHandler PlaybackStarting;
        public event EventHandler PlaybackComplete;
        /// <summary>
        /// One args object reused for every PlaybackComplete event.
        /// </summary>
        private Agilent.SA.Utils.RemoteStorageEventArgs m_remoteEventArgs;

        /// <summary>
        /// Builds both physics requests, wraps and attaches every handler, creates the result
        /// buffers and raises the segment allocation event. The results must exist before that
        /// event, because OnAllocateArraySegments skips allocation while m_results is null.
        /// </summary>
        public RtsaBucketProvider(PhysicsRequestFactory physics, Hashtable platformConfig, ArrayManagerObserver parentArrManObserver,
            object syncRoot, IAmpcorHandler ampcor, HwDataProvider hwData)
            : base("RtsaBucketProvider", platformConfig, parentArrManObserver, syncRoot)
        {
            m_debug = m_debugRtsa;
            m_confirmAbort = new Queue<bool>(10);
            m_remoteEventArgs = new Agilent.SA.Utils.RemoteStorageEventArgs();

            // Physics Request
            m_tech = AcquisitionTech.WbIf;
            m_acq = (RealTimeSARequest) physics.ConstructRequest("RealTimeSA");
            m_acq.RequestID = Guid.NewGuid();

            m_playback = (CapturePlaybackRequest) physics.ConstructRequest("CapturePlayback");

            // Each handler goes through a shim, and the shim instance is stored so the same
            // delegate can be removed later.
            m_complete = Agilent.SAPhysics.RealTimeSA.EventShim.Create(new Agilent.SAPhysics.RealTimeSA.CompleteEventHandler(PhysicsComplete));
            m_abortComplete = PhysicsResultShim.Create(new AbortCompleteEventHandler(PhysicsAbortComplete));
            m_baseComplete = PhysicsResultShim.Create(new BaseCompleteEventHandler(PhysicsBaseComplete));
            m_densityData = Agilent.SAPhysics.RealTimeSA.EventShim.Create(new NewPersistenceDataEventHandler(PhysicsNewDensityData));
            m_spectrumData = Agilent.SAPhysics.RealTimeSA.EventShim.Create(new NewSpectrumDataEventHandler(PhysicsSpectrumData));
            m_spectrogramData = Agilent.SAPhysics.RealTimeSA.EventShim.Create(new NewSpectrogramDataEventHandler(PhysicsSpectrogramData));
            m_pvtData = Agilent.SAPhysics.RealTimeSA.EventShim.Create(new NewPowerVsTimeDataEventHandler(PhysicsPowergramData));
            _rtPvtData = Agilent.SAPhysics.RealTimeSA.EventShim.Create(new NewRealTimePowerVsTimeDataEventHandler(PhysicsRtPvtData));
            m_playbackData = Agilent.SAPhysics.CapturePlayback.EventShim.Create(new Agilent.SAPhysics.CapturePlayback.CompleteEventHandler(PhysicsPlaybackData));

            m_triggeredHandler = PhysicsResultShim.Create(new EventHandler(PhysicsTriggered));
            m_waitForTriggerHandler = PhysicsResultShim.Create(new WaitForTriggerEventHandler(PhysicsWaitForTrigger));
            m_streamingHandler = Agilent.SAPhysics.RealTimeSA.EventShim1.Create(new Keysight.SAPhysics.RealTimeSA.StreamingEventHandler(PhysicsStreamingEvent));

            // Attaches every data handler here. Setup later removes and re-adds only the ones for
            // active results.
            m_acq.AbortComplete += m_abortComplete;
            m_acq.BaseComplete += m_baseComplete;
            m_acq.NewPersistenceData += m_densityData;
            m_acq.NewSpectrumData += m_spectrumData;
            m_acq.NewSpectrogramData += m_spectrogramData;
            m_acq.NewPowerVsTimeData += m_pvtData;
            m_acq.NewRealTimePowerVsTimeData += _rtPvtData;
            m_acq.Complete += m_complete;
            m_acq.WaitForTrigger += m_waitForTriggerHandler;
            m_acq.Triggered += m_triggeredHandler;
            m_acq.Streaming += m_streamingHandler;

            m_playback.Complete += m_playbackData;

            // The lock provider comes from the service locator, and the resource list is fixed at
            // SpectralEstimation.
            m_physicsResourceLockProvider = Agilent.SA.InstInterfaces.InstrumentServiceProvider.GetService<Agilent.SA.InstInterfaces.IPhysicsResourceLockProvider>();
            m_rtsaResourceList = new List<Enum>();
            m_rtsaResourceList.Add(ResourcesToAcquireEnum.SpectralEstimation);

            m_spectrogramPlayback = new SpectrogramPlaybackBuffer();
            m_dataMarshal = new DataMarshallingObject();
            m_clientBuf = new ClientSideBuffer(null, 0, 0, 0, 0, 0, Guid.Empty);

            m_constantlyUpdating = true;

            // playback
            m_playbackOn = false;
            m_singlePlayback = false;
            // Per-type arrays are indexed by StoredGramType and sized to hold Spectrogram and
            // Powergram.
            m_playbackScansDetermined = new bool[_numberOfStorageTypes];
            m_playbackScansDetermined[(int) StoredGramType.Spectrogram] = false;
            m_playbackScansDetermined[(int)StoredGramType.Powergram] = false;
            m_playbackAccumulator = 0;
            m_playbackSizeID = Guid.NewGuid();
            m_playbackSpectroID = Guid.NewGuid();

            _wbDifCaptureID = Guid.NewGuid();
            _wbAuxDifCaptureID = Guid.NewGuid();
            
            // Process objects
            m_results = new RtsaResults(MaxHistogramWidth, MaxHistogramHeight, m_syncRoot);
            m_updateClock = new Stopwatch();
            m_densityMerge = new RtsaDensityMerge();
            m_traceMerge = new RtsaBucketMerge();
            m_noiseVar = new AutoPeakCriteria(hwData);

            m_acq.IFType = IFTypes.Digitized;
            m_acq.DataSourceLocationType = Agilent.Physics.DataSource.LocationType.Acquisition;
            m_sweepSpec = new RtsaSweptDensitySetup(platformConfig);

            m_noiseVar = new AutoPeakCriteria(hwData);

            // Raises the allocation event now that m_results exists, so its histogram and gram
            // segments get allocated.
            m_arrManObserver.RaiseAllocateArraySegmentsEvent();

            AmpcorAlreadyApplied = true;

            _scanArgs = new IScanArgs[_numberOfStorageTypes];
            _scanArgs[(int)StoredGramType.Spectrogram] = new SpectrogramScanArgs();
            _scanArgs[(int)StoredGramType.Powergram] = new PowergramScanArgs();

            m_firstLoadAfterPause = new bool[_numberOfStorageTypes];
            m_firstLoadAfterPause[(int) StoredGramType.Spectrogram] = false;
            m_firstLoadAfterPause[(int) StoredGramType.Powergram] = false;
        }

        /// <summary>
        /// Detaches every handler before disposing the requests, so no physics event reaches a
        /// disposed provider. The fields are nulled in both dispose modes.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (m_acq != null)
                {
                    // Release events
                    m_acq.AbortComplete -= m_abortComplete;
                    m_acq.BaseComplete -= m_baseComplete;
                    m_acq.NewPersistenceData -= m_densityData;
                    m_acq.NewSpectrumData -= m_spectrumData;
                    m_acq.NewSpectrogramData -= m_spectrogramData;
                    m_acq.NewPowerVsTimeData -= m_pvtData;
                    m_acq.NewRealTimePowerVsTimeData -= _rtPvtData;
                    m_acq.Complete -= m_complete;
                    m_acq.WaitForTrigger -= m_waitForTriggerHandler;
                    m_acq.Triggered -= m_triggeredHandler;
                    m_acq.Streaming -= m_streamingHandler;

                    // Release physics
                    m_acq.Dispose();
                }

                if (m_playback != null)
                {
                    m_playback.Complete -= m_playbackData;
                    m_playback.Dispose();
                }

                if (m_abortInterlock != null)
                {
                    m_abortInterlock.Dispose();
                }
            }

            m_acq = null;
            m_playback = null;
            m_abortInterlock = null;

            base.Dispose(disposing);
        }

        /// <summary>
        /// Frees the simulator and the playback staging buffer; Setup and RequestPlaybackData
        /// recreate them on demand.
        /// </summary>
        public override void Compact()
        {
            base.Compact();
            m_rtsaSim = null;
            m_specTempBuf = null;
        }

        /// <summary>
        /// Aborts a running acquisition without reporting it, waits for the abort to finish, then
        /// configures either the simulator or the physics request. Result flags, handlers and
        /// update rates follow the sweep parameters. The chunk layout is computed twice, because
        /// SetUpdateRate needs it and also changes m_updatesPerAcq.
        /// </summary>
        public override void Setup(SweepParms p)
        {
            if (m_debug.TraceInfo)
            {
                Trace.WriteLine("Setup", m_name);
            }

            bool forceAbort = false;
            lock (m_syncRoot)
            {
                if (m_running)
                {
                    forceAbort = true;
                }
            }
            if (forceAbort)
            {
                // Passes false, so this internal abort does not raise SignalAborted to the
                // measurement.
                AbortInternal(false);
            }
            // Blocks until PhysicsAbortComplete sets the interlock, so the request is idle before
            // it is changed.
            m_abortInterlock.WaitOne();
            
            base.Setup(p);

            if (m_rtsaSim == null)
            {
                m_rtsaSim = new RtsaSim();
            }

            // Set there Ids consistent with all users of physics
            this.m_acq.CaptureID = _wbDifCaptureID;

            // Setup auxiliary physics
            _useWBDIFDuplex = p.UseWBDIFDuplex 
                && (p.DoPowergram || p.DoRtPvt);

            // Attaches the auxiliary setup once and keeps it while duplex stays on. Turning duplex
            // off clears its results before detaching it.
            if (_useWBDIFDuplex && this.m_acq.AuxiliaryRealTimeSA == null)
            {
                if (_auxRealTimeSetup == null)
                {
                    _auxRealTimeSetup = new AuxiliaryRealTimeSASetup();
                }
                this.m_acq.AuxiliaryRealTimeSA = _auxRealTimeSetup;
                this.m_acq.AuxiliaryRealTimeSA.CaptureID = _wbAuxDifCaptureID;
            }
            else if (!_useWBDIFDuplex)
            {
                if (this.m_acq.AuxiliaryRealTimeSA != null)
                {
                    this.m_acq.AuxiliaryRealTimeSA.ActiveResults = Agilent.SAPhysics.RealTimeSA.ActiveResults.None;
                }
                this.m_acq.AuxiliaryRealTimeSA = null;
            }

            m_results.Setup(p);
            m_results.Histogram.Clear();

            m_simulating = p.DataSourceType == SweepSpec.DataSourceType.InternalSimulated;
            // AcquisitionCount 0 selects continuous mode.
            m_continuous = p.AcquisitionCount == 0;
            
            m_singlePlayback = false;
            // Drops any pause index, so a new setup does not resume from old scan numbers.
            for (int i = 0; i < m_results.StoredGrams.Length; i++)
            {
                m_results.StoredGrams[i].PausedIndex = 0;
            }
            m_curChunk = 0;

            if (m_simulating)
            {
                m_rtsaSim.DoHist = p.DoHistogram;
                m_rtsaSim.DoTraces = p.DoSpectrum[0] || p.DoSpectrum[1] || p.DoSpectrum[2];
                m_rtsaSim.DoPvt = p.DoPowergram || p.DoRtPvt;
                // The white trace is simulated only when neither a spectrum nor a power result is
                // requested.
                m_rtsaSim.DoWhiteTrace = !m_rtsaSim.DoTraces && !m_rtsaSim.DoPvt;
                m_rtsaSim.DoSpectrogram = true;
                m_rtsaSim.DoRtPowergram = p.DoRtPowergram;
                m_rtsaSim.DoRtSpectrogram = p.DoRtSpectrogram;
                // Range covers ten divisions, so 10 dB per division gives 100 dB.
                m_rtsaSim.Range = p.ScalePerDiv * 10;
                m_rtsaSim.RefLevel = p.RefLevel;
                m_rtsaSim.Cf = p.CenterFrequency;
                m_rtsaSim.Span = p.Span;
            }
            else
            {
                m_rtsaSim.DoHist = false;
                m_rtsaSim.DoTraces = false;
                m_rtsaSim.DoSpectrogram = false;
                m_rtsaSim.DoWhiteTrace = false;
                m_rtsaSim.DoPvt = false;

                // First pass with the old m_updatesPerAcq, because SetUpdateRate below reads
                // MultiChunk and ChunkSpacing. It is repeated after the update rate is known.
                m_sweepSpec.Setup(p, m_updatesPerAcq);

                /* General Physics Parameters ----------------------------*/
                // Based off UI Settings
                m_acq.AmplitudeOffset = p.RefLevel;
                m_acq.AmplitudeScale = p.ScalePerDiv;

                m_acq.CenterFrequency = p.CenterFrequency;
                m_acq.ExtendIfFlatness = PlatformUtils.GetWBExtendIfFlatness(p.Span, m_platformConfig);
                m_acq.ExternalAtten = -p.ExtAmpGain;

                // Ampcor for 2880M
                if (p.AmpcorHandler.ApplyCorrections == true)
                {
                    // Ampcor IDs are sent only while corrections are on; null tells the request to
                    // use none.
                    string[] ampcorIds = AmpcorPhysicsUtil.GetONAmpcorFromPhysics();
                    m_acq.ExtAmpCorIDs = ampcorIds;
                }
                else
                {
                    m_acq.ExtAmpCorIDs = null;
                }

                m_acq.FFTWindow = PhysicsTypeRules.MapUItoPhysicsType(p.FFTWindow);
                m_acq.FFTWindowLength = p.FFTWindowLength;

                // Span is the starting IF bandwidth; for each chunk ApplyToAcq changes it to the
                // chunk spacing.
                m_acq.IFBW = p.Span;

                // If we're setting the aux I/Q OP params then set it now
                if (m_acq.AuxiliaryRealTimeSA != null && _useWBDIFDuplex)
                {
                    m_acq.AuxiliaryRealTimeSA.IFBW = p.PvtSpan;
                }
                // Basic IQ settings
                FftBucketProvider.StandardIqSetup(m_config, m_acq, m_platformConfig, m_tech);

                m_acq.UseRFPreselector = false;

                // High gain takes the platform maximum IF gain through DetermineIfGain, and
                // otherwise the gain is 0.
                if (p.IfHighGain == true)
                {
                    m_acq.IFGain = IoUtils.DetermineIfGain(m_platformConfig.SafeGet<double>("MaxIfGainInDb"));
                }
                else
                {
                    m_acq.IFGain = 0;
                }

                // Limit the number of points for the histogram (see diag in RtsaResults)
                m_acq.HistogramMagnitudeBins = MaxHistogramHeight;
                // GetDataOffsets later compares returned bins with this count to centre the data.
                m_acq.HistogramFrequencyBins = p.DataAmount;
                // Physics wants init = 0, but we allow init =1  for compatibility with diags
                int hcounter = p.AcquisitionCount;
                // A continuous multi-chunk sweep asks for one histogram per chunk and does not use
                // 0.
                if (hcounter == 0 && m_sweepSpec.NumChunks > 1)
                {
                    hcounter = 1;
                }
                m_acq.HistogramCount = hcounter;
                // Temp for db scale
                m_acq.HistogramLinearMagnitudeMode = !p.ScaleTypeLog;
                m_acq.FFTOverlapEnabled = true;
                // Takes the wider of the auxiliary and main IF bandwidths. With 100 MHz main and
                // 160 MHz auxiliary, ifbw is 160 MHz and PreFilterBW becomes 200 MHz.
                var ifbw = _useWBDIFDuplex 
                    && m_acq.AuxiliaryRealTimeSA != null
                    && m_acq.AuxiliaryRealTimeSA.IFBW > m_acq.IFBW ? m_acq.AuxiliaryRealTimeSA.IFBW : m_acq.IFBW;
                m_acq.PreFilterBW = ifbw * 1.25;

                /* LO Mode ---------------------------------*/
                this.m_physicsResourceLockProvider.AddToSystemResourceList(this.m_physicsResourceLockProvider.ToResourcesToAcquireEnumList(m_rtsaResourceList));

                // if resource locks have not already been acquired by physics then have the Instrument acquire them
                if (!m_physicsResourceLockProvider.ResourceLocksAcquiredByPhysics())
                {
                    // Acquire resources, they will be supplied to physics when the physics objects are created
                    Active(true);
                }
                m_acq.ResourceHandle = this.m_physicsResourceLockProvider.GetSystemResourceLockGuid(m_rtsaResourceList, true);

                /* Trigger Parms -----------------------------*/
                m_acq.UpdatesPerTrigger = (uint)p.UpdatesPerTrigger;

                m_acq.TriggerTimeQualificationCriterion = p.TQTCriteria.ToPhysics();
                m_acq.TriggerTimeQualifyDuration1 = p.TQTTime1;
                m_acq.TriggerTimeQualifyDuration2 = p.TQTTime2;

                // Data Acquisition Results
                m_acq.DetectorMode = p.Detector1.ToPhysics();

                if (m_acq.AuxiliaryRealTimeSA != null)
                {
                    m_acq.AuxiliaryRealTimeSA.DetectorMode = m_acq.DetectorMode;
                }

                m_acq.PowerTraceDetectorMode = p.PvtDetector.ToPhysics();

                if (m_acq.AuxiliaryRealTimeSA != null)
                {
                    m_acq.AuxiliaryRealTimeSA.PowerTraceDetectorMode = m_acq.PowerTraceDetectorMode;
                }

                m_spectrogramForceLatestScan = p.SpectrogramForceLatestScan;

                // LO Mode, also used in physics res lock manager
                m_acq.LOMode = LOMappingUtility.DetermineMappedLOMode(p.DetermineLoMode, p.LoMode, m_platformConfig, p.PhaseNoiseOpt, AcquisitionTech, p.Span, ifbw, p.PNOMappingTable); 

                if (p.WidebandStreaming)
                {
                    if (p.WidebandStreamingData == DigitalBusData.IQ)
                    {
                        m_acq.IQStreaming = IQStreamingState.IQData;
                    }
                    else
                    {
                        m_acq.IQStreaming = IQStreamingState.IFData;
                    }
                    
                    m_acq.StreamingMark1 = p.WidebandStreamingMark1 ? p.WidebandStreamingMark1Source.ToPhysics() : Agilent.Physics.TriggerSource.RfBurst;
                    m_acq.StreamingMark2 = p.WidebandStreamingMark2 ? p.WidebandStreamingMark2Source.ToPhysics() : Agilent.Physics.TriggerSource.RfBurst;

                    // A mark source of External1 is replaced by StreamingMarker1 for both marks.
                    if (m_acq.StreamingMark1 == Agilent.Physics.TriggerSource.External1)
                        m_acq.StreamingMark1 = Agilent.Physics.TriggerSource.StreamingMarker1;
                    if (m_acq.StreamingMark2 == Agilent.Physics.TriggerSource.External1)
                        m_acq.StreamingMark2 = Agilent.Physics.TriggerSource.StreamingMarker1;

                    m_acq.StreamingMarkLevel1 = p.WidebandStreamingMark1Level;
                    m_acq.StreamingMarkLevel2 = p.WidebandStreamingMark2Level;
                    m_acq.StreamingMarkSlope1 = p.WidebandStreamingMark1Slope.ToPhysics();
                    m_acq.StreamingMarkSlope2 = p.WidebandStreamingMark2Slope.ToPhysics();
                }
                else
                {
                    m_acq.IQStreaming = IQStreamingState.None;
                }

                // Removes the data handlers so each one is re-added only when its result is
                // active, and repeated Setup calls never stack subscriptions.
                m_acq.NewSpectrumData -= m_spectrumData;
                m_acq.NewPersistenceData -= m_densityData;
                m_acq.NewSpectrogramData -= m_spectrogramData;
                m_acq.NewPowerVsTimeData -= m_pvtData;
                m_acq.NewRealTimePowerVsTimeData -= _rtPvtData;

                // Clears the result masks; the blocks below add flags one result at a time.
                m_acq.ActiveResults = ActiveResults.None;
                if (m_acq.AuxiliaryRealTimeSA != null)
                {
                    m_acq.AuxiliaryRealTimeSA.ActiveResults = ActiveResults.None;
                }

                if (p.DoHistogram)
                {
                    m_acq.NewPersistenceData += m_densityData;
                    m_acq.ActiveResults = m_acq.ActiveResults | ActiveResults.PersistenceSpace;
                }

                if (IsDoSpectrumOn())
                {
                    m_acq.NewSpectrumData += m_spectrumData;
                    // The real-time spectrum flag comes from the rules for the current trigger
                    // source, not from a fixed value.
                    m_acq.ActiveResults = m_acq.ActiveResults | 
                        Agilent.SA.GPSA.Rules.RtsaRules.GetActiveResultsRealtimeSpectrum(m_acq.TriggerSource);
                    m_acq.SpectrogramOffset = 0;
                }
                if (p.DoSpectrogram)
                {
                    m_acq.NewSpectrogramData += m_spectrogramData;
                    m_acq.ActiveResults = m_acq.ActiveResults | ActiveResults.Spectrogram;
                    m_acq.SpectrogramOffset = 0;
                }
                // Runs before the power results are added, so an idle main request makes power
                // versus time use the main request instead of the auxiliary one.
                if (_useWBDIFDuplex == true 
                    && m_acq.ActiveResults == ActiveResults.None)
                {
                    _useWBDIFDuplex = false;
                    m_acq.AuxiliaryRealTimeSA = null;
                }
                // With duplex the time-correlated power goes to the auxiliary request and
                // otherwise to the main one; the handler is attached in either case.
                if (p.DoRtPvt)
                {
                    m_acq.NewRealTimePowerVsTimeData += _rtPvtData;
                    if (_useWBDIFDuplex)
                    {
                        m_acq.AuxiliaryRealTimeSA.ActiveResults = m_acq.AuxiliaryRealTimeSA.ActiveResults | ActiveResults.TimeCorrelatedPower;
                    }
                    else
                    {
                        m_acq.ActiveResults = m_acq.ActiveResults | ActiveResults.TimeCorrelatedPower;
                    }

                }
                // Powergram flags follow the same duplex routing, and the offset for the chosen
                // request restarts at 0.
                if (p.DoPowergram)
                {
                    m_acq.NewPowerVsTimeData += m_pvtData;
                    if (_useWBDIFDuplex)
                    {
                        m_acq.AuxiliaryRealTimeSA.ActiveResults = m_acq.AuxiliaryRealTimeSA.ActiveResults | ActiveResults.PowerVsTime;
                        m_acq.AuxiliaryRealTimeSA.PowerVsTimeOffset = 0;
                    }
                    else
                    {
                        m_acq.ActiveResults = m_acq.ActiveResults | ActiveResults.PowerVsTime;
                        m_acq.PowerVsTimeOffset = 0;
                    }
                }

                // Powergram or spectrogram forces spectrogram update timing. The histogram count
                // is then scaled by the updates per acquisition, so a count of 10 with 3 updates
                // becomes 30.
                SetUpdateRate(p, p.DoPowergram || p.DoSpectrogram);
                m_acq.HistogramCount *= m_updatesPerAcq;
                m_acq.InputImpendance = p.InputImpedance;
            }

        // Applies only when the real-time spectrum is the sole active result. The offset rises
        // with how far the reference level lies below -20 dB, limited at -50. At -35 dB with an
        // excursion of 6, x is 0.5, the offset rises by 3 and the scale by 0.3.
        if (m_acq.ActiveResults == ActiveResults.RealtimeSpectrum)
            {
                // Use this offset to target the middle of the signal.
                double offset = p.RefLevel;
                double offsetAdj = 0;

                if (offset < -20)
                {
                    double excursion = m_noiseVar.AutoExcursion(p.StopFrequency, p.ResolutionBW,
                                                                p.VideoBW1,
                                                                p.Span, p.VbwAvgType1,
                                                                1, p.Detector1, p.SweepTime, p.DataAmount,
                                                                TraceType.ClearWrite, AcquisitionTech.Analyzer);

                    // Limit auto offset to a max -50 dB
                    offset = Math.Max(-50, offset);

                    double x = ((-20 - offset) / ((-20 - -50)));
                    offsetAdj = Math.Ceiling((excursion * x));
                }


                if (m_debug.TraceVerbose)
                {
                    Trace.WriteLine(String.Format("Adjusting acq RL by {0}", offsetAdj));
                }
                m_acq.AmplitudeOffset += offsetAdj;
                m_acq.AmplitudeScale += (offsetAdj/10);
            }

            // Second pass with the final m_updatesPerAcq. The merges are configured from the same
            // layout.
            m_sweepSpec.Setup(p, m_updatesPerAcq);
            m_densityMerge.Setup(m_results, m_sweepSpec);
            m_traceMerge.Setup(m_sweepSpec);

            m_simpleTransform = !m_sweepSpec.MultiChunk && m_updatesPerAcq == 1;
            // Arms the waiting flags for the active results before any acquisition starts.
            SetWaitingFlags();

        }

        /// <summary>
        /// Points the request at one chunk of the sweep. The centre is the sweep start plus (chunk
        /// + 0.5) chunk spacings, and the IF bandwidth is one spacing. CF 1 GHz, span 200 MHz,
        /// spacing 100 MHz and chunk 1 give 1050 MHz. The LO mode is then recomputed for that
        /// bandwidth.
        /// </summary>
        protected static void ApplyToAcq(SweepParms parms, RtsaSweptDensitySetup spec,
            RealTimeSARequest req, int chunk, Hashtable platformConfig, AcquisitionTech tech)
        {
            //For non-flatness, assumption is that the acq cf and IBW are
            //the same.  That's not true for flatness.  A satisfactory
            //modification: if flatness is on, set both the state of the BB IQ
            //physics and PdW db to "normal", set the "extend if flatness" 
            //parameter true, and supply it the whole sweep cf, span.

            // Setup up acq/physics hw parms
            double sweepCf = parms.CenterFrequency;
            double sweepSpan = parms.Span;
            double sweepStartFreq = sweepCf - (sweepSpan / 2.0);
            double acqCf = sweepStartFreq + (chunk + 0.5) * spec.ChunkSpacing;

            // Adjust the center frequency or physics
            req.CenterFrequency = acqCf;
            // Change the bandwidth to the chunk spacing
            req.IFBW = spec.ChunkSpacing;
            
            // Set the LO mode
            var ifbw = req.AuxiliaryRealTimeSA != null && parms.UseWBDIFDuplex && parms.DoPowergram && req.AuxiliaryRealTimeSA.IFBW > req.IFBW ? req.AuxiliaryRealTimeSA.IFBW : req.IFBW;
            req.LOMode = LOMappingUtility.DetermineMappedLOMode(parms.DetermineLoMode, parms.LoMode, platformConfig, parms.PhaseNoiseOpt, tech, parms.Span, ifbw, parms.PNOMappingTable);
        }

        /// <summary>
        /// Chooses how often physics publishes each result and how many updates make one
        /// acquisition. Spectrogram mode uses one update per acquisition. It derives slices per
        /// update as UpdateInterval over SweepTime, rounded up, so 0.1 s over 0.03 s gives 4.
        /// </summary>
        private void SetUpdateRate(SweepParms p, bool isSpectrogram)
        {
            _acqTime = p.SweepTime;
            // Spectrogram have only one update rate and the acquisitions are actual scans
            if (isSpectrogram == true)
            {
                m_updatesPerAcq = 1;
                m_acq.ResultsUpdateRate[(int)StorageUpdateRate.Histogram] = p.SweepTime;
                m_acq.ResultsUpdateRate[(int)StorageUpdateRate.Spectrogram] = p.UpdateInterval;
                m_acq.ResultsUpdateRate[(int)StorageUpdateRate.Powergram] = p.UpdateInterval;
                m_slicesPerUpdate = (int)Math.Ceiling(m_acq.ResultsUpdateRate[(int)StorageUpdateRate.Spectrogram] / m_acq.ResultsUpdateRate[(int)StorageUpdateRate.Histogram]);
            }
            else
            {
                double updateInterval = p.UpdateInterval;

                // Update Rate
                // Allow for data incremental update for histogram only
                if (p.DoHistogram && !p.DoSpectrogram && m_sweepSpec.MultiChunk)
                {
                    // Allow incremental data updates
                    double incrementBy = p.UpdateInterval / GetIncrementalUpdateInterval();
                    if (incrementBy >= 2)
                    {
                        // Do that for multiple chunks or single chunk
                        m_updatesPerAcq = (int)Math.Ceiling(incrementBy);
                        updateInterval = p.UpdateInterval / m_updatesPerAcq;
                    }
                    else
                    {
                        m_updatesPerAcq = 1;
                    }

                    // Update the timing interval
                    for (int i = 0; i < m_acq.ResultsUpdateRate.Length; i++)
                    {
                        m_acq.ResultsUpdateRate[i] = updateInterval;
                    }

                }
                else
                {
                    // The update count and storage rate is set to the update interval
                    m_updatesPerAcq = 1;
                    for (int i = 0; i < m_acq.ResultsUpdateRate.Length; i++)
                    {
                        m_acq.ResultsUpdateRate[i] = updateInterval;
                    }
                }
            }
        }

        /// <summary>
        /// Determine incremental storage interval. Use bigger spans to reduce overhead for first update
        /// </summary>
        /// <returns></returns>
        private double GetIncrementalUpdateInterval()
        {
            // Wide chunks use 0.2, and all others use 0.07 raised to the 0.1 floor. The result is
            // therefore 0.2 or 0.1.
            double hwInterval = this.m_sweepSpec.ChunkSpacing > 255000000 ? .2 : .07;
            return Math.Max(hwInterval, IncrementalDensityInterval);
        }
        #region IProvider Members

        /// <summary>
        /// External aborts pass true, so SignalAborted fires when the abort completes.
        /// </summary>
        public override void Abort()
        {
            AbortInternal(true);
        }

        /// <summary>
        /// Waits out any earlier abort, queues the confirm flag and clears the waiting flags, all
        /// under the sync root. Simulation answers its own abort at once. Otherwise the interlock
        /// is reset before Abort, so callers block until PhysicsAbortComplete.
        /// </summary>
        protected void AbortInternal(bool confirmAbort = false)
        {
            m_abortInterlock.WaitOne();

            if (m_debug.TraceInfo)
                Trace.WriteLine("Abort,  ReportToMeas=" + confirmAbort.ToString(), m_name);

            lock (m_syncRoot)
            {
                base.Abort();

                m_confirmAbort.Enqueue(confirmAbort);
                m_waitingForHistogram =
                    m_waitingForSpectrum =
                    m_waitingForSpectrogram =
                    m_waitingForPvt =
                    _waitingForRtPvt = false;

                if (m_simulating)
                {
                    m_running = false;
                    // Simulation raises no AbortComplete, so the flag queued above is removed
                    // here.
                    bool doConfirm = m_confirmAbort.Dequeue();
                    if (doConfirm)
                        SignalAborted();
                    return;
                }
            }

            m_abortInterlock.Reset();   // Wait til complete
            m_acq.Abort();
        }

        /// <summary>
        /// Resets traces, counters, stored grams and merges, then launches the first chunk. If
        /// already running, simulation gets one more processing tick and physics ignores the call.
        /// </summary>
        public override void Initiate(Spectrum[] traces)
        {
            base.Initiate(traces);
            m_abortInterlock.WaitOne();

            for (int i = 0; i < m_traces.Length; i++)
            {
                m_traces[i].NumValidPoints = 0;
            }
            m_traceChangeStart = 0;

            m_results.Trace = m_traces;

            lock (m_syncRoot)
            {
                m_singlePlayback = false;

                m_playbackScansDetermined[(int)StoredGramType.Spectrogram] = false;
                m_playbackScansDetermined[(int)StoredGramType.Powergram] = false;
                m_playbackAccumulator  = 0;
                m_firstLoadAfterPause[(int)StoredGramType.Spectrogram] = false;
                m_firstLoadAfterPause[(int)StoredGramType.Powergram] = false;

                m_paused = false;
                if (m_running)
                {
                    if (m_simulating)
                    {
                        Trace.WriteLineIf(m_debug.TraceVerbose, "Initiate - sim", m_name);
                        SignalRequestProcessing();
                    }
                    else
                    {
                        Trace.WriteLineIf(m_debug.TraceInfo, "Initiate - ignore", m_name);
                    }
                    return;
                }

                if (m_debug.TraceWarning && m_confirmAbort.Count > 0)
                {
                    Trace.WriteLine("Initiate running with aborts pending: " + m_confirmAbort.Count);
                }
                // Clears confirm flags left by aborts that never completed, so later AbortComplete
                // events cannot match them.
                m_confirmAbort.Clear();
                m_running = true;
            }

            lock(m_playbackLock)
            {
                m_playbackOn = false;
                if (m_playbackInProgress == true)
                {
                    m_playbackInProgress = false;
                }
            }
            m_rtsaSim.SetResultBuffer(m_results);
            m_updateClock.Restart();

            m_acqCount = m_config.AcquisitionCount;
            // A LastSpectroAdded of -1 makes the first gram event count the scans it delivers from
            // scan 0.
            m_results.StoredGrams[(int)StoredGramType.Spectrogram].LastSpectroAdded = -1;
            m_results.StoredGrams[(int)StoredGramType.Powergram].LastSpectroAdded = -1;
            m_results.ResultCounter = 0;
            m_results.Histogram.ResultCounter = 0;
            m_results.RealTimeSpectrum.ResultCounter = 0;
            m_results.RealTimePvT.ResultCounter = 0;
            m_results.Edition = 0;

            m_curChunk = 0;
            m_traceAccum = false;

            for (int i = 0; i < m_results.StoredGrams.Length; i++)
            {
                m_results.StoredGrams[i].Reset(-1);
                m_results.StoredGrams[i].ResultCounter = 0;
            }
            m_traceMerge.Reset();
            m_densityMerge.Reset();

            // Keeps the per-event storage limit within the spectrogram capacity.
            m_limitTraceStorageUpdate = (m_limitTraceStorageUpdate > m_results.StoredGrams[(int)StoredGramType.Spectrogram].MaxScans) ? m_results.StoredGrams[(int)StoredGramType.Spectrogram].MaxScans : m_limitTraceStorageUpdate;

            m_abort = false;

            // Traces 0 and 1 get direct storage access, with trace 1 in time domain. Traces 2 and
            // 3 prepare pass-through historical data.
            if (m_traces.Length != 0 && m_traces[0].StorageOn)
            {
                m_traces[0].DirectAccessStorage = true;
            }

            if (m_traces.Length > 1 && m_traces[1].StorageOn)
            {
                m_traces[1].ForceTimeDomain = true; // Set to Time domain explicitly
                m_traces[1].DirectAccessStorage = true;
            }

            if (m_traces.Length > 2 && m_traces[2].StorageOn)
            {
                // Simple passthrough, does not need further processing
                m_traces[2].PrepareHistoricalData(false, true);
            }

            if (m_traces.Length > 3 && m_traces[3].StorageOn)
            {
                m_traces[1].ForceTimeDomain = true; // Set to Time domain explicitly
                m_traces[3].PrepareHistoricalData(false, true);
            }

            SetWaitingFlags();
            LaunchAcq();

        }

        /// <summary>
        /// The next simple merge then starts from fresh data instead of accumulating into the
        /// transformed trace.
        /// </summary>
        public override void TracesTransformed()
        {
            base.TracesTransformed();
            m_traceAccum = false;
        }

        /// <summary>
        /// Applies the current chunk and starts physics, or queues a simulated ProcessData item.
        /// m_running is set just before Process.
        /// </summary>
        private void LaunchAcq()
        {
            if (!m_simulating)
            {
                ApplyToAcq(m_config, m_sweepSpec, m_acq, m_curChunk, m_platformConfig, m_tech);

                if (m_debug.TraceInfo)
                {
                    Trace.WriteLine("m_acq.Process #" + m_curChunk
                        + ":  CF=" + m_acq.CenterFrequency / 1.0e9 + " GHz ID=" + m_acq.RequestID,
                        m_name);
                }
                m_running = true;
                m_acq.Process();
            }
            else
            {
                Trace.WriteLineIf(m_debug.TraceInfo, "Initiate - simstart", m_name);
                SignalRequestProcessing(ProcessingQueue.WorkItem.ProcessData);
            }
        }

        /// <summary>
        /// Pausing records where each stored gram stopped and returns true when spectrogram or
        /// powergram playback can follow. Resuming restarts physics from those indexes with the
        /// remaining histogram count. It returns false without traces.
        /// </summary>
        public override bool Pause(bool pause)
        {
            if (m_traces == null)
            {
                return false;
            }

            base.Pause(pause);
            m_abortInterlock.WaitOne();

            bool playbackEnabled = false;
            if (pause)
            {
                m_firstLoadAfterPause[(int)StoredGramType.Spectrogram] = true;
                m_firstLoadAfterPause[(int)StoredGramType.Powergram] = true;

                // Enable playback only when the On buffers are on
                if ((m_acq.ActiveResults.HasFlag(ActiveResults.Spectrogram) && m_config.DoSpectrogram)
                    || m_config.DoPowergram)
                {
                    // Set the breaking index
                    m_results.StoredGrams[(int)StoredGramType.Spectrogram].PausedIndex = m_results.StoredGrams[(int)StoredGramType.Spectrogram].ResultCounter;
                    playbackEnabled = true;
                    m_results.StoredGrams[(int)StoredGramType.Powergram].PausedIndex = m_results.StoredGrams[(int)StoredGramType.Powergram].ResultCounter;
                }
                else
                {
                    // Clear the scans since playback won't take place
                    for (int i = 0; i < m_results.StoredGrams.Length; i++)
                    {
                        m_results.StoredGrams[i].PausedIndex = 0;
                    }
                }
            }
            else
            {
                // Resume
                m_firstLoadAfterPause[(int)StoredGramType.Spectrogram] = false;
                m_firstLoadAfterPause[(int)StoredGramType.Powergram] = false;

                // Override any playback or initiate scans that were in progress
                m_playbackScansDetermined[(int)StoredGramType.Spectrogram] = false;
                m_playbackScansDetermined[(int)StoredGramType.Powergram] = false;

                // Offset the next start to reflect the scans saved earlier for the spectrogram
                m_acq.SpectrogramOffset = (uint)m_results.StoredGrams[(int)StoredGramType.Spectrogram].PausedIndex;
                m_acq.PowerVsTimeOffset = (uint)m_results.StoredGrams[(int)StoredGramType.Powergram].PausedIndex;

                if (m_acq.AuxiliaryRealTimeSA != null && _useWBDIFDuplex == true)
                {
                    m_acq.AuxiliaryRealTimeSA.SpectrogramOffset = (uint)m_results.StoredGrams[(int)StoredGramType.Spectrogram].PausedIndex;
                    m_acq.AuxiliaryRealTimeSA.PowerVsTimeOffset = (uint)m_results.StoredGrams[(int)StoredGramType.Powergram].PausedIndex;
                }

                // Use m_acqCount - m_results.Histogram.ResultCounter to get exact number left
                if (m_acqCount > 0)
                {
                    m_acq.HistogramCount = ((m_config.AcquisitionCount - (int)m_results.Histogram.ResultCounter) < 0) ?
                        m_config.AcquisitionCount : m_config.AcquisitionCount - (int)m_results.Histogram.ResultCounter;
                }

                m_running = true;
                m_abort = false;

                // Reset to the last known index before the break
                m_results.StoredGrams[(int)StoredGramType.Spectrogram].LastSpectroAdded = -1;
                m_results.StoredGrams[(int)StoredGramType.Powergram].LastSpectroAdded = -1;
                m_traceMerge.Reset();
                m_densityMerge.Reset();
                SetWaitingFlags();
                
                LaunchAcq();
            }

            m_abortInterlock.WaitOne();
            return playbackEnabled;
        }

        /// <summary>
        /// Handles the oldest queued work item under the sync root and dequeues it on every path,
        /// including exceptions. During an abort only a Complete item is reported. Simulation makes
        /// one fake result per tick. ProcessData publishes the merged data, and Complete advances
        /// the chunk or ends the sweep.
        /// </summary>
        public void ProcessingTick()
        {
            try
            {
                lock (m_syncRoot)
                {
                    ProcessingQueue.WorkItem whatToDo = m_pendingTicks.Peek();
                    if (whatToDo == ProcessingQueue.WorkItem.Nothing)
                    {
                        return;
                    }

                    // After an abort, data items are dropped, and Complete still reaches
                    // SignalComplete so the measurement sees the end.
                    if (m_abort)
                    {
                        if (whatToDo == ProcessingQueue.WorkItem.Complete)
                            SignalComplete();
                        m_pendingTicks.Complete();
                        return;
                    }

                    if (m_simulating)
                    {
                        System.Threading.Thread.Sleep(Convert.ToInt32(_acqTime));
                        m_rtsaSim.Simulate(m_config, null);
                        if (m_rtsaSim.DoHist)
                        {
                            m_densityMerge.SimpleMerge(m_rtsaSim.SimBitmap, 0, m_config.DataAmount,
                                m_rtsaSim.AccumAmount,
                                256, m_config.Persistence, (float)m_updateClock.Elapsed.TotalSeconds);
                        }

                        m_results.ResultCounter++;

                        if (IsDoSpectrumOn() == true)
                        {
                            m_results.RealTimeSpectrum.ResultCounter++;
                        }
                        if (m_config.DoHistogram == true)
                        {
                            m_results.Histogram.ResultCounter++;
                        }
                        if (m_config.DoSpectrogram == true)
                        {
                            m_results.Spectrogram.ResultCounter++;
                        }
                        if (m_config.DoPowergram == true)
                        {
                            m_results.Powergram.ResultCounter++;
                        }
                        if (m_config.DoRtPvt == true)
                        {
                            m_results.RealTimePvT.ResultCounter++;
                        }

                        m_results.IncrementEdition();
                        for (int i = 0; i < m_traces.Length; i++)
                        {
                            m_traces[i].NumValidPoints = 0;
                        }
                        m_updateClock.Restart();
                        SignalStreamMarkBit(m_results.StreamingMarks);
                        SignalNewData();

                        // A finite simulation ends itself through an unreported abort and a
                        // completion signal; otherwise it queues the next fake result.
                        if (m_results.ResultCounter >= m_acqCount && !m_continuous)
                        {
                            AbortInternal(false);
                            SignalComplete();
                        }
                        else
                        {
                            SignalRequestProcessing(ProcessingQueue.WorkItem.ProcessData);
                        }

                        m_pendingTicks.Complete();
                        return;
                    }

                    if (whatToDo == ProcessingQueue.WorkItem.ProcessData)
                    {
                        m_results.IncrementEdition();

                        bool finishedSweep = false;
                        if (m_sweepSpec.MultiChunk)
                        {
                            // A multi-chunk sweep ends when the last trace point has been updated
                            // and Edition is a multiple of the updates per sweep. With 2 updates
                            // per chunk and 3 chunks, that is every 6th edition.
                            if (m_traceMerge.UpdatedEnd + 1 == m_config.DataAmount
                                && m_results.Edition % (m_sweepSpec.UpdatesPerChunk * m_sweepSpec.NumChunks) == 0)
                            {
                                finishedSweep = true;
                            }
                            for (int i = 0; i < m_traces.Length; i++)
                            {
                                m_traces[i].NumValidPoints = m_traceChangeStart;
                            }
                        }
                        else
                        {
                            if (m_results.Edition % (m_sweepSpec.UpdatesPerChunk * m_sweepSpec.NumChunks) == 0)
                            {
                                finishedSweep = true;
                            }
                            for (int i = 0; i < m_traces.Length; i++)
                            {
                                m_traces[i].NumValidPoints = m_traceChangeStart;
                            }
                        }

                        // Update the result counting
                        UpdateResultCounter(finishedSweep);

                        SignalNewData();

                        // A finished sweep clears both merges, so the next sweep starts from empty
                        // data.
                        if (finishedSweep == true)
                        {
                            m_densityMerge.Reset();
                            m_traceMerge.Reset();
                        }
                        m_updateClock.Restart();
                    }
                    else if (whatToDo == ProcessingQueue.WorkItem.Complete)
                    {
                        // Continuous sweeps wrap back to chunk 0. In single mode the chunk index
                        // passes NumChunks and the sweep completes.
                        m_curChunk++;
                        if (m_curChunk >= m_sweepSpec.NumChunks && m_continuous)
                        {
                            m_curChunk = 0;
                            m_traceMerge.Reset();
                            m_densityMerge.Reset();
                        }

                        if (m_sweepSpec.MultiChunk)
                        {
                            if (m_curChunk < m_sweepSpec.NumChunks)
                            {
                                ApplyToAcq(m_config, m_sweepSpec, m_acq, m_curChunk, m_platformConfig, m_tech);
                                LaunchAcq();
                            }
                            else
                            {
                                SignalComplete();
                            }
                        }
                        else
                        {
                            SignalComplete();
                        }
                    }
                    else
                    {
                        throw new ApplicationException("ProcTick: Unexpected value for Workitem: " + whatToDo);
                    }

                    m_pendingTicks.Complete();
                }
            }
            catch
            {
                m_pendingTicks.Complete();
                throw;
            }
        }

        /// <summary>
        /// Sets valid point counts after the base processing. Trace 0 is full in simple or
        /// simulated mode and otherwise reaches the last merged point. Time-domain traces that are
        /// still empty get the time-domain point count.
        /// </summary>
        public override void ProcessRawData()
        {
            base.ProcessRawData();
            lock (m_syncRoot)
            {
                if (m_simulating || m_simpleTransform)
                {
                    m_traces[0].NumValidPoints = m_config.DataAmount;
                }
                else
                {
                    m_traces[0].NumValidPoints = m_traceMerge.UpdatedEnd + 1;
                }

                if (m_config.SimultaneousTraces <= 1)
                {
                    return;
                }
                if (m_traces[1].ForceTimeDomain && m_traces[1].NumValidPoints == 0)
                {
                    m_traces[1].NumValidPoints = m_config.DataAmountTimeDomain;
                }
                if (m_traces.Length > 3 && m_traces[3].ForceTimeDomain && m_traces[3].NumValidPoints == 0)
                {
                    m_traces[3].NumValidPoints = m_config.DataAmountTimeDomain;
                }

                if (m_config.SimultaneousTraces <= 2)
                {
                    return;
                }
                m_traces[2].NumValidPoints = m_config.DataAmount;
            }
        }

        /// <summary>
        /// Waits up to ten seconds for the work queue to drain and asserts in debug builds on
        /// timeout.
        /// </summary>
        public override void WaitForIdle()
        {
            bool didNotTimeOut = m_pendingTicks.WaitForIdle(10000);
            AssertUtil.DebugAssert("Waiting for Idle", didNotTimeOut, "", "", null);
        }
        #endregion

        #region ISpectrogramControl members

        /// <summary>
        /// Pause the acquisition, setup the scans for playback using the offsets, initiate playback
        /// </summary>
        /// <param name="startOffset"></param>
        /// <param name="stopOffset"></param>
        /// <returns>bool true if the configuration and pause are successful</returns>
        public long SetDataOffset(long startOffset, long stopOffset, StoredGramType storageType)
        {
            // Returns the scan count from ConfigurePlayback, or -1 when no playback is possible.
            long scanCount = ConfigurePlayback(startOffset, stopOffset, false, storageType);
            return scanCount;
        }

        /// <summary>
        /// Pause the acquisition, setup the scans for playback using the single offsets, initiate playback
        /// </summary>
        /// <param name="offset"></param>
        /// <returns>bool true if the configuration and pause are successful</returns>
        public long SetSingleDataOffset(long offset, StoredGramType storageType)
        {
            long scanCount = ConfigurePlayback(offset, offset, true, storageType);
            return scanCount;
        }

        /// <summary>
        /// Prepare for and Set Playback when Requested By UI
        /// </summary>
        /// <param name="startOffset"></param>
        /// <param name="stopOffset"></param>
        /// <param name="singleUpdate"></param>
        /// <returns></returns>
        protected long ConfigurePlayback(long startOffset, long stopOffset, bool singleUpdate, StoredGramType storageType)
        {
            long returnNumber = -1;
            _storageType = storageType;

            if (m_debug.TraceVerbose)
            {
                Trace.WriteLine("ConfigurePlayback");
            }

            lock (m_playbackLock)
            {
                if (m_playbackOn == false)
                {
                    // Keep the scans accessed the same if we were previously forced to do a single update
                    m_startOffset = (startOffset < 0) ? 0 : startOffset;
                    m_stopOffset = (stopOffset < m_startOffset) ? m_stopOffset - m_startOffset : stopOffset;
                    m_singleUpdateOffset = m_startOffset;
                }

                if ((m_acq.ActiveResults.HasFlag(ActiveResults.Spectrogram)
                    || (m_acq.AuxiliaryRealTimeSA != null && m_acq.AuxiliaryRealTimeSA.ActiveResults.HasFlag(ActiveResults.Spectrogram))) 
                    && m_config.DoSpectrogram
                    || (m_acq.ActiveResults.HasFlag(ActiveResults.PowerVsTime) 
                    || (m_acq.AuxiliaryRealTimeSA != null && m_acq.AuxiliaryRealTimeSA.ActiveResults.HasFlag(ActiveResults.PowerVsTime)))
                    && m_config.DoPowergram) 
                {
                    returnNumber = (m_stopOffset - m_startOffset + 1);// Adjust for slice indexing
                }

                if (returnNumber < 1)
                {
                    returnNumber = -1;
                }
                else
                {
                    m_playbackAccumulator = 0;
                    m_playbackOn = true;
                    m_singlePlayback = singleUpdate;
                }
            }

            if (returnNumber > -1)
            {
                SignalPlaybackStarting();
            }

            if (m_debug.TraceVerbose)
            {
                Trace.WriteLine("ConfigurePlayback - StartOffset: " + m_startOffset.ToString() 
                    + " StopOffset: " + m_stopOffset.ToString(), m_name);
            }
            return returnNumber;
        }

        /// <summary>
        /// Request the RTSA data from the instrument using the spectrogram buffer
        /// </summary>
        /// <param name="startOffset"></param>
        /// <param name="stopOffset"></param>
        /// <returns></returns>
        public long RequestPlaybackData(StoredGramType storageType, long startOffset, long stopOffset, bool returnNextStopOffset)
        {
            m_abortInterlock.WaitOne();

            if (m_debug.TraceVerbose)
            {
                Trace.WriteLine("RequestPlaybackData - StartOffset:" + startOffset + " StopOffset:" + stopOffset, m_name);
            }

            // Uses the larger of the two bounds as the newest scan, so a max below the min does
            // not invert the range.
            long hwMax = m_results.StoredGrams[(int)storageType].SpectroHwMax > m_results.StoredGrams[(int)storageType].SpectroHwMin ? 
                (m_results.StoredGrams[(int)storageType].SpectroHwMax) : (m_results.StoredGrams[(int)storageType].SpectroHwMin);
            long hwMin = m_results.StoredGrams[(int)storageType].SpectroHwMin;
            long startFromHwMax = hwMax - startOffset;
            long stopFromHwMax = hwMax - stopOffset;
            long localStopOffset = hwMax < startFromHwMax ? hwMax : startFromHwMax;
            long localStartOffset = hwMin > stopFromHwMax ? hwMin : stopFromHwMax;

            long scanAmount = localStopOffset >= localStartOffset ? ((localStopOffset - localStartOffset) + 1) : 0; // use generic buffer  result set
            long arrayAmount = localStartOffset;
            m_playbackRequested = Math.Min(m_results.StoredGrams[(int)storageType].MaxScans, scanAmount);

            if (!returnNextStopOffset)
            {
                arrayAmount = m_playbackRequested > 0 ? (localStopOffset - (m_playbackRequested - 1)) : 0;
            }

            long longestLabel = -1;

            // A window outside the hardware range, or reversed, gives -1 and ends the playback
            // loop, though the fetch below is still sent.
            if (arrayAmount < hwMin || arrayAmount > hwMax
                || localStopOffset < hwMin
                || localStopOffset > hwMax
                || localStopOffset < arrayAmount)
            {
                longestLabel = -1;
            }
            else if (returnNextStopOffset)
            {
                // Request the next scans
                long nextStop = arrayAmount + m_playbackRequested;
                if (nextStop > localStopOffset)
                {
                    longestLabel = -1;
                }
                else
                {
                    longestLabel = ((scanAmount - m_playbackRequested) - 1) + startOffset;
                }
            }
            else
            {
                // Request the prior scans
                if (scanAmount == m_playbackRequested)
                {
                    longestLabel = -1;
                }
                else
                {
                    longestLabel = startOffset + m_playbackRequested;
                }
            }

            // Clears every stored gram before the fetch, so the response fills them from the
            // start.
            for (int i = 0; i < m_results.StoredGrams.Length; i++)
            {
                m_results.StoredGrams[i].Reset(-1);
            }

            RtsaSpectrogram specHistory = m_results.StoredGrams[(int)storageType];
            double[] data;
            int dataOffset;
            long[] times;
            int timesOffset;
            specHistory.GetRawBufferAccess(out data, out dataOffset, out times, out timesOffset);

            // Check for temp buffer resize
            if (m_specTempBuf == null)
            {
                m_specTempBuf = new double[m_results.StoredGrams[(int)storageType].MaxScans * m_results.StoredGrams[(int)storageType].MaxWidth];
                m_specTempTimesBuf = new ulong[m_results.StoredGrams[(int)storageType].MaxScans];
            }
            m_spectrogramPlayback.SliceData = m_specTempBuf;
            m_spectrogramPlayback.SliceTimes = m_specTempTimesBuf;

            bool useAuxDif = UseAuxDif(storageType);
            // Set physics client side buffer        
            m_clientBuf.ClientBuffer = m_spectrogramPlayback;
            m_clientBuf.ClientBufferOffset = 0;
            m_clientBuf.DataLength = m_playbackRequested;
            // The scan index travels in the client buffer's DataOffset, while the request offset
            // stays 0.
            m_clientBuf.DataOffset = arrayAmount;
            m_clientBuf.Channel = (int)storageType;
            m_clientBuf.CaptureID = useAuxDif ? m_acq.AuxiliaryRealTimeSA.CaptureID : m_acq.CaptureID;

            // Set physics playback the buffer
            m_dataMarshal.ClearBuffers();
            m_dataMarshal.AddBuffer(m_clientBuf);

            // Setup for physics
            m_playback.ResourceHandle = m_acq.ResourceHandle;
            m_playback.DataFormat = DataFormatEnum.DoublePrecision;
            m_playback.Operation = OperationEnum.GetHistory;
            m_playback.Offset = 0;              // Index of scan
            m_playback.Length = m_playbackRequested;               // Number of scans
            m_playback.DataMarshallingObject = m_dataMarshal;
            m_playback.RequestID = m_playbackSpectroID;
            m_playback.Channel = (int)storageType;

            // Completes in PhysicsPlaybackData, which recognises this fetch by
            // m_playbackSpectroID.
            m_playback.Process();

            return longestLabel;
        }

        /// <summary>
        /// Powergram history comes from the auxiliary capture only when duplex is active and the
        /// auxiliary setup is attached.
        /// </summary>
        protected virtual bool UseAuxDif(StoredGramType storageType)
        {
            return storageType == StoredGramType.Powergram && _useWBDIFDuplex && this.m_acq.AuxiliaryRealTimeSA != null;
        }

        /// <summary>
        /// Asks physics which scan ranges exist for the type. The answer arrives in
        /// PhysicsPlaybackData under m_playbackSizeID and sets the hardware min and max.
        /// </summary>
        public void DetermineCurrentScans(StoredGramType storageType)
        {
            if (m_debug.TraceVerbose)
            {
                Trace.WriteLine("DetermineCurrentScans");
            }

            // Setup physics SizeInfo request
            m_playback.ResourceHandle = m_acq.ResourceHandle;
            m_playback.DataFormat = DataFormatEnum.Int32;       // FW Use the format for ranges, faster results
            m_playback.Operation = OperationEnum.GetRanges;
            m_playback.CaptureID = UseAuxDif(storageType) ? m_acq.AuxiliaryRealTimeSA.CaptureID : m_acq.CaptureID;

            // Submit the Physics Request
            m_playback.RequestID = m_playbackSizeID;
            m_playback.Process();
        }

        /// <summary>
        /// Each call takes one playback step. The first queries ranges; while stopped with both
        /// offsets valid, it fetches history; once an offset is -1, it hands over the accumulated
        /// scans and signals completion. While running it does nothing more, and every call
        /// dequeues one work item.
        /// </summary>
        public override void ExecutePlayback()
        {
            Trace.WriteLineIf(m_debug.TraceInfo, "ExecutePlayback", m_name);

            bool rsltAcquired = true;
            m_playbackInProgress = true;
            try
            {
                // Determine if this is one of the first playbacks after a pause
                if (m_playbackScansDetermined[(int)_storageType] == false)
                {
                    // A single-offset playback never uses the forward first load, even right after
                    // a pause.
                    m_firstLoadAfterPause[(int)_storageType] = (!m_singlePlayback) && m_firstLoadAfterPause[(int)_storageType];

                    DetermineCurrentScans(_storageType);
                    rsltAcquired = false;
                }

                if (!m_running && rsltAcquired)
                {
                    // Check for immediate playback
                    if (m_stopOffset > -1 && m_startOffset > -1)
                    {
                        if (m_firstLoadAfterPause[(int)_storageType])
                        {
                            // Forward loading replaces the stop offset with the next label, and
                            // backward loading replaces the start offset.
                            m_stopOffset = RequestPlaybackData(_storageType, m_startOffset, m_stopOffset, true);
                        }
                        else
                        {
                            m_startOffset = RequestPlaybackData(_storageType, m_startOffset, m_stopOffset, false);
                        }
                        rsltAcquired = false;
                    }
                }

                if (!m_running && rsltAcquired)
                {
                    m_firstLoadAfterPause[(int)_storageType] = false;

                    if (m_singlePlayback == false)
                    {
                        // Add the valid slots for the trace
                        m_traces[(int)_storageType].AddDataToRead((int)m_playbackAccumulator);
                    }

                    m_playbackInProgress = false;
                    SignalPlaybackComplete(true, _storageType);
                }
            }
            finally
            {
                m_pendingTicks.Complete();
            }
        }

        /// <summary>
        /// Base activation first, then acquire or release the SpectralEstimation locks.
        /// </summary>
        public override void Active(bool goingActive)
        {
            base.Active(goingActive);
            HandlePhysicsLocks(goingActive, this.m_physicsResourceLockProvider, this.m_rtsaResourceList, m_debugRtsa, this.m_name);
        }

        /// <summary>
        /// Handle the activation/deactivation of the physics locks for wbbuffer
        /// </summary>
        /// <param name="goingActive"></param>
        /// <param name="lockProvider"></param>
        /// <param name="resourceList"></param>
        /// <param name="debug"></param>
        internal static void HandlePhysicsLocks(bool goingActive, Agilent.SA.InstInterfaces.IPhysicsResourceLockProvider lockProvider, List<Enum> resourceList, TraceSwitch debug, string name)
        {
            if (goingActive)
            {
                // Add physics resources
                bool rtnVal = lockProvider.AcquireSystemResourceLocks(resourceList, true);

                if (rtnVal == false)
                {
                    AssertUtil.DebugAssert("WBBuffer acquire", false, "", "", null);
                    Trace.WriteLineIf(debug.TraceError, "WBBuffer acquire request failed", name);
                    return;
                }
                Guid tempGuid = lockProvider.GetSystemResourceLockGuid(resourceList, true);

                Trace.WriteLineIf(debug.TraceInfo, "WBBuffer acquire succeeded, GUID= " + tempGuid, name);
            }
            else
            {
                bool rtnVal = lockProvider.ReleaseFromSystemResourceLocks(resourceList, true);

                if (rtnVal == false)
                {
                    AssertUtil.DebugAssert("WBBuffer release", false, "", "", null);
                    Trace.WriteLineIf(debug.TraceError, "WBBuffer release request failed", name);
                    return;
                }
                Trace.WriteLineIf(debug.TraceInfo, "WBBuffer release succeeded", name);
            }
        }
        #endregion

        #region Diag
        public void DIAGStore(string fileName)
        {
            m_results.Store(fileName);
        }

        /// <summary>
        /// Loads results from a file, bumps the edition and clears valid points, so displays redraw
        /// from the loaded data.
        /// </summary>
        public void DIAGLoad(string fileName)
        {
            m_results.Load(fileName);
            m_results.IncrementEdition();

            for (int i = 0; i < m_config.SimultaneousTraces; i++)
            {
                m_traces[i].NumValidPoints = 0;
            }
            SignalNewData();
        }
        #endregion

        #region Physics events

        public override double StreamingScaleFactor
        {
            get { return m_streamingScale; }
        }

        /// <summary>
        /// Pairs each completed abort with the oldest queued confirm flag, and treats an empty
        /// queue as a confirmed abort. The interlock opens only after the last pending abort is
        /// answered.
        /// </summary>
        private void PhysicsAbortComplete(object sender, object e)
        {
            if (m_debug.TraceInfo)
            {
                Agilent.Physics.PhysicsResultEventArgs evArgs = (Agilent.Physics.PhysicsResultEventArgs)e;
                Trace.WriteLine("AbortComplete, ID=" + evArgs.RequestID, m_name);
            }
            m_running = false;
            bool doConfirm;
            try
            {
                doConfirm = m_confirmAbort.Dequeue();
            }
            catch (InvalidOperationException)
            {
                doConfirm = true;
            }

            if (doConfirm)
            {
                SignalAborted();
            }
            else
            {
                Trace.WriteLineIf(m_debug.TraceVerbose, "\t(Not reported to Meas)", m_name);
            }

            if (m_confirmAbort.Count == 0)
            {
                m_abortInterlock.Set();
            }
        }

        private void PhysicsBaseComplete(object sender, object e)
        {
            Trace.WriteLineIf(m_debug.TraceVerbose, "BaseComplete", m_name);
        }

        /// <summary>
        /// Clears the histogram flag before any early return, so a dropped or auxiliary event still
        /// lets processing go ahead. Mark bits and errors are recorded while paused, but the merge
        /// is skipped. The merge writes in place except on the last update of an acquisition.
        /// </summary>
        private void PhysicsNewDensityData(object sender, object args)
        {
            if (m_debug.TraceVerbose)
            {
                Trace.WriteLine("NewDensityData", m_name);
            }
            lock (m_syncRoot)
            {
                m_waitingForHistogram = false;

                NewPersistenceDataEventArgs dataArgs = args as NewPersistenceDataEventArgs;
                if (dataArgs == null || m_abort == true)
                {
                    return;
                }

                if (dataArgs.IsAuxiliaryData)
                {
                    return;
                }
                if (dataArgs.ResultInformation.Length > 0)
                {
                    SignalAcquisitionError(dataArgs.ResultInformation);
                }
                if (dataArgs.ADCOverRange)
                {
                    SignalOverload();
                }
                ShadowStreamBits(dataArgs);

                if (m_paused)
                {
                    return;
                }

                // With 4 updates per acquisition, Edition 7 gives 7 % 4 = 3, which is the last
                // update; Editions 4 to 6 merge in place.
                bool finishedAcquisition = (Convert.ToInt32(m_results.Edition % m_updatesPerAcq) == (m_updatesPerAcq - 1));
                // Bug 29856 - Write all the data each time, call in place when it's not the last incremental update
                m_densityMerge.Merge(dataArgs.Histogram, dataArgs.HistogramOffset, dataArgs.FrequencyBins,
                    dataArgs.FFTCount, dataArgs.AmplitudeBins, m_config.Persistence, (float)m_updateClock.Elapsed.TotalSeconds, !finishedAcquisition);
                
                UpdateFftCount(dataArgs.FFTCount);
                SignalProcessingIfNeeded();
            }
        }

        /// <summary>
        /// Keeps a running mean over histogram results. With 3 results, a mean of 100 and a new
        /// count of 120, c is 4 and the mean becomes 105.
        /// </summary>
        private void UpdateFftCount(int count)
        {
            m_results.FftCount = count;
            if (m_results.Histogram.ResultCounter == 0)
            {
                m_averageFftCount = m_results.FftCount;
            }
            else
            {
                float c = m_results.Histogram.ResultCounter + 1;
                m_averageFftCount = (((c - 1) * m_averageFftCount) + m_results.FftCount) / c;
            }
        }

        /// <summary>
        /// First drains queued work items, so the previous update is published before new spectrum
        /// data changes the trace. Then it merges the detector trace into trace 2 when the
        /// spectrogram is active, and into trace 0 otherwise.
        /// </summary>
        private void PhysicsSpectrumData(object sender, object args)
        {
            if (m_debug.TraceVerbose)
            {
                Trace.WriteLine("NewSpectrumData", m_name);
            }
            while (m_pendingTicks.Count() > 0)
            {
                lock (m_syncRoot)
                {
                    ProcessingTick();
                }
            }
            
            NewSpectrumDataEventArgs dataArgs = args as NewSpectrumDataEventArgs;

            if (dataArgs == null || dataArgs.IsAuxiliaryData)
            {
                return;
            }

            lock (m_results.Syncroot)
            {
                m_waitingForSpectrum = false;
                if (m_abort)
                {
                    return;
                }

                if (m_paused)
                {
                    return;
                }
                if (dataArgs.ResultInformation.Length > 0)
                {
                    SignalAcquisitionError(dataArgs.ResultInformation);
                }

                if (dataArgs.ADCOverRange)
                {
                    SignalOverload();
                }

                ShadowStreamBits(dataArgs);
                double[] src;
                int srcOffset;
                GetDataOffsets(dataArgs, out src, out srcOffset);

                AssertUtil.DebugAssert("No data in rtspectrum event", src != null);
                if (src == null)
                {
                    return;
                }

                bool hasSpectrogram = (m_acq.ActiveResults.HasFlag(ActiveResults.Spectrogram) && m_config.DoSpectrogram);
                // Trace 2 receives the spectrum when the spectrogram is active, and trace 0
                // otherwise.
                int index = (hasSpectrogram) ? 2 : 0;

                if (m_simpleTransform)
                {
                    m_traceChangeStart = 0;
                    m_traceMerge.Merge(src, srcOffset, dataArgs.FrequencyBins, 0, m_traceAccum);

                    CopyToStandardTrace(0, m_traceMerge.Trace, index, false, 0, m_config.DataAmount);
                }
                else
                {
                    bool finishedAcquisition = (Convert.ToInt32(m_results.Edition % m_updatesPerAcq) == (m_updatesPerAcq - 1));
                    // The first update of each acquisition starts a new merge, and later updates
                    // add to it in place. The change start moves only after the last update.
                    bool inPlace = (Convert.ToInt32(m_results.Edition % m_updatesPerAcq) != 0);

                    m_traceMerge.Merge(src, srcOffset, dataArgs.FrequencyBins, m_traceChangeStart, inPlace);

                    CopyToStandardTrace(0, m_traceMerge.Trace, index, false, m_traceMerge.UpdatedStart,
                        m_traceMerge.UpdatedEnd - m_traceMerge.UpdatedStart + 1);

                    if (finishedAcquisition)
                    {
                        m_traceChangeStart = m_traceMerge.UpdatedEnd + 1;
                        // With DataAmount 1001, an UpdatedEnd of 1000 moves the start to 1001,
                        // which wraps it to 0.
                        if (m_traceChangeStart >= m_config.DataAmount)
                        {
                            m_traceChangeStart = 0;
                        }
                    }
                }
                m_traceAccum = true;
                if (m_config.DoRtSpectrogram && m_traces.Length > 2)
                {
                    m_traces[2].PrepareHistoricalData(false, false);
                    m_traces[2].UpdateHistoricalData(false);
                }
                // Set the averaging counts of this IQ acq if rt spectrum is used, otherwise use hist counts
                if (m_acq.ActiveResults.HasFlag(ActiveResults.PersistenceSpace) == false)
                {
                    this.UpdateFftCount(dataArgs.AccumulatedCounts);
                }

                SignalProcessingIfNeeded();
            }
        }

        /// <summary>
        /// Keep the streaming scale factor
        /// reported by physics.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="objArg">The object argument.</param>
        private void PhysicsStreamingEvent(object sender, object objArg)
        {
            Agilent.SAPhysics.RealTimeSA.StreamingEventArgs args = objArg as Agilent.SAPhysics.RealTimeSA.StreamingEventArgs;
            if (args == null)
            {
                return;
            }
            m_streamingScale = args.VoltsPerCount;
        }

        /// <summary>
        /// Copies a block into a trace's Y array and adds the external gain back, since
        /// ExternalAtten is the negated gain; 10 dB of gain adds 10. Time-domain copies always use
        /// the time-domain point count. The destination range is destX to destX plus the count.
        /// </summary>
        private void CopyToStandardTrace(int srcOffset, double[] srcData,
            int index, bool isTimeDomain, int destX = 0, int dataAmount = -1)
        {
            double[] dest = m_traces[index].Y;

            if (dataAmount == -1)
            {
                dataAmount = m_config.DataAmount;
            }

            if (isTimeDomain)
            {
                dataAmount = m_config.DataAmountTimeDomain;
                m_traces[index].ForceTimeDomain = true; // Set to Time domain explicitly
            }

            // negate Ext attenuation
            double adjust = -m_acq.ExternalAtten;

            int max = destX + dataAmount;

            Parallel.For(destX, max, b => dest[b] = srcData[b + srcOffset] + adjust);
        }

        /// <summary>
        /// Scales the raw time by 1e-7 before storing, so 25,000,000 becomes 2.5.
        /// </summary>
        private void CopyToTraceStorage(int srcOffset, double[] srcData, int sizeOfData, int index,
            long time, int timeIndex, bool publishUpdate, bool inPlace)
        {
            // Convert the static time to double
            double convertedTime = Convert.ToDouble(time) / Convert.ToDouble((long)10000000);
            m_traces[index].StoreNextTraceToStorage(srcOffset, srcData, sizeOfData, convertedTime, timeIndex, true, publishUpdate, inPlace, m_singlePlayback);
        }

        /// <summary>
        /// Picks the trace and offset for the active detector, and throws for any other mode. When
        /// more bins arrive than were configured, it skips half the surplus: 1001 bins against 801
        /// configured start 100 bins in.
        /// </summary>
        private void GetDataOffsets(NewSpectrumDataEventArgs data, out double[] srcData, out int srcOffset)
        {
            switch (m_acq.DetectorMode)
            {
                case DetectorMode.Average:
                    srcOffset = data.AverageDetectorOffset;
                    srcData = data.AverageDetectorTrace;
                    break;
                case DetectorMode.Peak:
                    srcOffset = data.PeakDetectorOffset;
                    srcData = data.PeakDetectorTrace;
                    break;
                case DetectorMode.Pit:
                    srcOffset = data.PitDetectorOffset;
                    srcData = data.PitDetectorTrace;
                    break;
                case DetectorMode.Sample:
                    srcOffset = data.SampleDetectorOffset;
                    srcData = data.SampleDetectorTrace;
                    break;
                default:
                    throw new ArgumentException("m_acq.DetectorMode");
            }

            //Bug fix 23556.  Hardware can generate 225 points per scan when configured to generate 74.
            //This was not a problem in ibase since kernel did all the selecting of the scan
            if (data.FrequencyBins > m_acq.HistogramFrequencyBins)
            {
                srcOffset += (data.FrequencyBins - m_acq.HistogramFrequencyBins) / 2;
            }
        }

        /// <summary>
        /// The args are passed by ref because GetGramData writes the next scan number and line
        /// count into them. Auxiliary spectrogram data is ignored, and processing is queued unless
        /// paused.
        /// </summary>
        private void PhysicsSpectrogramData(object sender, ref object args)
        {
            m_waitingForSpectrogram = false;

            SpectrogramScanArgs ea = (SpectrogramScanArgs)_scanArgs[(int)StoredGramType.Spectrogram];
            ea.DataArgs = (NewSpectrogramDataEventArgs)args;

            if (ea.IsAuxiliaryData)
            {
                return;
            }
            int result = GetGramData(ea, StoredGramType.Spectrogram);

            if (result == 0)
            {
                SignalProcessingIfNeeded();
            }
        }

        /// <summary>
        /// In duplex only auxiliary powergram data is used. Without duplex, events are used whether
        /// or not they are auxiliary.
        /// </summary>
        private void PhysicsPowergramData(object sender, ref object args)
        {
            m_waitingForPvt = false;

            PowergramScanArgs ea = (PowergramScanArgs)_scanArgs[(int)StoredGramType.Powergram];
            ea.DataArgs = (NewPowerVsTimeDataEventArgs)args;

            if (!ea.IsAuxiliaryData && _useWBDIFDuplex)
            {
                return;
            }
            int result = GetGramData(ea, StoredGramType.Powergram);

            if (result == 0)
            {
                SignalProcessingIfNeeded();
            }
        }

        /// <summary>
        /// Stores newly delivered scans and tells physics which scans to send next. It returns 1
        /// only when paused, so the caller skips queuing; every other path returns 0.
        /// </summary>
        private int GetGramData(IScanArgs data, StoredGramType gramType)
        {
            if (data == null || m_abort == true)
            {
                return 0;
            }

            if (data.ADCOverRange)
            {
                SignalOverload();
            }

            ShadowStreamBits(data.DataMarkBitEventArgs);

            if (m_debug.TraceVerbose)
            {
                Trace.WriteLine("SgramData: NumberOfScanLines=" + data.NumberOfScanLines
                    + " ScanNumber=" + data.ScanNumber
                    + " MinScan=" + data.MinScanNumber
                    + " MaxScan=" + data.MaxScanNumber,
                    m_name);
            }

            if (data.ScanNumber > data.MaxScanNumber)
            {
                Trace.WriteLineIf(m_debug.TraceError, "Physics indexes are invalid, bailing", m_name);
                return 0;
            }

            lock (m_syncRoot)
            {
                if (m_paused)
                {
                    return 1;
                }

                // New live gram data ends any single-offset playback state.
                m_singlePlayback = false;
                if (!m_continuous && m_acqCount <= 0)
                {
                    return 0;
                }

                if (data.ResultInformation.Length > 0)
                {
                    SignalAcquisitionError(data.ResultInformation);
                }

                long maxScanNum = data.MaxScanNumber;
                int gramStorageDepth = m_traces[(int)gramType].StorageDepth - 1;
                // The first scan that fits in storage. With 1000 acquisitions and a depth of 301,
                // it is scan 700.
                long firstStorageSlice = Math.Max(m_acqCount - gramStorageDepth, 0);
                int slicesPerUpdate = m_slicesPerUpdate;
                if (data.ScanNumber >= data.MinScanNumber)
                {
                    // Maximum # of scans to update = # scans in acquisition minus 1
                    if (m_acqCount > 0)
                    {
                        maxScanNum = Math.Min(maxScanNum, m_acqCount - 1);
                    }

                    // We should always see (update count) new scans. If, for some reason, the
                    // difference between Max Scan Num and last scan added is less than the update
                    // count, then there's something wrong in hardware/physics.
                    // If MaxScanNum < m_results.StoredGrams[(int)m_storageType].LastSpectroAdded, then there must be
                    // problems in physics.
                    long diff = maxScanNum - m_results.StoredGrams[(int)gramType].LastSpectroAdded;
                    bool brokenHeuristics = diff > m_limitTraceStorageUpdate;

                    // Limit the scans to update in case the UI, and thus playback, falls behind
                    long dataAmount = m_continuous ? m_limitTraceStorageUpdate : m_acqCount - m_results.StoredGrams[(int)gramType].ResultCounter;

                    // Note that there would be discontinuity in the spectrogram because some scan lines are discarded for UI/ playback.
                    long updatedLines = Math.Min(Math.Min(dataAmount, data.NumberOfScanLines), (data.ScanNumber + data.NumberOfScanLines - m_results.StoredGrams[(int)gramType].LastSpectroAdded));
                    updatedLines = Math.Max(0, updatedLines);
                    long newScanNum;
                    long numberOfScanLines;
                    long scanNum = data.ScanNumber;

                    // Stop processing the data because we acquired everything already
                    if (dataAmount <= 0)
                    {
                        return 0;
                    }
                    m_results.StoredGrams[(int)gramType].AddScans(data.Data, data.DataOffset, data.SliceTimes, data.SliceTimeOffset, (int)updatedLines);

                    // Copy the scan data to storage
                    CopyScansToStorage((int)updatedLines, false, false, gramType);

                    m_traces[(int)gramType].AddDataToRead((int)updatedLines);

                    // Bug 24684, possible that HW jumps ahead by a larger number than the sweep amount when under heavy load
                    // e.g. data.updatedLines=171; data.ScanAmount=166;...
                    m_results.StoredGrams[(int)gramType].LastSpectroAdded = scanNum + updatedLines - 1;
                    m_results.StoredGrams[(int)gramType].ResultCounter = (int)m_results.StoredGrams[(int)gramType].LastSpectroAdded + 1;

                    if (m_debug.TraceVerbose)
                    {
                        Trace.WriteLine("\tAdd> Start:" + scanNum + ",Amount:" + updatedLines, m_name);
                        Trace.WriteLine("\tCur> Last:" + m_results.StoredGrams[(int)gramType].LastSpectroAdded 
                            + " RCount:" + m_results.StoredGrams[(int)gramType].ResultCounter,  m_name);
                    }

                    // Optimization: If the data is flowing (not in heuristics), just update the scan
                    // received that has been updated. Otherwise, use the maximum amount of update count
                    if (brokenHeuristics == false)
                    {
                        newScanNum = m_results.StoredGrams[(int)gramType].LastSpectroAdded + 1;
                        numberOfScanLines = slicesPerUpdate;
                        // Ask for the proper slice amount
                        long farthestScan = maxScanNum + m_slicesPerUpdate;
                        numberOfScanLines = Math.Min(numberOfScanLines, farthestScan - m_results.StoredGrams[(int)gramType].LastSpectroAdded);
                        if (!m_continuous)
                        {
                            numberOfScanLines = Math.Min(numberOfScanLines, dataAmount - updatedLines);
                        }
                    }
                    else
                    {
                        // Use the max scan information return from physics
                        long farthestScan = maxScanNum + m_slicesPerUpdate;
                        numberOfScanLines = slicesPerUpdate;
                        newScanNum = farthestScan - numberOfScanLines + 1;

                        // Look to see if the acquisition count and scans returned are relevant for setting data trigger
                        if (!m_continuous && maxScanNum >= firstStorageSlice)
                        {
                            // This Negates the Number scan lines computation above
                            // Boundary check for the end of the scan list, where given ea.MaxScanNumber, fewer scans remain
                            // This changes the scan indexes to include the spectrogram slices to storage information
                            numberOfScanLines = Math.Min((int)slicesPerUpdate, (m_acqCount - m_results.StoredGrams[(int)gramType].ResultCounter));
                            newScanNum = m_results.StoredGrams[(int)gramType].LastSpectroAdded + 1;
                        }

                        // Sanity check for lastAdded being incremented
                        if (m_results.StoredGrams[(int)gramType].LastSpectroAdded >= newScanNum)
                        {
                            newScanNum = m_results.StoredGrams[(int)gramType].LastSpectroAdded + 1;
                        }
                    }
                    
                    numberOfScanLines = Math.Max(numberOfScanLines, 0);

                    if (m_debug.TraceVerbose)
                    {
                        Trace.WriteLine("\tNext> Scan=" + newScanNum + " Number=" + numberOfScanLines, m_name);
                    }            

                    // Copy the requested data to the results buffer for analysis, i.e. pass to
                    // plot the data in display list. Note that rasters need not be broken, unlike traces.
                    m_results.StoredGrams[(int)gramType].ScanNumRequested = newScanNum;
                    m_results.StoredGrams[(int)gramType].ScansRequested = (int)numberOfScanLines;
                    if (numberOfScanLines > 0)
                    {
                        // Forcing the latest scan moves the request up to the newest scan and
                        // widens it to cover the gap.
                        if (m_spectrogramForceLatestScan)
                        {
                            // Bug 25726, always slip the latest scan if we fall behind
                            newScanNum = newScanNum > maxScanNum ? newScanNum : maxScanNum;
                            numberOfScanLines = numberOfScanLines > diff ? numberOfScanLines : diff;
                        }
                        data.setNextScanNumber(newScanNum);
                        data.setNumberOfScanLines((int)numberOfScanLines);
                    }
                }
                else
                {
                    // Cloned from Gemini #81
                    if (!m_continuous && maxScanNum >= firstStorageSlice)
                    {
                        m_results.StoredGrams[(int)gramType].ScanNumRequested = firstStorageSlice;
                    }
                    else
                    {
                        m_results.StoredGrams[(int)gramType].ScanNumRequested = maxScanNum + m_slicesPerUpdate;
                    }

                    m_results.StoredGrams[(int)gramType].ScansRequested = slicesPerUpdate;
                    data.setNextScanNumber(m_results.StoredGrams[(int)gramType].ScanNumRequested);
                    data.setNumberOfScanLines(m_results.StoredGrams[(int)gramType].ScansRequested);
                    m_results.StoredGrams[(int)gramType].LastSpectroAdded = (m_results.StoredGrams[(int)gramType].ScanNumRequested - slicesPerUpdate) >= 0 ?
                        (m_results.StoredGrams[(int)gramType].ScanNumRequested - slicesPerUpdate)
                        : m_results.StoredGrams[(int)gramType].LastSpectroAdded;

                    Trace.WriteLineIf(m_debug.TraceError, "Application input is not keeping up with Physics", m_name);
                }

                // Records the hardware scan range for playback. In single mode the max is clamped
                // to the last acquisition.
                m_results.StoredGrams[(int)gramType].SpectroHwMin = Convert.ToInt32(data.MinScanNumber);
                m_results.StoredGrams[(int)gramType].SpectroHwMax = Convert.ToInt32(Math.Min(maxScanNum,
                    data.MaxScanNumber));
            }
            return 0;
        }

        /// <summary>
        /// Copies scans from a stored gram into its trace storage. Powergram types use the
        /// time-domain size. A fresh copy also writes scan 0 to the live trace and overwrites slot
        /// 0, while an append fills slots after the existing valid ones, or after the single
        /// offset.
        /// </summary>
        private void CopyScansToStorage(int numberOfScans, bool limitScans, bool appendScans, StoredGramType storageType)
        {
            bool isTimeDomain = storageType == StoredGramType.Powergram || storageType == StoredGramType.RtPowergram;
            int sizeOfData = isTimeDomain ? m_config.DataAmountTimeDomain : m_config.DataAmount;
            double[] srcData;
            int srcOffset;
            long time;

            if (numberOfScans > 0)
            {
                int destIndex = 0;
                bool filterByScreen = limitScans;

                // Get the spectrogram scan
                m_results.StoredGrams[(int)storageType].GetScan(0, out srcData, out srcOffset, out time);

                if (appendScans)
                {
                    // Setup to start at the last valid scan +1 in amount
                    destIndex = m_singlePlayback ? (int)m_singleUpdateOffset + 1 : m_traces[(int)storageType].NumLocalValidSlots;
                }
                else
                {
                    CopyToStandardTrace(srcOffset, srcData, (int)storageType, isTimeDomain);
                }

                for (int i = numberOfScans - 1; i >= 0; i--)
                {
                    int slotIndex = appendScans ? destIndex + i : 0;

                    // Get the spectrogram scan
                    m_results.StoredGrams[(int)storageType].GetScan(i, out srcData, out srcOffset, out time);
                    CopyToTraceStorage(srcOffset, srcData, sizeOfData, (int)storageType, time, slotIndex, filterByScreen, appendScans);

                    // The first scan copied sets the gram's first time record and scan 0 sets the
                    // last, both read from slot 1 of the trace.
                    if (i == numberOfScans - 1)
                    {
                        m_results.StoredGrams[(int)storageType].FirstTimeRecord = m_traces[(int)storageType].StartTimeForSlot(1);
                    }

                    if (i == 0)
                    {
                        m_results.StoredGrams[(int)storageType].LastTimeRecord = m_traces[(int)storageType].StopTimeForSlot(1);
                    }
                }
                m_results.StoredGrams[(int)storageType].TimeStartReference = m_traces[(int)storageType].TimeStartReference;
            }
        }

        /// <summary>
        /// Copies real-time power into trace 3 when time-correlated power is on the main request
        /// with the powergram on, and into trace 1 otherwise. Trace 3 is also refreshed as
        /// historical data when the real-time powergram is on. Nothing is copied while paused or
        /// aborted.
        /// </summary>
        private void PhysicsRtPvtData(object sender, object args)
        {
            _waitingForRtPvt = false;
            NewRealTimePowerVsTimeDataEventArgs dataArgs = args as NewRealTimePowerVsTimeDataEventArgs;

            AssertUtil.DebugAssert("Pvt data isn't pvt data", dataArgs != null);
            if (dataArgs == null || m_abort == true)
            {
                return;
            }

            if (dataArgs.ResultInformation.Length > 0)
            {
                SignalAcquisitionError(dataArgs.ResultInformation);
            }
            if (dataArgs.ADCOverRange)
            {
                SignalOverload();
            }

            ShadowStreamBits(dataArgs);

            double[] src = dataArgs.PvTData;
            int srcOffset = dataArgs.PvTDataOffset;
            AssertUtil.DebugAssert("No data in Pvt event", src != null);

            if (src == null)
            {
                return;
            }

            lock (m_syncRoot)
            {
                if (m_paused)
                {
                    return;
                }

                bool usingSimDif = m_acq.ActiveResults.HasFlag(ActiveResults.TimeCorrelatedPower)
                        && m_config.DoPowergram;
                int index = (usingSimDif) ? 3 : 1;
                CopyToStandardTrace(srcOffset, src, index, true);

                // Simple passthrough, does not need further processing
                if (m_config.DoRtPowergram && m_traces.Length > 3)
                {
                    m_traces[3].PrepareHistoricalData(false, false);
                    m_traces[3].UpdateHistoricalData(false);
                }

                SignalProcessingIfNeeded();
            }
        }

        /// <summary>
        /// Handles both playback responses. A failure opens the interlock and reports an
        /// unsuccessful playback. A ranges answer sets the hardware scan window and clamps the stop
        /// offset, and a history answer copies scans into storage. Both successful paths then open
        /// the interlock and queue ProcessData.
        /// </summary>
        private void PhysicsPlaybackData(object sender, object args)
        {
            Agilent.SAPhysics.CapturePlayback.CompleteEventArgs evArgs = (Agilent.SAPhysics.CapturePlayback.CompleteEventArgs)args;
            if (m_debug.TraceVerbose)
            {
                Trace.WriteLine("Playback Response " + evArgs.SuccessfulOperation);
            }
            if (evArgs.SuccessfulOperation == false)
            {
                m_abortInterlock.Set();
                SignalPlaybackComplete(false, _storageType);
            }
            else
            {
                // Configured History scans, interrogate the record and find out how many are available
                if (m_playback.RequestID == m_playbackSizeID)
                {
                    // The powergram count is read from the second acquisition points entry, and
                    // the spectrogram count from the first.
                    int captureOffset = _storageType == StoredGramType.Powergram ? 1 : 0;
                    // Extract the available scan amounts to determine the minimum index in the Ranges array
                    m_results.StoredGrams[(int)_storageType].SpectroHwMax = (evArgs.CapturesFound[0].AcquisitionPoints[captureOffset] > 0) ? evArgs.CapturesFound[0].AcquisitionPoints[captureOffset] - 1 : 0;

                    // 1000 points with a depth of 301 give max 999, min 700 and a stop offset of
                    // at most 299. 50 points give max 49 and min 0, with the stop offset capped at
                    // 49.
                    long traceAmount = m_traces[(int)_storageType].StorageDepth - 1;
                    // Is the maximum below the storage amount of the trace? If so then the max is lower
                    if (m_results.StoredGrams[(int)_storageType].SpectroHwMax < traceAmount)
                    {
                        // Set the stopping point and the min to the lowest value
                        m_results.StoredGrams[(int)_storageType].SpectroHwMin = 0;
                        if (m_stopOffset > m_results.StoredGrams[(int)_storageType].SpectroHwMax)
                        {
                            m_stopOffset = m_results.StoredGrams[(int)_storageType].SpectroHwMax;
                        }
                    }
                    else
                    {
                        // Set to typical trace value range
                        m_results.StoredGrams[(int)_storageType].SpectroHwMin = (m_results.StoredGrams[(int)_storageType].SpectroHwMax - traceAmount) + 1;
                    }

                    // Limit the scans to be accessed to the amount of data in the Ranges array
                    long numberOfScans = m_results.StoredGrams[(int)_storageType].SpectroHwMax - m_results.StoredGrams[(int)_storageType].SpectroHwMin;
                    if (m_stopOffset > numberOfScans)
                    {
                        m_stopOffset = numberOfScans;
                    }

                    // An empty or reversed window sets the stop offset to -1, so ExecutePlayback
                    // goes straight to completion.
                    if (m_results.StoredGrams[(int)_storageType].SpectroHwMax < m_results.StoredGrams[(int)_storageType].SpectroHwMin
                        || m_stopOffset < m_startOffset
                        || numberOfScans < 0)
                    {
                        m_stopOffset = -1;
                    }

                    // Becomes the next offset to pass into physics during playback and analysis
                    m_results.StoredGrams[(int)_storageType].PausedIndex = m_results.StoredGrams[(int)_storageType].SpectroHwMax + 1;
                    
                    m_playbackScansDetermined[(int)_storageType] = true;
                }
                else
                {
                    // Results history playback, copy the data into the results buffer, translating the indexes
                    long amountToCopy = m_playback.Length;

                    // We should never request more than m_playbackRequested because it alloc's less space earlier.
                    if (amountToCopy != m_playbackRequested)
                    {
                        string label = "Physics returned playback amount different than request: Requested: ";
                        label += m_playbackRequested.ToString();
                        label += " Received: ";
                        label += amountToCopy.ToString();
                        AssertUtil.DebugAssert(label, false);
                        Trace.WriteLineIf(m_debug.TraceError, "Physics returned playback amount different than request");
                        amountToCopy = Math.Min(amountToCopy, m_playbackRequested);
                    }
                    RtsaSpectrogram specHistory = m_results.StoredGrams[(int)_storageType];
                    double[] data;
                    int destIndex;
                    long[] times;
                    int timesOffset;

                    specHistory.GetRawBufferAccess(out data, out destIndex, out times, out timesOffset);

                    int width;
                    if (_storageType == StoredGramType.Spectrogram)
                    {
                        width = m_results.Spectrogram.Width;
                    }
                    else
                    {
                        width = m_results.Powergram.Width;
                    }

                    // Copy the local buffer over
                    Array.Copy(m_specTempBuf, 0, data, destIndex, amountToCopy * width);

                    for (int i = 0; i < amountToCopy; i++)
                    {
                        times[i + timesOffset] = (long)m_specTempTimesBuf[i];
                    }

                    // Account for the buffer depth
                    m_results.StoredGrams[(int)_storageType].AdjustIndexes((int)amountToCopy);
                    m_results.IncrementEdition();
                    // Account for the data points accumulated to delay setting the buffer to a single update
                    m_playbackAccumulator += m_singlePlayback ? 0 : amountToCopy;

                    if (amountToCopy > 5)
                    {
                        double[] dest;
                        int destOffset;
                        long time;

                        specHistory.GetScan(0, out dest, out destOffset, out time);
                        specHistory.GetScan(5, out dest, out destOffset, out time);
                        specHistory.GetScan((int)amountToCopy - 1, out dest, out destOffset, out time);
                    }

                    // The first load after a pause overwrites storage, and later loads append.
                    CopyScansToStorage((int)amountToCopy, false, !m_firstLoadAfterPause[(int)_storageType], 
                        _storageType);
                }

                m_abortInterlock.Set();
                SignalRequestProcessing(ProcessingQueue.WorkItem.ProcessData);
            }
        }

        /// <summary>
        /// Signal the caller that playback has finished.
        /// </summary>
        /// <param name="successful">A successful playback.</param>
        protected void SignalPlaybackComplete(bool successful, StoredGramType storageType)
        {
            if (m_debug.TraceVerbose)
            {
                Trace.WriteLine("SignalPlaybackComplete");
            }

            // Save the variables until the remote call to GetState
            bool singlePlayback = m_singlePlayback;
            long singleUpdateOffset = m_singleUpdateOffset;

            this.m_acqState = AcquisitionState.Idle;
            this.m_completeReason = LastCompleteReason.Finished;

            lock (m_playbackLock)
            {
                m_playbackOn = false;
            }

            // Setup event args
            if (PlaybackComplete != null)
            {
                m_remoteEventArgs.Successful = successful;
                m_remoteEventArgs.SingleUpdate = singlePlayback;
                m_remoteEventArgs.StartIndex = 0;
                int stopIndex;

                // Supply the internal local valid storage counter for tsa and storage to figure out where they are
                if (m_traces != null)
                {
                    stopIndex = m_traces[(int)storageType].NumLocalValidSlots - 1;
                }
                else
                {
                    stopIndex = 0;
                    m_remoteEventArgs.Successful = false;
                }

                if (m_debug.TraceVerbose)
                {
                    Trace.WriteLine("SignalPlaybackComplete - StopIndex: " + stopIndex.ToString(), m_name);
                }
                m_remoteEventArgs.StopIndex = stopIndex;
                m_remoteEventArgs.SinglePlaybackIndex = singleUpdateOffset;
                m_remoteEventArgs.StorageType = storageType;

                // Call the update
                PlaybackComplete(this, m_remoteEventArgs);
            }
        }

        /// <summary>
        /// Signal the storage can be reset except for the data indexing.
        /// </summary>
        protected void SignalPlaybackStarting()
        {
            if (m_debug.TraceVerbose)
            {
                Trace.WriteLine("SignalPlaybackStarting");
            }
            if (PlaybackStarting != null)
            {
                PlaybackStarting(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Does nothing while any active result is still missing. Otherwise it aligns the real-time
        /// trace times, publishes the mark bits and re-arms the flags, which also clears the bits.
        /// Then it queues one ProcessData item.
        /// </summary>
        private void SignalProcessingIfNeeded()
        {
            lock (m_syncRoot)
            {
                // Check the availabilty of results from all of the produce algorithms
                if (m_waitingForHistogram
                    || m_waitingForSpectrum
                    || m_waitingForSpectrogram
                    || m_waitingForPvt
                    || _waitingForRtPvt)
                {
                    return;
                }
                // Adjust the timestamps after figuring out the time of everything
                SynchronizeData();

                m_results.StreamingMarks = m_streamBitsFired;
                SignalStreamMarkBit(m_streamBitsFired);
                SetWaitingFlags();

                SignalRequestProcessing(ProcessingQueue.WorkItem.ProcessData);
            }
        }

        /// <summary>
        /// The item is queued before the base signal, so the tick that follows finds work waiting.
        /// </summary>
        private void SignalRequestProcessing(ProcessingQueue.WorkItem whatToDo)
        {
            m_pendingTicks.Launch(whatToDo);
            base.SignalRequestProcessing();
        }

        /// <summary>
        /// Only asserts; the base signal must be paired with a work item through the private
        /// overload.
        /// </summary>
        protected override void SignalRequestProcessing()
        {
            AssertUtil.DebugAssert("Use SignalRequestProcessing(whatToDo) inside this class!", false);
        }

        /// <summary>
        /// Expects one event per active result. The spectrogram also needs its config flag. Power
        /// results count on either request, with the auxiliary one only in duplex.
        /// </summary>
        private void SetWaitingFlags()
        {
            m_waitingForHistogram = m_acq.ActiveResults.HasFlag(ActiveResults.PersistenceSpace);
            m_waitingForSpectrum = m_acq.ActiveResults.HasFlag(ActiveResults.RealtimeSpectrum);
            m_waitingForSpectrogram = m_acq.ActiveResults.HasFlag(ActiveResults.Spectrogram)
                && m_config.DoSpectrogram;
            m_waitingForPvt = m_acq.ActiveResults.HasFlag(ActiveResults.PowerVsTime)
                || (m_acq.AuxiliaryRealTimeSA != null && _useWBDIFDuplex && m_acq.AuxiliaryRealTimeSA.ActiveResults.HasFlag(ActiveResults.PowerVsTime));
            _waitingForRtPvt = m_acq.ActiveResults.HasFlag(ActiveResults.TimeCorrelatedPower)
                || (m_acq.AuxiliaryRealTimeSA != null && _useWBDIFDuplex && m_acq.AuxiliaryRealTimeSA.ActiveResults.HasFlag(ActiveResults.TimeCorrelatedPower));

            m_streamBitsFired = (int)(RadarTriggerMarkBit.None);
        }

        /// <summary>
        /// ORs the fired mark bits into the shared mask; nothing clears them until the next
        /// SetWaitingFlags.
        /// </summary>
        private void ShadowStreamBits(IMarkBitEventArgs physicsEvent)
        {
            if (physicsEvent.StreamingMarkBit1Fired)
            {
                m_streamBitsFired |= (int)RadarTriggerMarkBit.StreamingMark1;
            }
            if (physicsEvent.StreamingMarkBit2Fired)
            {
                m_streamBitsFired |= (int)RadarTriggerMarkBit.StreamingMark2;
            }
        }

        /// <summary>
        /// Queues a Complete item, which ProcessingTick turns into the next chunk or a completion
        /// signal.
        /// </summary>
        private void PhysicsComplete(object sender, object outputs)
        {
            if (m_debug.TraceInfo)
            {
                Trace.WriteLine("PhysicsComplete", m_name);
            }

            lock (m_syncRoot)
            {
                m_running = false;
                SignalRequestProcessing(ProcessingQueue.WorkItem.Complete);
            }
        }
        #endregion

        #region Diag2

        /// <summary>
        /// Traces the peak bin of each stored spectrogram scan, then of trace 0's storage from slot
        /// 1 onward.
        /// </summary>
        public void DIAGDumpSpectrogramMaxes()
        {
            Trace.WriteLine("Spectrogram buffer max indexes");

            RtsaSpectrogram specHistory = m_results.StoredGrams[(int)StoredGramType.Spectrogram];
            int width = m_results.Width;
            int amount = specHistory.ScanCount;

            for (int i = 0; i < amount; i++)
            {
                double[] data;
                int offset;
                long time;
                specHistory.GetScan(i, out data, out offset, out time);
                Trace.WriteLine(MaxIndex(data, offset, width));
            }

            Trace.WriteLine("Trace[0] buffer max indexes");
            int traceAmount = m_traces[0].NumValidSlots;

            for (int i = 1; i < traceAmount; i++)
            {
                DoubleArray data = m_traces[0].FindYArrayFromZIndex(i);
                Trace.WriteLine(MaxIndex(data, 0, width));
            }
        }

        #endregion

        #region Utilities
        /// <summary>
        /// Synchronize the trace timestamps
        /// </summary>
        protected void SynchronizeData()
        {
            // Adjust for fixed points of data for switchable data
            if (m_config.DoSpectrogram && m_config.DoRtSpectrogram
                && m_traces.Length > 2)
            {
                SpectrumCollection rtSpecTrace = m_traces[2];
                if (rtSpecTrace != null)
                {
                    rtSpecTrace.TimeStartReference = m_results.StoredGrams[(int)StoredGramType.Spectrogram].TimeStartReference;
                    rtSpecTrace.SetStartTimeForSlot(1, m_results.StoredGrams[(int)StoredGramType.Spectrogram].FirstTimeRecord);
                    rtSpecTrace.SetStopTimeForSlot(1, m_results.StoredGrams[(int)StoredGramType.Spectrogram].LastTimeRecord);
                }
            }

            if (m_config.DoPowergram && m_config.DoRtPowergram
                && m_traces.Length > 3)
            {
                // RT Power trace
                SpectrumCollection rtPvtTrace = m_traces[3];
                if (rtPvtTrace != null)
                {
                    rtPvtTrace.TimeStartReference = m_results.StoredGrams[(int)StoredGramType.Powergram].TimeStartReference;
                    rtPvtTrace.SetStartTimeForSlot(1, m_results.StoredGrams[(int)StoredGramType.Powergram].FirstTimeRecord);
                    rtPvtTrace.SetStopTimeForSlot(1, m_results.StoredGrams[(int)StoredGramType.Powergram].LastTimeRecord);
                }
            }
        }

        /// <summary>
        /// Returns the peak position relative to start. The strict comparison keeps the first of
        /// equal maxima.
        /// </summary>
        private static int MaxIndex(IList<double> arr, int start, int len)
        {
            int end = start + len;
            double maxVal = double.MinValue;
            int maxIndex = -1;

            for (int i = start; i < end; i++)
            {
                double v = arr[i];
                if (v > maxVal)
                {
                    maxVal = v;
                    maxIndex = i;
                }
            }

            return (maxIndex - start);
        }

        #endregion

        /// <summary>
        /// Allocates the histogram and every stored gram after the base class; this is skipped
        /// until m_results exists.
        /// </summary>
        protected override void OnAllocateArraySegments(object sender, EventArgs args)
        {
            base.OnAllocateArraySegments(sender, args);
            if (m_results != null)
            {
                m_results.Histogram.AllocateSegments(m_arrManObserver);

                for(int i = 0; i < m_results.StoredGrams.Length; i++)
                    m_results.StoredGrams[i].AllocateSegments(m_arrManObserver);
            }
        }

        /// <summary>
        /// Counts the scans between the hardware min and max inclusive, never below 0. Scans 300 to
        /// 599 give 300. It returns -1 for simulation and the real-time types.
        /// </summary>
        public int NumberOfSpectrogramScansStored(int gramType)
        {
            int amount = Convert.ToInt32(m_results.StoredGrams[gramType].SpectroHwMax
                - m_results.StoredGrams[gramType].SpectroHwMin + 1);
            if (amount < 0)
            {
                amount = 0;
            }
            if (m_simulating || gramType == (int)StoredGramType.RtSpectrogram || gramType == (int)StoredGramType.RtPowergram)
            {
                amount = -1;
            }

            return amount;
        }

        public RtsaResults Results { get { return m_results; } }

        public int LimitTraceStorageUpdate
        {
            get
            {
                return m_limitTraceStorageUpdate;
            }
            set
            {
                lock (m_syncRoot)
                {
                    // Clamped to the capacity of the first stored gram, under the sync root.
                    m_limitTraceStorageUpdate = value > m_results.StoredGrams[0].MaxScans ? m_results.StoredGrams[0].MaxScans : value;
                }
            }
        }

        /// <summary>
        /// Determine whether any spectrum result is requested
        /// </summary>
        /// <returns></returns>
        protected bool IsDoSpectrumOn()
        {
            bool doSpectrum = false;

            if (m_config != null)
            {
                for (int i = 0; i < m_config.DoSpectrum.Length; i++)
                {
                    doSpectrum = doSpectrum || m_config.DoSpectrum[i];
                }
            }

            return doSpectrum;
        }

        /// <summary>
        /// Spectrogram, then powergram, set the counter from their own counts. Otherwise the first
        /// of histogram, spectrum and real-time PvT that is on increments only when a sweep has
        /// finished. If none apply, the counter is left unchanged.
        /// </summary>
        protected void UpdateResultCounter(bool finishedSweep)
        {
            long resultCounter = m_results.ResultCounter;
            if (m_config.DoSpectrogram)
            {
                resultCounter = m_results.Spectrogram.ResultCounter;
            }
            else if (m_config.DoPowergram)
            {
                resultCounter = m_results.Powergram.ResultCounter;
            }
            else if (m_config.DoHistogram && finishedSweep)
            {
                RtsaHistogram hist = m_results.Histogram;
                hist.ResultCounter = resultCounter = hist.ResultCounter + 1;
            }
            else if (IsDoSpectrumOn() && finishedSweep)
            {
                RtSpectrum spec = m_results.RealTimeSpectrum;
                spec.ResultCounter = resultCounter = spec.ResultCounter + 1;
            }
            else if (m_config.DoRtPvt && finishedSweep)
            {
                RtPvT pvt = m_results.RealTimePvT;
                pvt.ResultCounter = resultCounter = pvt.ResultCounter + 1;
            }
            m_results.ResultCounter = resultCounter;
        }

        /// <summary>
        /// FIFO of work items with an event that is reset while items are waiting and set when the
        /// queue empties, so WaitForIdle can block until all items are handled.
        /// </summary>
        private class ProcessingQueue
        {
            public enum WorkItem { Nothing, ProcessData, Complete }

            private Queue<WorkItem> m_queue;
            ManualResetEvent m_lock;

            public ProcessingQueue()
            {
                m_queue = new Queue<WorkItem>();
                m_lock = new ManualResetEvent(true);
            }

            /// <summary>
            /// Only the first item added to an empty queue resets the event.
            /// </summary>
            public void Launch(WorkItem task)
            {
                m_queue.Enqueue(task);
                if (m_queue.Count == 1)
                {
                    m_lock.Reset();
                }
            }

            public WorkItem Peek()
            {
                if (m_queue.Count == 0)
                {
                    return WorkItem.Nothing;
                }
                return m_queue.Peek();
            }

            public int Count()
            {
                return m_queue.Count;
            }

            /// <summary>
            /// Does nothing on an empty queue, so extra calls cannot go negative, and it sets the
            /// event on the last removal.
            /// </summary>
            public void Complete()
            {
                if (m_queue.Count == 0)
                {
                    return;
                }
                m_queue.Dequeue();

                if (m_queue.Count == 0)
                {
                    m_lock.Set();
                }
            }

            public bool WaitForIdle(int msTimeout = -1)
            {
                return m_lock.WaitOne(msTimeout);
            }
        }
    }
}
