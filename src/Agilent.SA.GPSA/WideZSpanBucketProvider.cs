/*
 * Turns the power-versus-time stream of a real-time spectrum analysis request into a zero-span
 * trace of peak-detected buckets. Setup sizes the acquisition with WideZSpanCalc, configures the
 * request and splits any trigger delay into whole slices plus a bin offset. Initiate resets the
 * per-sweep counters and starts the request. Physics then raises NewPowerVsTimeData again and
 * again; each call feeds 1024-bin slices into SimplePeakDetector, writes buckets into the first
 * trace, and asks for the next batch of scan lines until HistogramCount slices have arrived. Abort
 * and completion are passed from Physics callbacks to the base class signals.
 */
using Agilent.Physics;
using static Agilent.Physics.DataSource;
using Agilent.SA.Instrument.Shared;
using Agilent.SA.InstInterfaces;
using Agilent.SA.MAC;
using Agilent.SA.Types;
using Agilent.SA.Utils;
using Agilent.SAPhysics.RealTimeSA;
using Agilent.SAPhysics.ResourceLock;
using System;
using System.Diagnostics;
using System.Linq;
using System.Collections;
using System.Collections.Generic;
using Agilent.SA.PlatformDatabase;

namespace Agilent.SA.GPSA
{
    class WideZSpanBucketProvider : BucketProvider
    {
        #region Fields
        private RealTimeSARequest _acq;
        private CompleteEventHandler _complete;
        private NewPowerVsTimeDataEventHandler _pvtData;
        private BaseCompleteEventHandler _baseComplete;
        private AbortCompleteEventHandler _abortComplete;
        private WaitForTriggerEventHandler _waitForTriggerHandler;
        private EventHandler _triggeredHandler;
        private IPhysicsResourceLockProvider _physicsResourceLockProvider;
        private List<Enum> _rtsaResourceList;
        /// <summary>
        /// A fresh capture ID for each instance, assigned to the request in Setup.
        /// </summary>
        private Guid _wbDifCaptureID = Guid.NewGuid();
        private int _slicesRec;
        /// <summary>
        /// Bins per slice; the PvT payload is indexed as consecutive blocks of this size.
        /// </summary>
        private const int _pvtSliceSize = 1024;
        /// <summary>
        /// Upper bound on scan lines asked for in one PvT callback, which caps _slicesPerUpdate.
        /// </summary>
        private const int _maxSliceReq = 100;
        private WideZSpanCalc _acqConfig;
        private SimplePeakDetector _detection;
        private int _slicesPerUpdate;
        /// <summary>
        /// Working offset, consumed while data arrives; _delayOffsetBinsConfig keeps the value from
        /// Setup so that Initiate can restore it for each sweep.
        /// </summary>
        private int _delayOffsetBins;
        private int _delayOffsetBinsConfig;

        #endregion

        #region Constructor and Destructor

        public WideZSpanBucketProvider(PhysicsRequestFactory physics, Hashtable platformConfig, ArrayManagerObserver parentArrManObserver, Object syncRoot)
            : base("WideZSpanBucketProvider", platformConfig, parentArrManObserver, syncRoot)
        {
            _acq = (RealTimeSARequest)physics.ConstructRequest("RealTimeSA");
            // The wrapped delegates are kept in fields so that Dispose can unsubscribe the same
            // instances it subscribed here.
            _pvtData = EventShim.Create(PhysicsPvtData);
            _complete = EventShim.Create(PhysicsComplete);
            _abortComplete = PhysicsResultShim.Create(PhysicsAbortComplete);
            _baseComplete = PhysicsResultShim.Create(PhysicsBaseComplete);
            _triggeredHandler = PhysicsResultShim.Create(PhysicsTriggered);
            _waitForTriggerHandler = PhysicsResultShim.Create(PhysicsWaitForTrigger);
            _acq.NewPowerVsTimeData += _pvtData;
            _acq.AbortComplete += _abortComplete;
            _acq.BaseComplete += _baseComplete;
            _acq.Complete += _complete;
            _acq.WaitForTrigger += _waitForTriggerHandler;
            _acq.Triggered += _triggeredHandler;
            _acq.IFType = IFTypes.Fft16k;
            _acq.DataSourceLocationType = LocationType.Dsp;

            _physicsResourceLockProvider = InstrumentServiceProvider.GetService<IPhysicsResourceLockProvider>();
            _rtsaResourceList = new List<Enum> { ResourcesToAcquireEnum.RTSAResource };

            _acqConfig = new WideZSpanCalc(physics, platformConfig);
            _detection = new SimplePeakDetector();
            m_arrManObserver.RaiseAllocateArraySegmentsEvent();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (_acq != null)
                {
                    // Unsubscribing before disposing the request stops further callbacks into this
                    // object.
                    _acq.NewPowerVsTimeData -= _pvtData;
                    _acq.AbortComplete -= _abortComplete;
                    _acq.BaseComplete -= _baseComplete;
                    _acq.Complete -= _complete;
                    _acq.WaitForTrigger -= _waitForTriggerHandler;
                    _acq.Triggered -= _triggeredHandler;
                    _acq.Dispose();
                    _acq = null;
                }

                _acqConfig.Dispose();
            }
            base.Dispose(disposing);
        }

