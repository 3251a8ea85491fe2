/*
 * Runs a chunked EMC sweep from time-domain acquisitions. For each chunk, it tunes an
 * EMCTimeDomain request to a center frequency taken from fixed per-band frequency plans and sizes
 * the FFT by frequency and RBW. When the acquisition completes, it copies the usable middle bins
 * of up to three detector traces into the output traces. CreateRequests must run first, because
 * nearly every other method reads the request it builds. TechSpecificComplete stores the detector
 * arrays, point count and predicted noise that ProcessRawData later consumes. ProcessRawData can
 * apply noise correction per iteration, appends the chunk's points and moves the start/stop
 * frequency cursor, then either sets up and acquires the next chunk or resets the cursor and
 * signals completion.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using Agilent.Common.MemoryManager;
using Agilent.Physics;
using Agilent.SA.MAC;
using Agilent.SA.Types;
using Agilent.SA.Utils;
using Agilent.SA.GPSA.Rules;
using Agilent.SAPhysics.EMCTimeDomain;
using Agilent.SAPhysics.IQPairs;
using Agilent.SAPhysics.RawTimeData;
using Agilent.SA.PlatformDatabase;

namespace Agilent.SA.GPSA
{
    /// <summary>
    /// Overrides the base provider's setup, raw-data and completion hooks for EMC time-domain
    /// acquisition. The frequency planning and FFT sizing these hooks use is defined in this class.
    /// </summary>
    public class FftBucketProviderEmcTime : FftBucketProvider
    {      
        #region Private Members

        /// <summary>
        /// Time-domain request built in CreateRequests. It is also stored as m_acq, so
        /// m_acq.CenterFrequency and m_acqTD.CenterFrequency read the same object.
        /// </summary>
        private EMCTimeDomainRequest m_acqTD;
        /// <summary>
        /// Detector arrays for traces 1 to 3 of the last completed acquisition.
        /// TechSpecificComplete sets them and ProcessRawData copies them out; they are null until
        /// an acquisition has completed.
        /// </summary>
        private float[] m_tdsData1;
        private float[] m_tdsData2;
        private float[] m_tdsData3;
        /// <summary>
        /// Sample count per detector array, as reported by the last acquisition. It sizes the
        /// staging segment that each trace's data passes through.
        /// </summary>
        private int m_emcDataPoints;
        /// <summary>
        /// Index in the output traces where the next chunk's points are written. ResetRunSettings
        /// and the end-of-sweep branch of ProcessRawData set it back to zero.
        /// </summary>
        private int m_currentPoints;
        /// <summary>
        /// Band-plan limit on points per chunk, computed by GetMaxPoints for each chunk and used to
        /// cap m_points.
        /// </summary>
        private int m_maxPoints;
        /// <summary>
        /// True until the first chunk is set up. The first chunk keeps the start frequency set by
        /// ProviderSetupCustom; later chunks start one step above the previous stop frequency.
        /// </summary>
        private bool m_isFirstChunk;
        /// <summary>
        /// Noise-correction engine sized for _maxFftSize bins. It is updated and applied only when
        /// ShouldDoNfe returns true.
        /// </summary>
        private NoiseCorrections _noise;
        /// <summary>
        /// Per-trace working copy of the chunk's detector data. It is laid out as NumIterations
        /// consecutive blocks of FFTSize bins, with room for _maxFftSize times
        /// RfIQAcqBuffer.NUM_ITERATIONS values per trace.
        /// </summary>
        private double[][] _tracesTdschunk;                
        /// <summary>
        /// One spectrum per active trace. Each carries the chunk's detector, frequency and RBW
        /// labels and serves as the per-iteration buffer that noise correction modifies.
        /// </summary>
        private Spectrum[] _singleIteration;
        /// <summary>
        /// Predicted-noise arrays per trace. TechSpecificComplete replaces them from the
        /// acquisition attributes when noise correction is active.
        /// </summary>
        private List<float[]> _predictedNoise;
        
        /// <summary>
        /// Largest FFT size planned here. It bounds the chunk buffers and OptimalSFftSize, and the
        /// MaxSFftSize overloads return it directly when RBW is 10 Hz or less.
        /// </summary>
        private const int _maxFftSize = 1024;
        /// <summary>
        /// Number of detector traces handled. ProcessRawData maps trace indexes 0, 1 and 2 to
        /// m_tdsData1, m_tdsData2 and m_tdsData3.
        /// </summary>
        private const int _maxTraces = 3;
        
        /// <summary>
        /// Center frequency of the last processed chunk. ProviderSetupChunkCustom refreshes the
        /// noise model only when the new center differs from it; zero means no chunk has been
        /// processed since setup or completion.
        /// </summary>
        private double _prevCenterFreq;

        #endregion

        /// <summary>
        /// Preallocates the three per-trace chunk buffers at their largest size. Also creates a
        /// noise corrector fixed at _maxFftSize points that is told not to reallocate on resize.
        /// </summary>
        public FftBucketProviderEmcTime(PhysicsRequestFactory physics, Hashtable platformConfig, ArrayManagerObserver parentArrManObserver, 
                                        FftConfigType config, object syncRoot, bool allowFftManualSweepTime = false) : 
            base(physics, platformConfig, parentArrManObserver, config, syncRoot, allowFftManualSweepTime)
        {
            m_tdsData1 = null;
            m_tdsData2 = null;
            m_tdsData3 = null;
            m_isFirstChunk = true;
            _predictedNoise = new List<float[]>(_maxTraces);
            _tracesTdschunk = new double[_maxTraces][];
            for (int i = 0; i < _maxTraces; i++)
            {
                // Each buffer holds every iteration of a maximum-size FFT back to back.
                _tracesTdschunk[i] = new double[_maxFftSize * RfIQAcqBuffer.NUM_ITERATIONS];
            }
    
            // Marks noise correction as supported. Whether it actually runs is decided per sweep
            // and per chunk by ShouldDoNfe.
            m_canCorrectNoise = true;
            _noise = new NoiseCorrections(physics, parentArrManObserver, _maxFftSize)
                        {
                            AlwaysReallocOnResize = false,
                            DataAmountOverride = _maxFftSize
                        };
        }

        public override AcquisitionTech AcquisitionTech
        {
            get { return AcquisitionTech.EMC; }
        }

        #region IDisposeable methods

        /// <summary>
        /// Detaches the two trigger handlers attached in CreateRequests before disposing the
        /// request and the noise corrector, so those handlers are no longer invoked by the request.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                m_acqTD.Triggered -= m_triggeredHandler;
                m_acqTD.WaitForTrigger -= m_waitForTriggerHandler;
                _noise.Dispose();
                m_acqTD.Dispose();
            }

            base.Dispose(disposing);
        }

        #endregion

        #region FftBucketProvider abstract methods override

        /// <summary>
        /// Builds the EMC time-domain request through the physics factory and wraps it in an
        /// RfIQAcqBuffer that reports to the parent array-manager observer. It must run before the
        /// setup methods, all of which read m_acqTD.
        /// </summary>
        protected override void CreateRequests()
        {
            m_acqTD = (EMCTimeDomainRequest)m_physics.ConstructRequest("EMCTimeDomain");
            
            m_acqTD.Triggered += m_triggeredHandler;
            m_acqTD.WaitForTrigger += m_waitForTriggerHandler;

            m_acqBuffer = new RfIQAcqBuffer(m_acqTD);
            m_acqBuffer.AddParentArrayManagerObserver(m_arrManObserver);

            // From here on, m_acq and m_acqTD refer to one request object, so settings made
            // through either apply to the same acquisition.
            m_acq = m_acqTD;
        }

        /// <summary>
        /// Clears per-run state, including both overload flags, so the next sweep begins with the
        /// first-chunk rule and writes from output index 0.
        /// </summary>
        protected override void ResetRunSettings()
        {
            m_isFirstChunk = true;
            m_ADCOverload = false;
            m_RFPreselectorOverload = false;
            m_currentPoints = 0;
            
            base.ResetRunSettings();
        }

        /// <summary>
        /// Per-sweep setup. It puts the frequency cursor at the span start, with the stop frequency
        /// one bin spacing below it, and allocates one 1024-point working spectrum per active
        /// trace. It also turns noise correction on the request on or off according to ShouldDoNfe.
        /// </summary>
        protected override void ProviderSetupCustom()
        {
            // Bins per step, rounded and at least 1. Example: RBW 9 kHz and step 4 kHz give
            // round(2.25)=2, so binSpacing is 4.5 kHz. A step wider than twice the RBW rounds to
            // 0, which is raised to 1.
            int binWidthMultiplier = Math.Max((int)Math.Round(m_config.ResolutionBW / m_config.StepSize), 1);
            double binSpacing = m_config.ResolutionBW / binWidthMultiplier;
            
            m_prevStartFreq = m_directive.Spec.cf - m_directive.Spec.span / 2.0;
            // With the stop frequency one bin spacing below the start, the cursor sits below the
            // span's stop frequency before any chunk is processed.
            m_prevStopFreq = m_prevStartFreq - binSpacing;

            // Makes the first chunk of the sweep refresh the noise model, unless that chunk's
            // center is exactly 0 Hz.
            _prevCenterFreq = 0.0;

            _singleIteration = new Spectrum[m_config.SimultaneousTraces];

            for (int i = 0; i < m_config.SimultaneousTraces; i++)
            {
                _singleIteration[i] = new Spectrum(_maxFftSize);
            }

            m_acqTD.NoiseCorrectionOn = ShouldDoNfe();
        }

        protected override void ValidatePhysicsData(int acqPoints, RfIQAcqBuffer.RfIQAcqBufferEventArgs buf, double actualSampleRate) { }

        /// <summary>
        /// Configures the request for the next chunk. It advances the start frequency, then picks
        /// the FFT size, usable point count, center frequency, prefilter, IF width, detectors,
        /// iteration count and LO mode, and finally refreshes the noise model if the center moved.
        /// The order matters: FFT size reads PercentOverlap and AvailableIFBW set just before it,
        /// and the point count and center frequency both depend on FFT size.
        /// </summary>
        protected override void ProviderSetupChunkCustom(bool bandExtend)
        {
            // Bin spacing for the 4 bins per RBW set below, for example 2250 Hz for a 9 kHz RBW.
            double rbe = m_config.ResolutionBW / 4.0;

            if (!m_isFirstChunk)
            {
                // Later chunks start one step above the last stop frequency that ProcessRawData
                // reached.
                m_prevStartFreq = m_prevStopFreq + m_config.StepSize;
            }
            else
            {
                m_isFirstChunk = false;
            }

            m_acqTD.IFType = IFTypes.Complex;
            m_acqTD.NumberOfBinsPerRBW = 4;
            m_acqTD.AvailableIFBW = GetAvailableBW();;

            m_acqTD.PercentOverlap = FftBucketProviderEmcSpec.GetPercentOverlap(m_config.ResolutionBW);

            m_acqTD.FFTSize = FindActualFFTSize(m_acqTD.NumberOfBinsPerRBW, m_prevStartFreq);

            // Band-plan limit for a chunk starting at this frequency. GetMaxPoints calls
            // FindActualFFTSize internally, so it also relies on PercentOverlap and AvailableIFBW
            // being set above.
            m_maxPoints = GetMaxPoints(m_prevStartFreq, rbe, m_acqTD.NumberOfBinsPerRBW);
            if (m_config.ResolutionBW <= 10.0)
            {
                // Keeps the bins between the 2.5% and 97.5% points of the FFT. Example with
                // FFTSize 1024: floor(998.4)-1=997 and ceil(25.6)+1=27, so 997-27+1=971 points.
                m_points = (int)(Math.Floor(0.975 * m_acqTD.FFTSize) - 1.0 - (Math.Ceiling(0.025 * m_acqTD.FFTSize) + 1.0)) + 1;
            }
            else
            {
                // Keeps roughly the central 80% of the FFT. Example with FFTSize 256:
                // floor(230.4)-1=229 and ceil(25.6)+1=27, so 229-27+1=203 points.
                m_points = (int)(Math.Floor(0.9 * m_acqTD.FFTSize) - 1.0 - (Math.Ceiling(0.1 * m_acqTD.FFTSize) + 1.0)) + 1;
            }

            if (m_points > m_maxPoints)
            {
                m_points = m_maxPoints;
            }

            // With the RF preselector, the center comes from the band plan and also sets the
            // preselector band and tuning frequency. If that center is above 3.6 GHz,
            // UseRFPreselector becomes false and UsePreselector true, and later chunks then take
            // the else branch.
            if (m_config.SAInputOutputs.UseRFPreselector)
            {
                m_acqTD.CenterFrequency = GetRFCenterFreq(m_prevStartFreq, m_config.ResolutionBW, m_acqTD.NumberOfBinsPerRBW);
                m_config.RFPresel_BandLock = GetBandLock(m_acqTD.CenterFrequency);
                m_config.RFPresel_FilterTuningFrequency = m_acqTD.CenterFrequency;
                
                m_config.SAInputOutputs.UseRFPreselector = GetUseRFPreselector(m_acqTD.CenterFrequency);
                m_config.UsePreselector = !GetUseRFPreselector(m_acqTD.CenterFrequency);
            }
            else
            {
                // Without the preselector, the center is placed so the chunk start lands on the
                // first kept bin of the FFT; see the five-argument GetRFCenterFreq.
                m_acqTD.CenterFrequency = GetRFCenterFreq(m_prevStartFreq, m_config.ResolutionBW, 
                                                          m_acqTD.NumberOfBinsPerRBW, m_acqTD.FFTSize, m_points);
            }

            // (FFTSize-1)*rbe is the chunk's analysis span. Example: 256 bins at 2250 Hz span
            // 573.75 kHz, which is above 390 kHz but below 930 kHz, so the 320 kHz prefilter is
            // enabled.
            if ((m_acqTD.FFTSize - 1) * rbe >= 930000.0)
            {
                m_acqTD.PreFilterEnable = PreFilterEnable.Bypass;
            }
            else if ((m_acqTD.FFTSize - 1) * rbe > 390000.0 )
            {
                m_acqTD.PreFilterEnable = PreFilterEnable.Enabled;
                m_acqTD.PreFilterBW = 320000.0;
            }
            else if (m_config.ResolutionBW >= 1000.0 && m_prevStartFreq <= 70000.0)
            {
                // The narrow 3 kHz prefilter is used only for spans up to 390 kHz with RBW of at
                // least 1 kHz and a start at or below 70 kHz.
                m_acqTD.PreFilterEnable = PreFilterEnable.Enabled;
                m_acqTD.PreFilterBW = 3000.0;
            }
            else
            {
                m_acqTD.PreFilterEnable = PreFilterEnable.Bypass;
            }

            // Wide IF is selected for analysis spans of 16 MHz or more, or for RBW of 1 MHz or
            // more.
            if ((m_acqTD.FFTSize - 1)*rbe >= 16000000.0 || m_config.ResolutionBW >= 1000000.0)
            {
                m_acqTD.IFWideMax = true;
            }
            else
            {
                m_acqTD.IFWideMax = false;
            }
            
            m_acqTD.RBW = m_spec.rbw;
            m_acqTD.NumDetectors = m_config.SimultaneousTraces;

            // Time per output point. Example: a 1 s sweep over 1001 points gives 1 ms dwell.
            m_acqTD.DwellTime = (m_config.SweepTime / (m_config.DataAmount - 1.0));
            
            m_acqTD.DetectorMode1 = m_config.Detector1.ToPhysicsEMI();
            m_acqTD.DetectorMode2 = m_config.Detector2.ToPhysicsEMI();
            m_acqTD.DetectorMode3 = m_config.Detector3.ToPhysicsEMI();
            
            double maxbinsPerStep = m_config.ResolutionBW / m_config.StepSize;
            // Multiple iterations per acquisition are used only in preselector step mode, with no
            // active EMI detector and 1 < RBW/step <= 4. ProcessRawData then takes at most one
            // output point from each iteration.
            if (m_config.RFPreselStepMode &&
                !IsEmiDetectorActive(m_config) &&
                (maxbinsPerStep > 1.0 && maxbinsPerStep <= 4.0))
            {
                m_acqTD.NumIterations = RfIQAcqBuffer.NUM_ITERATIONS;
            }
            else
            {
                m_acqTD.NumIterations = 1;
            }

            // The LO mode depends on the chunk's center frequency, with thresholds that differ by
            // the platform's LO mapping type.
            var isSingleLoopTriState = (m_platformConfig.SafeGet<ILoMapping>("LOMapping") as SingleLoopTriStateLoMapping) != null;
            if (isSingleLoopTriState)
            {
                // in the SingleLoopTriState(PXA) Hardware, LO paths stop at 85KHz, see M0725357
                if (m_acq.CenterFrequency < 85E3 || m_acq.CenterFrequency > 10E6)
                    m_config.LoMode = LOMode.FullRangeLO;
                else if (m_acq.CenterFrequency >= 1e6)
                    m_config.LoMode = LOMode.L1dbDownLO;
                else
                    m_config.LoMode = LOMode.MinNoiseLO;
            }
            else
            {
                // For other LO mappings, MinNoiseLO applies only to centers from 25 kHz up to, but
                // not including, 1.2 MHz.
                if (m_acq.CenterFrequency < 25.0e3 || m_acq.CenterFrequency >= 1.2e6)
                    m_config.LoMode = LOMode.FullRangeLO;
                else
                    m_config.LoMode = LOMode.MinNoiseLO;
            }

            // Describes the chunk as a sweep of FFTSize points centered on the chunk center,
            // spanning FFTSize-1 bins; the noise model is computed for this description.
            SweepParms sweepParms = new SweepParms();
            sweepParms.DataStore = m_config.DataStore;
            sweepParms.DataAmount = m_acqTD.FFTSize;
            sweepParms.CenterFrequency = m_acqTD.CenterFrequency;
            sweepParms.Span = (sweepParms.DataAmount - 1) * rbe;

            // The noise model is recomputed only when the center differs from the last processed
            // chunk's center, so consecutive chunks at one center reuse it.
            if (ShouldDoNfe() && _prevCenterFreq != m_acqTD.CenterFrequency)
            {
                _noise.Update(sweepParms, true, 0f);
            }
        }

        /// <summary>
        /// Consumes one completed acquisition. It copies each trace's detector data into the chunk
        /// buffers, can apply noise correction per iteration, and appends this chunk's points to
        /// the output traces. It then either sets up and acquires the next chunk or finishes the
        /// sweep. All work on the output traces and the frequency cursor happens under m_syncRoot.
        /// </summary>
        public override void ProcessRawData()
        {
            Trace.WriteLineIf(m_debug.TraceVerbose, "ProcessRawData", m_name);
            
            // On abort, no data is copied and neither the next chunk nor completion is triggered.
            if (m_abort)
            {
                Trace.WriteLine("aborting... return");
                return;
            }

            if (m_ADCOverload)
            {
                SignalOverload();
            }

            if (m_RFPreselectorOverload)
            {
                SignalRFPreselOverload();
            }

            // Equals rbe from ProviderSetupChunkCustom, because NumberOfBinsPerRBW is set to 4
            // there.
            double binSpacingChunk = m_config.ResolutionBW / m_acqTD.NumberOfBinsPerRBW;

            // Staging storage; a segment of m_emcDataPoints floats taken from it carries each
            // trace's detector data into _tracesTdschunk.
            float[] fData = new float[3 * m_emcDataPoints];
            ArrayManager<float> segArrManager = new ArrayManager<float>(fData);
            ArraySegmentEx<float> emcseg = segArrManager.GetSegment(m_emcDataPoints);

            // pctLeftOver is the fraction of the FFT dropped at each edge, bins is how far the
            // chunk start lies below the center, and fieldspN is the FFT index of the chunk start,
            // with index FFTSize/2 at the center. Example: FFTSize 256 and 203 points give
            // pctLeftOver 0.1035 and pctN 27. With the center from the five-argument
            // GetRFCenterFreq, bins is 101 and fieldspN is 27, so 203-(27-27)=203 points are
            // copied starting at index 27.
            double pctLeftOver = (1.0 - (m_points / (double)m_acqTD.FFTSize)) / 2.0;
            double bins = (m_acqTD.CenterFrequency - m_prevStartFreq) / binSpacingChunk;
            double fieldspN = Math.Ceiling((m_acqTD.FFTSize / 2) - bins);
            double pctN = Math.Ceiling(pctLeftOver * m_acqTD.FFTSize);

            lock (m_syncRoot)
            {
                for (int traceIndex = 0; traceIndex < m_config.SimultaneousTraces; traceIndex++)
                {
                    // Each trace index selects its own detector array, detector mode and averaging
                    // type.
                    switch (traceIndex)
                    {
                        case 0:
                            emcseg.CopyFrom(m_tdsData1, 0, 0, m_emcDataPoints);

                            _singleIteration[traceIndex].DetectorMode = m_config.Detector1;
                            _singleIteration[traceIndex].AverageType = m_config.VbwAvgType1;
                            break;

                        case 1:
                            emcseg.CopyFrom(m_tdsData2, 0, 0, m_emcDataPoints);
                            
                            _singleIteration[traceIndex].DetectorMode = m_config.Detector2;
                            _singleIteration[traceIndex].AverageType = m_config.VbwAvgType2;
                            break;

                        case 2:
                            emcseg.CopyFrom(m_tdsData3, 0, 0, m_emcDataPoints);
                            
                            _singleIteration[traceIndex].DetectorMode = m_config.Detector3;
                            _singleIteration[traceIndex].AverageType = m_config.VbwAvgType3;
                            break;

                        default:
                            {
                                AssertUtil.DebugAssert("FFTBucketProvider.ProcessTDSRawData()", false, "trace#(" + traceIndex + ") is out of range (0 to 2)");

                                traceIndex = 0;
                                emcseg.CopyFrom(m_tdsData1, 0, 0, m_emcDataPoints);
                            }
                            break;
                    }

                    // The spectrum is resized to this chunk's FFT size and labeled with the
                    // chunk's frequencies, RBW and acquisition technique; the sample values
                    // themselves travel through _tracesTdschunk.
                    _singleIteration[traceIndex].Resize(m_acqTD.FFTSize);
                    _singleIteration[traceIndex].SetStartStop(m_prevStopFreq + binSpacingChunk, 
                                                              m_prevStopFreq + (m_acqTD.FFTSize * binSpacingChunk));
                    _singleIteration[traceIndex].Rbw = m_config.ResolutionBW;
                    _singleIteration[traceIndex].AcquisitionTech = m_config.AcquisitionTech;

                    // Copies the whole staged segment, covering all iterations, to the start of
                    // this trace's chunk buffer.
                    emcseg.CopyTo(_tracesTdschunk[traceIndex], 0);

                    if (ShouldDoNfe())
                    {
                        // Gives the corrector this trace's predicted noise before any iteration
                        // block is corrected.
                        _noise.SetPredictedNoise(traceIndex, _predictedNoise[traceIndex], m_acqTD.FFTSize);                        
                    }
                }

                // Noise correction runs one FFT-sized block at a time. Each iteration's block from
                // every trace is copied into the spectra, corrected together, and written back to
                // the same place.
                if (ShouldDoNfe())
                {
                    for (int iteration = 0; iteration < m_acqTD.NumIterations; iteration++) 
                    {
                        for (int j = 0; j < m_config.SimultaneousTraces; j++)
                        {
                            Array.Copy(_tracesTdschunk[j], iteration * m_acqTD.FFTSize, _singleIteration[j].Y, 0, m_acqTD.FFTSize);
                        }

                        _noise.Apply(_singleIteration, 0, m_acqTD.FFTSize, -1, false);

                        for (int j = 0; j < m_config.SimultaneousTraces; j++)
                        {
                            _singleIteration[j].Y.CopyTo(_tracesTdschunk[j], iteration * m_acqTD.FFTSize);
                        }
                    }
                }

                for (int i = 0; i < m_config.SimultaneousTraces; i++)
                {
                    // Continuous mode copies the chunk's usable span in one block, clipped so the
                    // output trace never exceeds NumPoints. The stop frequency then moves to the
                    // last bin of that span, whether or not the copy was clipped.
                    if (!m_config.RFPreselStepMode)
                    {
                        if (m_currentPoints + m_points - (fieldspN - pctN) <= m_traces[i].NumPoints)
                        {
                            Array.Copy(_tracesTdschunk[i], (int)fieldspN, m_traces[i].Y, m_currentPoints, (int)(m_points - (fieldspN - pctN)));
                            m_traces[i].NumValidPoints += (int)(m_points - (fieldspN - pctN));
                        }
                        else if (m_traces[i].NumPoints - m_currentPoints > 0)
                        {
                            Array.Copy(_tracesTdschunk[i], (int)fieldspN, m_traces[i].Y, m_currentPoints, m_traces[i].NumPoints - m_currentPoints);
                            m_traces[i].NumValidPoints += m_traces[i].NumPoints - m_currentPoints;
                        }

                        // Continuing the example above: start plus 202 bins, which is 454.5 kHz
                        // above the start at 2250 Hz bins.
                        m_prevStopFreq = m_prevStartFreq + ((m_points - (fieldspN - pctN) - 1.0) * binSpacingChunk);
                    }
                    else 
                    {
                        // Step mode: each iteration adds at most one output point, read from its
                        // own FFT block.
                        double stepSizeBins = Math.Max((m_config.ResolutionBW / m_config.StepSize), 1.0);

                        if (m_traces[i].NumValidPoints + 1 <= m_traces[i].NumPoints)
                        {
                            if (stepSizeBins >= 4.0 || stepSizeBins <= 1.0)
                            {
                                // A negative fieldspN means the start lies below the FFT's lowest
                                // bin; in that case bins is used as the start index instead.
                                double startIndex = fieldspN < 0.0 ? bins : fieldspN;

                                for (int iteration = 0; iteration < m_acqTD.NumIterations; iteration++)
                                {
                                    if (m_config.SAInputOutputs.UseRFPreselector)
                                    {
                                        // With the preselector, an iteration contributes only if
                                        // the band plan maps its frequency to this chunk's center.
                                        if (GetRFCenterFreq(m_prevStartFreq + (iteration * binSpacingChunk), m_config.ResolutionBW,
                                                            m_acqTD.NumberOfBinsPerRBW) == m_acqTD.CenterFrequency &&
                                                            m_traces[i].NumValidPoints + 1 <= m_traces[i].NumPoints)
                                        {
                                            CopyBinData(startIndex, i, iteration);
                                        }
                                    }
                                    else
                                    {
                                        if (iteration < m_points && m_traces[i].NumValidPoints + 1 <= m_traces[i].NumPoints)
                                        {
                                            CopyBinData(startIndex, i, iteration);
                                        }
                                    }
                                }
                            }
                            else
                            {
                                // steps 2 to 3 (1.f < stepSizeBins && stepSizeBins < 4.f)                            
                                for (int iteration = 0; iteration < m_acqTD.NumIterations; iteration++)
                                {
                                    // An iteration contributes when the preselector band plan maps
                                    // its frequency to this chunk's center, or otherwise when
                                    // iteration < m_points. In both cases the output trace must
                                    // still have room.
                                    if ((m_config.SAInputOutputs.UseRFPreselector &&
                                         GetRFCenterFreq(m_prevStartFreq + (iteration * binSpacingChunk), m_config.ResolutionBW,
                                                         m_acqTD.NumberOfBinsPerRBW) == m_acqTD.CenterFrequency &&
                                         m_traces[i].NumValidPoints + 1 <= m_traces[i].NumPoints) ||
                                        (iteration < m_points && 
                                         m_traces[i].NumValidPoints + 1 <= m_traces[i].NumPoints))
                                    {
                                        double startIndex = fieldspN;

                                        // The read position's offset per iteration depends on bins
                                        // per step: it advances FFTSize+2 near 2 bins and
                                        // FFTSize+1 near 3 bins. In between it advances
                                        // floor(1.5*iteration) plus whole blocks. Example for the
                                        // middle case: iterations 0 to 3 read at fieldspN plus 0,
                                        // FFTSize+1, 2*FFTSize+3 and 3*FFTSize+4.
                                        if (stepSizeBins <= 2.15)
                                        {
                                            startIndex += iteration * (2 + m_acqTD.FFTSize);
                                        }
                                        else if (stepSizeBins >= 2.85)
                                        {
                                            startIndex += iteration * (1 + m_acqTD.FFTSize);
                                        }
                                        else
                                        {
                                            startIndex += Math.Floor(iteration * 1.5) + (iteration * m_acqTD.FFTSize);
                                        }

                                        // Of the two adjacent bins at the read position, the
                                        // larger value is kept; on a tie, the second bin is kept.
                                        double myStartIndex = _tracesTdschunk[i][(int)startIndex] > _tracesTdschunk[i][(int)startIndex + 1] ? startIndex : startIndex + 1;

                                        Array.Copy(_tracesTdschunk[i], 
                                                   (int)myStartIndex,
                                                   m_traces[i].Y, m_traces[i].NumValidPoints, 1);
                                        m_traces[i].NumValidPoints += 1;

                                        // The stop frequency tracks the frequency of the latest
                                        // step taken.
                                        m_prevStopFreq = m_prevStartFreq + (iteration * m_config.StepSize);

                                        // Ends this chunk's step loop once the usable region of
                                        // the current block, measured from the read position, has
                                        // 2 or fewer bins left for ratios up to 2.15, or 1 or
                                        // fewer above that.
                                        if ((stepSizeBins <= 2.15 && 
                                            pctN + (iteration * m_acqTD.FFTSize) + m_points - startIndex <= 2.0) || 
                                            (stepSizeBins > 2.15 && 
                                             pctN + (iteration * m_acqTD.FFTSize) + m_points - startIndex <= 1.0))
                                        {
                                            break;
                                        }
                                    }   
                                }
                            }
                        }
                    }

                    // Recorded for every trace. ProviderSetupChunkCustom compares the next center
                    // against it to decide whether to refresh the noise model.
                    _prevCenterFreq = m_acqTD.CenterFrequency;
                }

                // Continuous mode advances by the count copied per trace; step mode uses trace 0's
                // valid-point count as the shared output index.
                if (!m_config.RFPreselStepMode)
                {
                    m_currentPoints += (int)(m_points - (fieldspN - pctN));
                }
                else
                {
                    m_currentPoints = m_traces[0].NumValidPoints;
                }
            }

            // The stop frequency is rounded to 0.001 Hz before being compared with the span end,
            // so a residue below that size does not start another chunk.
            if ((double)Math.Round((decimal)m_prevStopFreq, 3, MidpointRounding.AwayFromZero) < m_spec.cf + (m_spec.span / 2.0))
            {
                SetupChunk();
                Acquire();
            }
            else
            {
                // Sweep done: the output index and frequency cursor go back to the values
                // ProviderSetupCustom sets, except that the stop offset here is
                // RBW/NumberOfBinsPerRBW rather than the step-based spacing.
                m_currentPoints = 0;
                m_prevStartFreq = m_directive.Spec.cf - m_directive.Spec.span / 2.0;
                m_prevStopFreq = m_prevStartFreq - (m_config.ResolutionBW / m_acqTD.NumberOfBinsPerRBW);
                _prevCenterFreq = 0.0;

                SignalComplete();
            }
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Checks only the detectors of active traces: detector 2 only with two or more traces, and
        /// detector 3 only with three or more.
        /// </summary>
        private bool IsEmiDetectorActive(SweepParms parms)
        {
            if (DetectorRule.IsEmi(parms.Detector1))
            {
                return true;
            }

            if (parms.SimultaneousTraces > 1 && DetectorRule.IsEmi(parms.Detector2))
            {
                return true;
            }

            if (parms.SimultaneousTraces > 2 && DetectorRule.IsEmi(parms.Detector3))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Appends one point read at startIndex + iteration*(FFTSize+1), which moves one bin
        /// further into each successive block, and sets the stop frequency to start plus iteration
        /// steps. Example: FFTSize 64, startIndex 10 and iteration 2 read index 140.
        /// </summary>
        private void CopyBinData(double startIndex, int trace, int iteration)
        {
            Array.Copy(_tracesTdschunk[trace], 
                       (int)startIndex + (iteration * (1 + m_acqTD.FFTSize)),
                       m_traces[trace].Y, m_traces[trace].NumValidPoints, 1);

            m_traces[trace].NumValidPoints += 1;
            m_prevStopFreq = m_prevStartFreq + (iteration * m_config.StepSize);
        }

        /// <summary>
        /// Noise correction requires the setting to be on and the RF input to be anything other
        /// than an external mixer.
        /// </summary>
        private bool ShouldDoNfe()
        {
            return m_config.NoiseCorrections && (m_config.SAInputOutputs.RFSignalInput != RFSignalInput.ExternalMixer);
        }

        /// <summary>
        /// Returns the smaller of the frequency/RBW-based maximum and the IF-bandwidth-based
        /// optimum. Oversampling comes from the overlap, so 50% overlap gives 2. Example with 50%
        /// overlap: RBW 9 kHz at a 1 MHz start gives a maximum of 64 and an optimum of 1024, so 64
        /// is used.
        /// </summary>
        private int FindActualFFTSize(float binsPerRbw, double startFreq)
        {
            const double FELDSPAR_RATE_IN_HZ = 200E6;

            double oversampling = 1.0 / (1.0 - (m_acqTD.PercentOverlap / 100.0));
            int maxFFTSize = MaxSFftSize(FELDSPAR_RATE_IN_HZ, Math.Round(oversampling), m_config.ResolutionBW, binsPerRbw, startFreq);

            int optFFTSize = OptimalSFftSize(m_acqTD.AvailableIFBW, m_config.ResolutionBW, binsPerRbw);

            if (optFFTSize >= maxFFTSize)
            {
                return maxFFTSize;
            }
            else
            {
                return optFFTSize;
            }
        }

        /// <summary>
        /// Always true. Chunk chaining here is done by ProcessRawData calling SetupChunk and
        /// Acquire.
        /// </summary>
        protected override bool ShouldForceSingleChunk()
        {
            return true;
        }

        #region RF Presel

        /// <summary>
        /// Preselector use covers frequencies up to and including 3.6 GHz, the same limit above
        /// which GetBandLock returns NotCovered.
        /// </summary>
        private static bool GetUseRFPreselector(double freq)
        {
            return (freq <= 3.6E9);
        }

        /// <summary>
        /// Band lookup by descending lower bounds, each of which is exclusive. For example, 1 GHz
        /// maps to BandA_1062_605 because it exceeds 605 MHz but not 1.0625 GHz. Exactly 3.6 GHz
        /// maps to BandA_3600_2000, and 20 Hz or below returns NotCovered.
        /// </summary>
        public static RFPreselBandLock GetBandLock(double freq)
        {
            if (freq > 3.6E9) return RFPreselBandLock.NotCovered;
            if (freq > 2.0E9) return RFPreselBandLock.BandA_3600_2000;
            if (freq > 1.0625E9) return RFPreselBandLock.BandA_2000_1062;
            if (freq > 6.05E8) return RFPreselBandLock.BandA_1062_605;
            if (freq > 2.95E8) return RFPreselBandLock.BandA_605_295;
            if (freq > 1.5E8) return RFPreselBandLock.BandA_295_150;
            if (freq > 7.0E7) return RFPreselBandLock.BandA_150_070;
            if (freq > 3.0E7) return RFPreselBandLock.BandA_070_030;
            if (freq > 2.4E7) return RFPreselBandLock.BandCD_034_024;
            if (freq > 2.0E7) return RFPreselBandLock.BandCD_040_020;
            if (freq > 1.7E7) return RFPreselBandLock.BandCD_044_017;
            if (freq > 1.4E7) return RFPreselBandLock.BandCD_046_014;
            if (freq > 1.1E7) return RFPreselBandLock.BandCD_048_011;
            if (freq > 8.0E6) return RFPreselBandLock.BandCD_050_008;
            if (freq > 5.0E6) return RFPreselBandLock.BandCD_053_005;
            if (freq > 2.0E6) return RFPreselBandLock.BandCD_057_002;
            if (freq > 1.0E6) return RFPreselBandLock.BandCD_059_001;
            if (freq > 0.15E6) return RFPreselBandLock.BandB_100_015;
            if (freq > 20.0) return RFPreselBandLock.Direct;
            return RFPreselBandLock.NotCovered;
        }

        #endregion

        #region FFT Size and RF CF Methods

        /// <summary>
        /// Fixed 25 MHz IF bandwidth used by FFT size planning.
        /// </summary>
        private static double GetAvailableBW()
        {
            return 25E6;
        }

        /// <summary>
        /// Returns the smallest power of two covering 1.25 times the available bandwidth in bins,
        /// clamped to the range 32 to 1024, with bin spacing taken from the configured RBW.
        /// Example: a 1 MHz RBW with 4 bins per RBW gives 31.25 MHz / 250 kHz = 125 bins, rounded
        /// up to 128.
        /// </summary>
        protected virtual int OptimalSFftSize(double availableBw, double rbw, float binsPerRbw)
        {
            const int MIN_FFT_SIZE = 32;

            double binSpacing = (m_config.ResolutionBW) / binsPerRbw;
            double log2 =  Math.Log(1.25 * availableBw / binSpacing, 2);
            int optSfft = Math.Max((int)Math.Pow(2.0, Math.Ceiling(log2)), MIN_FFT_SIZE);

            if (optSfft > _maxFftSize)
            {
                return _maxFftSize;
            }

            return optSfft;
        }

        /// <summary>
        /// Rounds rate/(oversampling*binSpacing) down to a power of two. It returns 1024 when RBW
        /// is 10 Hz or less and otherwise caps the result at 256; unlike the five-argument
        /// overload, it has no floor of 32 and no frequency rules.
        /// </summary>
        protected virtual int MaxSFftSize(double feldsparRate, double oversamplingRate, double rbw, float binsPerRbw)
        {
            const int MAX_FFT_SIZE = 256;

            double binSpacing = (m_config.ResolutionBW) / binsPerRbw;

            double log2NboDs = Math.Log(feldsparRate / (oversamplingRate * binSpacing), 2);
            
            int maxFftSize = (int)Math.Pow(2.0, Math.Floor(log2NboDs));

            if (rbw <= 10.0)
            {
                return _maxFftSize;
            }

            if (maxFftSize > MAX_FFT_SIZE)
            {
                return MAX_FFT_SIZE;
            }

            return maxFftSize;
        }

        /// <summary>
        /// Same base limit as the four-argument overload, with a floor of 32, followed by frequency
        /// caps. Below 150 kHz the limit is 64, or 32 when RBW is at least 1 kHz and the start is
        /// at or below 70 kHz. From 150 kHz to 2 MHz it is 32 for RBW above 9 kHz, else 64. From 30
        /// MHz to 1 GHz it is 1024 for RBW up to 9 kHz. Everything else is capped at 256, and RBW
        /// of 10 Hz or less returns 1024 first.
        /// </summary>
        protected virtual int MaxSFftSize(double feldsparRate, double oversamplingRate, double rbw, float binsPerRbw, double startFreq)
        {
            const int MIN_FFT_SIZE = 32;
            const int MAX_FFT_SIZE = 256;

            double binSpacing = (m_config.ResolutionBW) / binsPerRbw;

            double log2NboDs = Math.Log(feldsparRate / (oversamplingRate * binSpacing), 2);
            
            int maxFftSize = Math.Max((int)Math.Pow(2.0, Math.Floor(log2NboDs)), MIN_FFT_SIZE);

            if (rbw <= 10.0)
            {
                return _maxFftSize;
            }

            if (startFreq < 150e3)
            {
                if (rbw >= 1000.0 && startFreq <= 70e3)
                {
                    return 32;
                }

                if (maxFftSize > 64)
                {
                    return 64;
                }

                return maxFftSize;
            }

            if (startFreq >= 150e3 && startFreq <= 2e6)
            {
                if (rbw > 9e3)
                {
                    if (maxFftSize > 32)
                    {
                        return 32;
                    }

                    return maxFftSize;
                }

                if (maxFftSize > 64)
                {
                    return 64;
                }

                return maxFftSize;
            }

            if (startFreq >= 30e6 && startFreq < 1e9)
            {
                // Exact comparison: only a configured RBW of exactly 120 kHz takes this path,
                // getting 256 for spans up to 30 MHz and 512 otherwise.
                if (rbw == 120e3)
                {
                    if (m_spec.span <= 30e6)
                    {
                        return 256;
                    }

                    return 512;
                }

                if (rbw <= 9e3)
                {
                    return _maxFftSize;
                }
            }

            if (maxFftSize > MAX_FFT_SIZE)
            {
                return MAX_FFT_SIZE;
            }

            return maxFftSize;
        }

        /// <summary>
        /// Frequency of the first kept bin when the FFT is centered on centerFreq: half an FFT
        /// below the center plus ceil(10%)-1 bins. Example: FFTSize 256 at 2250 Hz bins gives
        /// centerFreq minus 128 bins plus 25 bins.
        /// </summary>
        protected double GetStartSFftFreq(double centerFreq, double rbw, float binsPerRbw, int fftSize)
        {
            double binSpacing = (m_config.ResolutionBW) / binsPerRbw;

            double offsetFromCenter = centerFreq - ((fftSize / 2) * binSpacing);
            
            return offsetFromCenter + ((Math.Ceiling(0.1 * fftSize) - 1.0) * binSpacing);
        }

        /// <summary>
        /// Matching last kept bin: floor(90%)-1 bins above the FFT's lowest bin, which is 229 bins
        /// for FFTSize 256.
        /// </summary>
        protected double GetStopSFftFreq(double centerFreq, double rbw, float binsPerRbw, int fftSize)
        {
            double binSpacing = (m_config.ResolutionBW) / binsPerRbw;

            double offsetFromCenter = centerFreq - ((fftSize / 2) * binSpacing);
            
            return offsetFromCenter + ((Math.Floor(0.9 * fftSize) - 1.0) * binSpacing);
        }

        /// <summary>
        /// Chooses the band plan by start frequency: E from 1 GHz, CD from 30 MHz, B from 150 kHz,
        /// and A below that. GetRealCF then shifts the planned center so the start sits on the bin
        /// grid.
        /// </summary>
        protected double GetRFCenterFreq(double startFreq, double rbw, float binsPerRbw)
        {
            double optimalCF = 0.0;

            if (startFreq >= 1e9)
            {
                optimalCF = GetBandECenterFrequency(startFreq, binsPerRbw);
            }
            else if (startFreq >= 30e6)
            {
                optimalCF = GetBandCDCenterFrequency(startFreq, binsPerRbw);
            }
            else if (startFreq >= 150e3)
            {
                optimalCF = GetBandBCenterFreq(startFreq, binsPerRbw);
            }
            else
            {
                optimalCF = GetBandACenterFrequency(startFreq, binsPerRbw);
            }

            return GetRealCF(startFreq, optimalCF, rbw, binsPerRbw);
        }

        /// <summary>
        /// Splits a fixed block (37.5 kHz for 2 bins per RBW, otherwise 18.75 kHz) into equal
        /// sub-blocks no wider than the usable FFT width and returns the center of the sub-block
        /// holding startFreq. Example: 200 Hz RBW gives an FFT width of 2520 Hz, so divisor is 8
        /// and each sub-block is 2343.75 Hz. A 9 kHz start has index 3 and center 8203.125 Hz.
        /// </summary>
        protected double GetBandACenterFrequency(double startFreq, float binsPerRbw)
        {
            const double OPTIMAL_CF_FOR_BAND_A_1_25_BINS = 18750.0;
            const double OPTIMAL_CF_FOR_BAND_A_1_BINS = 37500.0;

            double binSpacingChunk = m_config.ResolutionBW / m_acqTD.NumberOfBinsPerRBW;
            double actualFFTwidth = GetFFTWidth(startFreq, binSpacingChunk, binsPerRbw);
            double optimalCF;

            if (binsPerRbw == 2)
            {
                double divisor = Math.Ceiling(OPTIMAL_CF_FOR_BAND_A_1_BINS / actualFFTwidth);
                int index = (int)Math.Floor(startFreq / (OPTIMAL_CF_FOR_BAND_A_1_BINS / divisor));

                if (index < 0)
                    index = 0;

                optimalCF = (1 / (2.0 * divisor) * OPTIMAL_CF_FOR_BAND_A_1_BINS) + (index * OPTIMAL_CF_FOR_BAND_A_1_BINS / divisor);
            }
            else
            {
                double divisor = Math.Ceiling(OPTIMAL_CF_FOR_BAND_A_1_25_BINS / actualFFTwidth);
                int index_1_25 = (int)Math.Floor(startFreq / (OPTIMAL_CF_FOR_BAND_A_1_25_BINS / divisor));

                if (index_1_25 < 0)
                    index_1_25 = 0;

                optimalCF = (1 / (2.0 * divisor) * OPTIMAL_CF_FOR_BAND_A_1_25_BINS) + (index_1_25 * OPTIMAL_CF_FOR_BAND_A_1_25_BINS / divisor);
            }

            return optimalCF;
        }

        /// <summary>
        /// Applies the same sub-block scheme as Band A over several regions from 150 kHz upward,
        /// each with its own origin and block width. Each branch returns the origin plus the center
        /// of the sub-block holding startFreq.
        /// </summary>
        protected double GetBandBCenterFreq(double startFreq, float binsPerRbw, int divisor = 1)
        {
            double binSpacingChunk = m_config.ResolutionBW / m_acqTD.NumberOfBinsPerRBW;
            double actualFFTwidth = GetFFTWidth(startFreq, binSpacingChunk, binsPerRbw);
            double optimalCF;

            if (startFreq >= 28.0e6)
            {
                double bandDivisor = Math.Ceiling(1e6 / (actualFFTwidth * 2 / 3));
                int index = (int)Math.Floor((startFreq - 28E6) / (2E6 / (bandDivisor * 3)));
                
                if (index < 0)
                    index = 0;

                optimalCF = 28.0e6 + ((1 / (2.0 * bandDivisor) * 1E6 * 2 / 3) + index * 1E6 * 2 / (bandDivisor * 3));
            }
            else if (startFreq >= 20.0e6)
            {
                double bandDivisor = Math.Ceiling(1.333E6 / (actualFFTwidth * 2));
                int index = (int)Math.Floor((startFreq - 20.0E6) / (1.333E6 / (bandDivisor * 2)));

                if (index < 0)
                    index = 0;

                optimalCF = 20.0e6 + ((1 / (2.0 * bandDivisor) * 1.333e6 / 2) + index * 1.333e6 / (bandDivisor * 2));
            }
            else if (startFreq >= 2.0e6)
            {
                double bandDivisor = Math.Ceiling(1.5E6 / (actualFFTwidth * 2));
                int index = (int)Math.Floor((startFreq - 2.0E6) / (1.5E6 / (bandDivisor * 2)));

                if (index < 0)
                    index = 0;

                optimalCF = 2.0e6 + ((1 / (2.0 * bandDivisor) * (1.5E6 / 2)) + index * 1.5E6 / (bandDivisor * 2));
            }
            else if (startFreq >= 1.0e6)
            {
                double bandDivisor = Math.Ceiling(1E6 / (actualFFTwidth * 2));
                int index = 0;

                if (bandDivisor > 50.0)
                {
                    // When sub-blocks are many (bandDivisor above 50), a start within 0.5% of a
                    // sub-block width below a boundary is counted in the sub-block above it.
                    index = (int)Math.Floor((startFreq - 1.0E6) / (1E6 / (bandDivisor * 2)) + .005);
                }
                else
                {
                    index = (int)Math.Floor((startFreq - 1.0E6) / (1E6 / (bandDivisor * 2)));
                }

                if (index < 0)
                    index = 0;

                optimalCF = 1.0e6 + ((1 / (2.0 * bandDivisor) * (1e6 / 2)) + index * 1e6 / (bandDivisor * 2));
            }
            else if (m_config.ResolutionBW <= 9.0e3)
            {
                const double OPTIMAL_CF_FOR_BAND_B_150_15_BINS = 850.0E3;

                double bandDivisor = Math.Ceiling(OPTIMAL_CF_FOR_BAND_B_150_15_BINS / (actualFFTwidth * 2));
                double difference = (startFreq - 150.0E3) / (OPTIMAL_CF_FOR_BAND_B_150_15_BINS / (bandDivisor * 2));
                int index = (int)Math.Floor((startFreq - 150.0E3) / (OPTIMAL_CF_FOR_BAND_B_150_15_BINS / (bandDivisor * 2)));

                // A start within 1% of a sub-block width below a boundary is moved into the next
                // sub-block.
                if (difference - index >= 0.990000)
                    index++;

                if (index < 0)
                    index = 0;

                optimalCF = 150.0e3 + ((1 / (2.0 * bandDivisor) * 850E3 / 2.0) + index * 850E3 / (bandDivisor * 2));
            }
            else
            {
                const double OPTIMAL_CF_FOR_BAND_B_150_9_BINS = 1.56E6;

                double divisorOther = Math.Ceiling(OPTIMAL_CF_FOR_BAND_B_150_9_BINS / (actualFFTwidth * 2));
                int indexOther = (int)Math.Floor((startFreq - 150.0E3) / (OPTIMAL_CF_FOR_BAND_B_150_9_BINS / (divisorOther * 2)));

                if (indexOther < 0)
                    indexOther = 0;

                optimalCF = 150.0e3 + ((1 / (2.0 * divisorOther) * 1.56E6 / 2.0) + indexOther * 1.56E6 / (divisorOther * 2));
            }

            return optimalCF;
        }

        /// <summary>
        /// Same sub-block scheme for 30 MHz to 1 GHz, with blocks from 3 MHz to 9 MHz; divisor
        /// splits each sub-block further. Some regions begin their grid slightly below the region
        /// threshold, at 245.5, 66.5 and 35.75 MHz.
        /// </summary>
        protected double GetBandCDCenterFrequency(double startFreq, float binsPerRbw, int divisor = 1)
        {
            double binSpacingChunk = m_config.ResolutionBW / m_acqTD.NumberOfBinsPerRBW;
            double actualFFTwidth = GetFFTWidth(startFreq, binSpacingChunk, binsPerRbw);
            double optimalCF;

            if (startFreq >= 294.5e6)
            {
                double bandDivisor = Math.Ceiling(9e6 / (actualFFTwidth * divisor));
                int index = 0;

                if (bandDivisor > 5.0)
                {
                    // When there are more than 5 sub-blocks, a start within 0.06% of a sub-block
                    // width below a boundary counts as the next sub-block.
                    index = (int)Math.Floor((startFreq - 294.5E6) / (9E6 / (bandDivisor * divisor)) + .0006);
                }
                else
                {
                    index = (int)Math.Floor((startFreq - 294.5E6) / (9E6 / (bandDivisor * divisor)));
                }

                if (index < 0)
                    index = 0;

                optimalCF = 294.5e6 + ((1 / (2.0 * bandDivisor) * 9E6 / divisor) + index * 9E6 / (bandDivisor * divisor));
            }
            else if (startFreq >= 246.0e6)
            {
                double bandDivisor = Math.Ceiling(7e6 / (actualFFTwidth * divisor));
                int index = (int)Math.Floor((startFreq - 245.5E6) / (7E6 / (bandDivisor * divisor)));

                if (index < 0)
                    index = 0;

                optimalCF = 245.5e6 + ((1 / (2.0 * bandDivisor) * 7e6 / divisor) + index * 7e6 / (bandDivisor * divisor));
            }
            else if (startFreq >= 70.0e6)
            {
                double bandDivisor = Math.Ceiling(8E6 / (actualFFTwidth * divisor));
                int index = (int)Math.Floor((startFreq - 70.0E6) / (8E6 / (bandDivisor * divisor)));

                if (index < 0)
                    index = 0;

                optimalCF = 70.0e6 + ((1 / (2.0 * bandDivisor) * 8E6 / divisor) + index * 8E6 / (bandDivisor * divisor));
            }
            else if (startFreq >= 67.0e6)
            {
                double bandDivisor = Math.Ceiling(5e6 / (actualFFTwidth * divisor));
                int index = (int)Math.Floor((startFreq - 66.5E6) / (5E6 / (bandDivisor * divisor)));

                if (index < 0)
                    index = 0;

                optimalCF = 66.5e6 + ((1 / (2.0 * bandDivisor) * 5e6 / divisor) + index * 5e6 / (bandDivisor * divisor));
            }
            else if (startFreq >= 39.0e6)
            {
                double bandDivisor = Math.Ceiling(4e6 / (actualFFTwidth * divisor));
                int index = (int)Math.Floor((startFreq - 39.0E6) / (4E6 / (bandDivisor * divisor)));

                if (index < 0)
                    index = 0;

                optimalCF = 39.0e6 + ((1 / (2.0 * bandDivisor) * 4e6 / divisor) + index * 4e6 / (bandDivisor * divisor));
            }
            else if (startFreq >= 36.0e6)
            {
                double bandDivisor = Math.Ceiling(3.5e6 / (actualFFTwidth * divisor));
                int index = (int)Math.Floor((startFreq - 35.75E6) / (3.5E6 / (bandDivisor * divisor)));

                if (index < 0)
                    index = 0;

                optimalCF = 35.75e6 + ((1 / (2.0 * bandDivisor) * 3.5e6 / divisor) + index * 3.5e6 / (bandDivisor * divisor));
            }
            else
            {
                double bandDivisor = Math.Ceiling(3e6 / (actualFFTwidth * divisor));
                int index = (int)Math.Floor((startFreq - 30.0E6) / (3E6 / (bandDivisor * divisor)));

                if (index < 0)
                    index = 0;

                optimalCF = 30.0e6 + ((1 / (2.0 * bandDivisor) * 3e6 / divisor) + index * 3e6 / (bandDivisor * divisor));
            }

            return optimalCF;
        }

        /// <summary>
        /// Uses 12.5 MHz blocks with origins at 1, 3.6, 4.3 and 4.8 GHz. The exception is 4.3 GHz
        /// to 4.8 GHz on platforms whose FreqMax exceeds 27 GHz, which uses 3.125 MHz blocks.
        /// </summary>
        protected double GetBandECenterFrequency(double startFreq, float binsPerRbw)
        {
            double binSpacingChunk = m_config.ResolutionBW / m_acqTD.NumberOfBinsPerRBW;
            double actualFFTwidth = GetFFTWidth(startFreq, binSpacingChunk, binsPerRbw);
            double divisor = Math.Ceiling(12.5E6 / actualFFTwidth);

            if (startFreq >= 4.8e9)
            {
                int index = (int)Math.Floor((startFreq - 4.8E9) / (12.5E6 / divisor));

                if (index < 0)
                    index = 0;

                return 4.8e9 + ((1 / (2 * divisor) * 12.5E6) + index * 12.5E6 / divisor);
            }

            if (startFreq >= 4.3e9)
            {
                if ((double)m_platformConfig["FreqMax"] > 27e9)
                {
                    divisor = Math.Ceiling(3.125E6 / actualFFTwidth);
                    int index = (int)Math.Floor((startFreq - 4.3E9) / (3.125E6 / divisor));

                    if (index < 0)
                        index = 0;

                    return 4.3e9 + ((1 / (2 * divisor) * 3.125E6) + index * 3.125E6 / divisor);
                }
                else
                {
                    divisor = Math.Ceiling(12.5E6 / actualFFTwidth);

                    int index = (int)Math.Floor((startFreq - 4.3E9) / (12.5E6 / divisor));

                    if (index < 0)
                        index = 0;

                    return 4.3e9 + ((1 / (2 * divisor) * 12.5E6) + index * 12.5E6 / divisor);
                }
            }

            if (startFreq >= 3.6e9)
            {                
                int index = (int)Math.Floor((startFreq - 3.6E9) / (12.5E6 / divisor));

                if (index < 0)
                    index = 0;

                return 3.6e9 + ((1 / (2 * divisor) * 12.5E6) + index * 12.5E6 / divisor);
            }

            {
                int index = (int)Math.Floor((startFreq - 1E9) / (12.5E6 / divisor));

                if (index < 0)
                    index = 0;

                return 1e9 + ((1 / (2 * divisor) * 12.5E6) + index * 12.5E6 / divisor);
            }
        }

        /// <summary>
        /// Above 3.6 GHz, the band-E plan applies even on the non-preselected path. Below that, the
        /// center is placed so the start lands ceil(pctLeftOver*fftSize) bins above the FFT's
        /// lowest bin, the first bin ProcessRawData keeps. For example, fftSize 256 with 203 points
        /// puts the center 101 bins above the start.
        /// </summary>
        protected double GetRFCenterFreq(double startFreq, double rbw, float binsPerRbw, int fftSize, int points)
        {
            if (startFreq >= 3.6e9)
            {
                double optimalCF = GetBandECenterFrequency(startFreq, binsPerRbw);               
                return GetRealCF(startFreq, optimalCF, rbw, binsPerRbw);
            }

            double binSpacing = m_config.ResolutionBW / binsPerRbw;
            
            double pctLeftOver = (1 - (points / (double)fftSize)) / 2.0;
            double cf = startFreq - Math.Ceiling(pctLeftOver * fftSize) * binSpacing + (fftSize / 2) * binSpacing;
            
            // A chunk starting below 3.6 GHz is never centered above 3.6 GHz.
            if (startFreq < 3.6e9 && cf >= 3.6e9)
            {
                cf = 3.6e9;
            }

            return cf;
        }

        /// <summary>
        /// Moves optimalCF by less than one bin so that startFreq lies a whole number of bins from
        /// the result. When the start is below the center, it snaps to the nearer grid point.
        /// Example: 2250 Hz bins, start 1,000,000 and optimal 1,003,000 leave a 750 Hz remainder,
        /// under half a bin, so the result is 1,002,250, exactly one bin above the start.
        /// </summary>
        protected double GetRealCF(double startFreq, double optimalCF, double rbw, float binsPerRbw)
        {
            double binSpacing = m_config.ResolutionBW / binsPerRbw;
            int bins = (int)Math.Abs((optimalCF - startFreq) / binSpacing);

            double cf = optimalCF;

            if (binSpacing * bins != optimalCF - startFreq)
            {
                double overlapCF = startFreq;

                // When the start is above optimalCF, overlapCF never exceeds the start, so the
                // else branch below shifts the center up by the remainder.
                if (startFreq > optimalCF)
                {
                    overlapCF = optimalCF + (bins * binSpacing);
                }
                else
                {
                    overlapCF = optimalCF - (bins * binSpacing);
                }

                if (overlapCF - startFreq > 0.5 * binSpacing)
                {
                    cf = optimalCF + (1.0 - ((overlapCF - startFreq) / binSpacing)) * binSpacing;
                }
                else
                {
                    cf = optimalCF - (overlapCF - startFreq);
                }
            }
            return cf;
        }

        /// <summary>
        /// Number of bins in a 10 MHz band, endpoints included: 10 MHz at 2250 Hz bins gives 4444+1
        /// = 4445.
        /// </summary>
        protected int GetMaxPoints(double startFreq, double binSpacing)
        {
            const double BAND_WIDTH = 10E6;
            return (int)(BAND_WIDTH / binSpacing) + 1;
        }

        /// <summary>
        /// Number of points in the band-plan sub-block holding startFreq, endpoints included, using
        /// regions and block widths like those of the Band A/B/CD/E center methods. Below 150 kHz,
        /// the whole 37.5 kHz or 18.75 kHz block is used without subdivision. Example: 18.75 kHz at
        /// 50 Hz bins gives 376.
        /// </summary>
        protected int GetMaxPoints(double startFreq, double binSpacing, int binsPerRbw, int divisor = 1)
        {
            double bandWidth = 0.0;
            double fftWidth = GetFFTWidth(startFreq, binSpacing, binsPerRbw);

            if (startFreq >= 4.8e9)
            {
                double divisorB = Math.Ceiling(12.5E6 / (fftWidth * divisor));
                bandWidth = (12.5E6 / (divisorB * divisor));
            }
            else if (startFreq >= 4.3e9)
            {
                if ((double)m_platformConfig["FreqMax"] > 27e9)
                {
                    double divisorB = Math.Ceiling(3.125E6 / (fftWidth * divisor));
                    bandWidth = 3.125E6 / (divisorB * divisor);
                }
                else
                {
                    double divisorB = Math.Ceiling(12.5E6 / (fftWidth * divisor));
                    bandWidth = 12.5E6 / (divisorB * divisor);
                }
            }
            else if (startFreq >= 3.6e9)
            {
                double divisorB = Math.Ceiling(12.5E6 / (fftWidth * divisor));
                bandWidth = 12.5E6 / (divisorB * divisor);
            }                        
            else if (startFreq >= 1.0e9)
            {
                double divisorB = Math.Ceiling(12.5E6 / (fftWidth * divisor));
                bandWidth = 12.5E6 / (divisorB * divisor);
            }
            else if (startFreq >= 294.5e6)
            {
                double divisorC = Math.Ceiling(9E6 / (fftWidth * divisor));
                bandWidth = 9E6 / (divisorC * divisor);
            }
            else if (startFreq >= 246.0e6)
            {
                double divisorC = Math.Ceiling(7E6 / (fftWidth * divisor));
                bandWidth = 7E6 / (divisorC * divisor);
            }
            else if (startFreq >= 70.0e6)
            {
                double divisorC = Math.Ceiling(8E6 / (fftWidth * divisor));
                bandWidth = 8E6 / (divisorC * divisor);
            }
            else if (startFreq >= 67.0e6)
            {
                double divisorC = Math.Ceiling(5E6 / (fftWidth * divisor));
                bandWidth = 5E6 / (divisorC * divisor);
            }
            else if (startFreq >= 39.0e6)
            {
                double divisorC = Math.Ceiling(4E6 / (fftWidth * divisor));
                bandWidth = 4E6 / (divisorC * divisor);
            }
            else if (startFreq >= 36.0e6)
            {
                double divisorC = Math.Ceiling(3.5E6 / (fftWidth * divisor));
                bandWidth = 3.5E6 / (divisorC * divisor);
            }
            else if (startFreq >= 30.0e6)
            {
                double divisorC = Math.Ceiling(3E6 / (fftWidth * divisor));
                bandWidth = 3E6 / (divisorC * divisor);
            }
            else if (startFreq >= 28.0e6)
            {
                double divisorB = Math.Ceiling(2E6 / (fftWidth * 3));
                bandWidth = 2E6 / (divisorB * 3);                
            }
            else if (startFreq >= 20.0e6)
            {
                double divisorB = Math.Ceiling(1.333E6 / (fftWidth * 2));
                bandWidth = 1.333E6 / (divisorB * 2);
            }
            else if (startFreq >= 2.0e6)
            {
                double divisorB = Math.Ceiling(1.5E6 /  (fftWidth * 2));
                bandWidth = 1.5E6 / (divisorB * 2);
            }
            else if (startFreq >= 1.0e6)
            {
                double divisorB = Math.Ceiling(1.0E6 / (fftWidth * 2));
                bandWidth = 1.0E6 / (divisorB * 2);
            }
            else if (startFreq >= 150.0E3)
            {
                double divisorB = 0.0;

                if (m_config.ResolutionBW <= 9e3)
                {
                    divisorB = Math.Ceiling(850E3 / (fftWidth * 2));
                    bandWidth = 850E3 / (divisorB * 2);
                }
                else
                {
                    divisorB = Math.Ceiling(1.56E6 / (fftWidth * 2));
                    bandWidth = 1.56E6 / (divisorB * 2);
                }
            }
            else if (binsPerRbw == 2)
            {
                bandWidth = 37500.0;
            }
            else           
            {
                bandWidth = 18750.0;
            }

            return (int)(bandWidth / binSpacing) + 1;
        }        
        
        /// <summary>
        /// Usable FFT width: 80% of (FFTSize-1) bins, so 64 bins at 50 Hz give 2520 Hz. Because it
        /// calls FindActualFFTSize, PercentOverlap and AvailableIFBW must already be set on the
        /// request.
        /// </summary>
        private double GetFFTWidth(double startFreq, double binSpacing, float binsPerRbw)
        {
            int fftSize = FindActualFFTSize(binsPerRbw, startFreq);
            
            double fftwidth = (0.8 * (fftSize - 1) * binSpacing);

            return fftwidth;
        }
        
        #endregion

        #endregion

        /// <summary>
        /// Stores what ProcessRawData later reads: overload flags, the three detector arrays, the
        /// EMC point count and, with noise correction on, the predicted-noise traces. It also
        /// returns the acquisition point count and the sample rate.
        /// </summary>
        protected override PhysicsInformation[] TechSpecificComplete(RfIQAcqBuffer.RfIQAcqBufferEventArgs buf, out int acqPoints, out double actualSampleRate)
        {
            PhysicsInformation[] physicsInformation = buf.TDSAttributes.ResultInformation;
            
            m_ADCOverload = buf.TDSAttributes.ADCOverRange;
            m_RFPreselectorOverload = buf.TDSAttributes.RFPreselInputOverload;

            acqPoints = buf.TDSAttributes.AcquisitionPoints;
            // The sample rate is the reciprocal of the sample interval; for example, 10 ns gives
            // 100 MHz.
            actualSampleRate = 1.0 / buf.TDSAttributes.SampleInterval;

            m_tdsData1 = buf.Data1.StdArray;
            m_tdsData2 = buf.Data2.StdArray;
            m_tdsData3 = buf.Data3.StdArray;

            if (buf.TDSAttributes != null)
            {
                m_emcDataPoints = buf.TDSAttributes.EMCDataPoints;

                if (ShouldDoNfe())
                {
                    _predictedNoise = buf.TDSAttributes.PredictedNoiseTraces;
                }
            }
            return physicsInformation;
        }

  	}
}