        #endregion

        #region Methods

        public override void Setup(SweepParms p)
        {
            base.Setup(p);

            _physicsResourceLockProvider.AddToSystemResourceList(
                    _physicsResourceLockProvider.ToResourcesToAcquireEnumList(_rtsaResourceList));
            
            //If we are not the Instrument Manager then grab our resources now.
            if (!_physicsResourceLockProvider.ResourceLocksAcquiredByPhysics())
            {
                // Takes the RTSA resource lock here only when Physics is not the one acquiring
                // locks.
                Active(true);
            }

            // Computes NumSlices, BinsPerBucket and AcqTime; the settings below depend on these
            // results, so this must run first.
            _acqConfig.Quantize(p.CenterFrequency, p.ResolutionBW, p.SweepTime, p.DataAmount, p.TriggerType, p.UpdateInterval);

            if (m_debug.TraceVerbose)
            {
                Debug.WriteLine(String.Format("Centerfrequency:{0} ResolutionBW:{1} SweepTime:{2} DataAmount:{3}", p.CenterFrequency, p.ResolutionBW, p.SweepTime, p.DataAmount), m_name);
                Debug.WriteLine(_acqConfig.ToString(), m_name);
            }
            
            FftBucketProvider.StandardIqSetup(m_config, _acq, m_platformConfig, m_tech);
            
            _acq.UseRFPreselector = false;      // Preselector has already been tuned
            _acq.ResourceHandle = _physicsResourceLockProvider.GetSystemResourceLockGuid(_rtsaResourceList, true);
            _acq.CaptureID = _wbDifCaptureID;
            _acq.ActiveResults = ActiveResults.StandardFft | ActiveResults.IQDataRaw;
            _acq.PowerVsTimeOffset = 0;
            _acq.AmplitudeOffset = p.RefLevel;
            _acq.AmplitudeScale = p.ScalePerDiv;
            _acq.CenterFrequency = p.CenterFrequency;
            _acq.ExtendIfFlatness = PlatformUtils.GetWBExtendIfFlatness(p.Span, m_platformConfig);
            _acq.ExternalAtten = -p.ExtAmpGain;
            _acq.ExtAmpCorIDs = p.AmpcorHandler.ApplyCorrections ? AmpcorPhysicsUtil.GetONAmpcorFromPhysics() : null;
            _acq.IFBW = p.ResolutionBW;
            _acq.IFGain = p.IfHighGain ? IoUtils.DetermineIfGain(m_platformConfig.SafeGet<double>("MaxIfGainInDb")) : 0;
            _acq.IQStreaming = IQStreamingState.Disabled;
            
            // One histogram entry per slice; the PvT callback compares this count with the slices
            // received to decide when to stop asking for data.
            _acq.HistogramCount = _acqConfig.Settings.NumSlices;
            _acq.FFTOverlapEnabled = true;
            _acq.LOMode = LOMappingUtility.DetermineMappedLOMode(p.DetermineLoMode, p.LoMode, m_platformConfig, p.PhaseNoiseOpt, AcquisitionTech, 0, p.ResolutionBW, p.PNOMappingTable);
            _acq.PowerTraceDetectorMode = DetectorMode.MinMaxSignal;
            _acq.PreFilterBW = _acq.IFBW * 1.25;
            _acq.UpdatesPerTrigger = (uint)_acqConfig.Settings.NumSlices;
            _acq.FilterShape = RBWType.Gaussian5Stage;
            // Index 0 is the PvT update rate, which is the length of one 1024-bin slice.
            _acq.ResultsUpdateRate[0] = _acqConfig.Settings.AcqTime;
            // Dont care about these, set to defaults (Step for power/spectrogram, off for IQ)
            // This is to avoid generating spurious warnings from Physics.
            _acq.ResultsUpdateRate[1] = _acq.ResultsUpdateRate[2] = p.UpdateInterval;
            // Slices per callback so that updates arrive about every UpdateInterval; e.g. an
            // interval of 0.01 s with 0.0003 s slices gives ceil(33.3) = 34, then capped at 100.
            _slicesPerUpdate = (int)Math.Ceiling(p.UpdateInterval / _acqConfig.Settings.AcqTime);
            _slicesPerUpdate = Math.Min(_slicesPerUpdate, _maxSliceReq);

            // handle trigger delay
            if (_acq.TriggerDelay != 0)
            {
                var pvtUpdateRate = _acq.ResultsUpdateRate[0];     // Needs to match what's being requested above or all bets are off.

                // Move slices so we're on a PvT boundary, fold the remainder into our offset
                var numDelaySlices = (int)Math.Floor(p.TriggerDelay / pvtUpdateRate);
                // Worked example: a slice time of 1 ms and a delay of 2.5 ms give 2 whole slices
                // and a remainder of half a slice.
                var extraDelay = p.TriggerDelay - (pvtUpdateRate * numDelaySlices);
                // Only the whole-slice part goes to the hardware trigger delay; the remainder is
                // skipped in software as a bin offset.
                var trigDelayActual = numDelaySlices * pvtUpdateRate;

                // Quantize to match the control
                trigDelayActual = Math.Ceiling(trigDelayActual * 1e8) / 1e8;
                // The delay is rounded up to a multiple of 10 ns before it is applied.
                _acq.TriggerDelay = trigDelayActual;
                // The remainder becomes bins within a slice; in the example above, half a slice is
                // about 512 bins.
                var numbins = (int)Math.Ceiling(extraDelay * _pvtSliceSize / pvtUpdateRate);
                _delayOffsetBinsConfig = _delayOffsetBins = numbins;
                if ((numDelaySlices != 0) || (numbins != 0))
                {
                    // Two extra slices are acquired so that skipping the offset bins still leaves
                    // enough data to fill every bucket.
                    _acq.HistogramCount += 2;               // Need an extra scan to compensate for delay
                    _acq.UpdatesPerTrigger += 2;
                }
            }
            else
            {
                _delayOffsetBinsConfig = _delayOffsetBins = 0;
            }
        }

        public override void Initiate(Spectrum[] traces)
        {
            Trace.WriteLineIf(m_debug.TraceVerbose, "Initiate", m_name);
            base.Initiate(traces);
            _slicesRec = 0;
            // Restored because the PvT callback changes _delayOffsetBins during each sweep.
            _delayOffsetBins = _delayOffsetBinsConfig;
            // The detector must be reset before Process starts, since callbacks may arrive at once
            // and its bucket count carries over between calls.
            _detection.Init(_acqConfig.Settings.BinsPerBucket);
            _acq.Process();
        }

        public override void Abort()
        {
            Trace.WriteLineIf(m_debug.TraceVerbose, "Abort", m_name);
            base.Abort();
            // The base class is informed first; Physics later confirms through AbortComplete,
            // which calls SignalAborted.
            _acq.Abort();
        }

        public override void Active(bool goingActive)
        {
            base.Active(goingActive);

            // Acquires or releases the RTSA resource lock to match the new active state.
            RtsaBucketProvider.HandlePhysicsLocks(goingActive, _physicsResourceLockProvider, _rtsaResourceList, m_debug, m_name);
        }

        #endregion

        #region Physics Callbacks

        private void PhysicsBaseComplete(object sender, Object e)
        {
            Trace.WriteLineIf(m_debug.TraceVerbose, "BaseComplete", m_name);
        }

        private void PhysicsAbortComplete(object sender, Object e)
        {
            if (m_debug.TraceInfo)
            {
                var args = (PhysicsResultEventArgs)e;
                Trace.WriteLine("AbortComplete, ID=" + args.RequestID, m_name);
            }

            SignalAborted();
        }

        private void PhysicsComplete(object sender, Object outputs)
        {
            if (m_debug.TraceInfo)
            {
                Trace.WriteLine("Complete");
            }

            SignalComplete();
        }

        private void PhysicsPvtData(object sender, ref Object args)
        {
            try
            {
                var parms = (NewPowerVsTimeDataEventArgs)args;
                var data = parms.PvTData;
                var offset = parms.PvTDataOffset;
                var buckets = m_traces[0].Y;
                var bucketLength = m_traces[0].NumPoints;
                // One past the last slice in this payload, e.g. scan 10 with 5 lines gives 15.
                var receivedSlices = (int)parms.ScanNumber + (int)parms.NumberOfScanLines; 

                if (m_debug.TraceVerbose)
                {
                    Trace.WriteLine("PvT data - Scan: " + parms.ScanNumber + " Amt: " + parms.NumberOfScanLines, m_name);
                }

                // First pass with nonzero trigger delay, adjust for pre-trigger bin drift.
                // Only do this on the first pass to avoid cascading effects.
                if (parms.ScanNumber == 0)
                {
                    // The pre-trigger bin is added once per sweep, on the payload that starts at
                    // scan 0.
                    _delayOffsetBins += parms.PvTPreTriggerBin;
                }

                // Data is processed in _pvtSliceSize chunks ignoring any underlying Physics slicing.
                var nextSlice = _slicesRec;
                // Indexing assumes the payload begins at slice _slicesRec, which is the next scan
                // number asked for at the end of the previous call.
                while (nextSlice < receivedSlices)
                {
                    // First pass can have a weird set of slices due to Delay
                    // Feed as much of it in as we can
                    var sliceLimit = _pvtSliceSize - _delayOffsetBins;
                    // An offset larger than a slice skips the whole slice and carries the rest
                    // forward; e.g. an offset of 1500 drops one slice and leaves 476.
                    if (sliceLimit < 0)
                    {
                        _delayOffsetBins -= _pvtSliceSize;
                        nextSlice++;
                        continue;
                    }

                    // Offset we write into for physics payload
                    var n = ((nextSlice - _slicesRec) * _pvtSliceSize) + offset + _delayOffsetBins;
                    // The detector returns the number of finished buckets, capped at the trace
                    // length, so NumValidPoints grows as data arrives.
                    m_traces[0].NumValidPoints = _detection.Run(data, n, sliceLimit, buckets, bucketLength);

                    if (m_debug.TraceVerbose)
                    {
                        Trace.WriteLine("Buckets now " + m_traces[0].NumValidPoints, m_name);
                    }

                    // Reset for the next slice
                    _delayOffsetBins = 0;
                    nextSlice++;
                }

                _slicesRec = receivedSlices;

                var remainingSlices = _acq.HistogramCount - _slicesRec;
                if (remainingSlices > 0)
                {
                    // Limit the next call to a reasonable size to avoid timeouts
                    parms.setNextScanNumber(receivedSlices);
                    // Asks for at most _slicesPerUpdate lines, fewer when the sweep is nearly
                    // done.
                    var nextSliceCount = Math.Min(remainingSlices, _slicesPerUpdate);
                    parms.setNumberOfScanLines(nextSliceCount);
                }
                else
                {
                    Trace.WriteLineIf(m_debug.TraceVerbose, "Complete, clearing", m_name);
                    parms.setNextScanNumber(receivedSlices);
                    // Asking for zero scan lines ends the PvT stream for this sweep.
                    parms.setNumberOfScanLines(0);
                }
            }
            catch (Exception e)
            {
                // Errors are reported rather than thrown back into Physics.
                SignalUnhandledException(e);
            }

            // Raised even after an exception, so consumers still see the buckets finished so far.
            SignalNewData();
        }

        #endregion
    }
}
