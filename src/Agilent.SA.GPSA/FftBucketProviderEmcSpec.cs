using System;
using System.Collections;
using Agilent.SA.MAC;
using Agilent.SA.MAC.Bucks;
using Agilent.SA.Types;
using Agilent.Physics;
using Agilent.SAPhysics.EMCMonitorSpectrum;
using System.Collections.Concurrent;

namespace Agilent.SA.GPSA
{
    /// <summary>
    /// Class for EMC MonitorSpectrum.
    /// </summary>
    internal class FftBucketProviderEmcSpec : FftBucketProvider
    {
        /// <summary>
        /// request with DSP resource reservation
        /// </summary>
        EMCMonitorSpectrumRequest m_acqMS = null;

        /// <summary>
        /// Holds the meter result
        /// </summary>
        float[] m_meterResult = new[] { 0.0f, 0.0f, 0.0f, 0.0f, 0.0f, 0.0f };

        /// <summary>
        /// Constructor.
        /// </summary>
        public FftBucketProviderEmcSpec(
            Physics.PhysicsRequestFactory physics,
            Hashtable platformConfig,
            ArrayManagerObserver parentArrManObserver,
            FftConfigType config,
            object syncRoot,
            bool allowFftManualSweepTime = false)
            : base(physics, platformConfig, parentArrManObserver, config, syncRoot, allowFftManualSweepTime)
        {
        }

        /// <summary>
        /// The acquisition technique.
        /// </summary>
        public override AcquisitionTech AcquisitionTech { get { return AcquisitionTech.Meter; } }

        /// <summary>
        /// Dispose all unmanaged resources.
        /// </summary>
        /// <param name="disposing">If true, dispose owned objects.</param>
        protected override void Dispose(bool disposing)
        {
            // Detach the same handlers that CreateRequests attached, so the request raises no more
            // events into this provider once it is disposed.
            if (disposing)
            {
                m_acqMS.Triggered -= m_triggeredHandler;
                m_acqMS.WaitForTrigger -= m_waitForTriggerHandler;
                m_acqMS.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Create the physics requests for this fft technology.
        /// </summary>
        protected override void CreateRequests()
        {
            // create request -- do not use pooled requests for EMC
            m_acqMS = (EMCMonitorSpectrumRequest)m_physics.ConstructRequest("EMCMonitorSpectrum");
            // These two subscriptions are undone in Dispose; keep both lists in step.
            m_acqMS.Triggered += m_triggeredHandler;
            m_acqMS.WaitForTrigger += m_waitForTriggerHandler;

            // create ACQ buffer
            m_acqBuffer = new RfIQAcqBuffer(m_acqMS);
            m_acqBuffer.AddParentArrayManagerObserver(m_arrManObserver);

            // m_acq should be always a virtual interface to one of the actual FFT requests
            m_acq = m_acqMS;
            // Hooked up only after m_acq points at the EMC request, so the base class sees that
            // request from the first data event on.
            m_acqBuffer.NewData += m_newDataHandler;
        }

        /// <summary>
        /// Additional technology specific setup on a per-chunk basis. Called once per chunk.
        /// </summary>
        protected override void ProviderSetupChunkCustom(bool bandExtend)
        {
            // Set real IF type
            m_acqMS.IFType = IFTypes.IF_300Hz4MHz;

            // setup acquisition
            m_acqMS.CenterFrequency = m_config.CenterFrequency;     // assume same cf for every chunk

            // compute rbw for corner bin to ensure adequate emc accuracy
            double correctedRBW = m_config.MeterRBW / 4.0;

            // set safe values to avoid exceptions
            m_acqMS.NumberOfBinsPerRBW = 4;
            // For the fixed 4 bins per RBW, overlap rises as RBW falls; see GetPercentOverlap for
            // the thresholds.
            m_acqMS.PercentOverlap = FftBucketProviderEmcSpec.GetPercentOverlap(m_config.MeterRBW);

            // m_config.Span should be below 10*m_config.MeterRBW, but this is not always the case
            // thus, it is fixed here by choosing the larger of both values to set FFTSize properly
            double maxSpan = 1.25 * Math.Max(m_config.Span, 10 * m_config.MeterRBW);

            // compute fft size from span and corner bin rbw
            double fftsize = maxSpan / correctedRBW;

            // work around for issue around 150kHz
            if ((m_acqMS.CenterFrequency > 150000) && m_acqMS.CenterFrequency < 160000)
            {
                // Replaces the span-based size in this band only; it is still rounded to a power
                // of two below. Example without this override: Span 100 kHz and MeterRBW 9 kHz
                // give a corner RBW of 2250 Hz and maxSpan 1.25 * 100 kHz = 125 kHz, so fftsize is
                // about 55.6 before rounding.
                fftsize = 500;
            }

            // use power of two for acceleration
            m_acqMS.FFTSize = m_directive.MinPowerOfTwo(fftsize);

            // BW based on power of two
            double maxBW = m_acqMS.FFTSize * correctedRBW;    //set BW based on FFT_Points

            // add margin for rbw filters
            m_acqMS.AcquisitionPoints = (int)Math.Ceiling((maxBW * m_spec.winShapeFactor3dB) / m_config.ResolutionBW);

            // set actual rbw
            m_acqMS.RBW = m_config.MeterRBW;

            // set sweep time
            m_acqMS.DwellTime = m_config.SweepTime;

            // set detector modes
            m_acqMS.NumDetectors = m_config.NumDetectors;
            m_acqMS.DetectorMode1 = Rules.PhysicsTypeRules.ToPhysicsEMI(m_config.Detector1);
            m_acqMS.DetectorMode2 = Rules.PhysicsTypeRules.ToPhysicsEMI(m_config.Detector2);
            m_acqMS.DetectorMode3 = Rules.PhysicsTypeRules.ToPhysicsEMI(m_config.Detector3);
            m_acqMS.MeterMeasCount = m_config.MeterMeasCount;

            // generic configuration for Meter measurements (CSP)
            const double preselectorMax = 3.6e9; // Hz
            // Nominal center of chunk m_chunkM: the coverage start plus (m - 0.5) spacings.
            // Example: cf 1 GHz, coverageSpan 10 MHz, chunkSpacing 10 MHz, chunk 1 gives 995 MHz +
            // 5 MHz = 1 GHz.
            var nomCentFreq = (m_spec.cf - m_spec.coverageSpan / 2.0F) + ((m_chunkM - 0.5) * m_spec.chunkSpacing);

            // This writes m_config, so the preselector stays off for later setups; nothing here
            // turns it back on.
            if (nomCentFreq > preselectorMax)
            {
                // Automatically turn off the YTF, since the frequency is outside its tunable functionality
                m_config.SAInputOutputs.UseRFPreselector = false;
            }

            if (m_config.UsePrefilter)
            {
                // Three bands by center frequency: up to 150 kHz, up to 30 MHz, and above. Both
                // bounds are inclusive.
                if (m_acqMS.CenterFrequency <= 150000)                   // <=150kHz
                {
                    m_acqMS.PreFilterEnable = Agilent.SAPhysics.IQPairs.PreFilterEnable.Enable_5010Hz;
                    m_acqMS.PreFilterBW = 5010.0;        // 150kHz prefilter cutoff
                }
                else if (m_acqMS.CenterFrequency <= 30000000)            // 150kHz< x <=30Mhz
                {
                    m_acqMS.PreFilterEnable = Agilent.SAPhysics.IQPairs.PreFilterEnable.Enable_5010Hz;
                    m_acqMS.PreFilterBW = 514900.0;      // 30Mhz prefilter cutoff
                }
                else                                                    //>30Mhz
                {
                    m_acqMS.PreFilterEnable = Agilent.SAPhysics.IQPairs.PreFilterEnable.Bypass;
                }
            }
            else // do not use prefilter for any center frequency
            {
                m_acqMS.PreFilterEnable = Agilent.SAPhysics.IQPairs.PreFilterEnable.Bypass;
            }

            // Set Custom (possibly mapped) LO Mode now
            m_config.LoMode = PlatformDatabase.LOMappingUtility.DetermineMappedLOMode(m_config.DetermineLoMode,
                                                                                      m_config.LoMode,
                                                                                      m_platformConfig,
                                                                                      m_config.PhaseNoiseOpt,
                                                                                      m_tech,
                                                                                      m_config.Span,
                                                                                      m_acq.IFBW,
                                                                            m_config.PNOMappingTable);
        }

        protected override void ValidatePhysicsData(int acqPoints, RfIQAcqBuffer.RfIQAcqBufferEventArgs buf, double actualSampleRate)
        {
            // Do nothing. Validation of physics FFT_POINTS is not necessary.
        }

        /// <summary>
        /// Force this provider to always do a single chunk acquisition. (e.g. MeterSpectrum)
        /// </summary>
        protected override bool ShouldForceSingleChunk()
        {
            // With a single chunk, ProviderLastChunkProcessing runs right after the only
            // acquisition, and m_meterResult holds that acquisition's values.
            return true;
        }

        /// <summary>
        /// Converts RBW in Hz to percent overlap required by physics
        /// </summary>
        /// <param name="rbw">Hertz</param>
        /// <returns>Percent overlap.</returns>
        public static double GetPercentOverlap(double rbw)
        {
            // Thresholds are inclusive and checked from the largest RBW down. Examples: 120 kHz
            // gives 96.2, 9 kHz gives 97.0, and anything below 9 kHz gives 99.5.
            if (rbw >= 1.0e6) return 91.6;
            if (rbw >= 120.0e3) return 96.2;
            if (rbw >= 9.0e3) return 97.0;
            return 99.5;
        }

        /// <summary>
        /// Signals Overload event for ADC and RF Preselector if required
        /// </summary>
        protected override void SignalChunkOverload()
        {
            if (m_ADCOverload) SignalOverload();
            if (m_RFPreselectorOverload) SignalRFPreselOverload();
        }

        /// <summary>
        /// Post process the trace buffer after the the completion of the last chunk.
        /// Override to perform class specific processing as required.
        /// </summary>
        /// <param name="traces">The trace buffer.</param>
        protected override void ProviderLastChunkProcessing(Spectrum[] traces)
        {
            // Layout of the last trace: Y[0..2] are meter values, Y[3..5] are bar values and Y[6]
            // is the shape factor. Slots for detectors that are not in use become NaN.
            // NumDetectors must be at most 3, and Y must have at least 7 entries.
            int detectorIndex;

            // make place holder for invisble traces -- meter assumes 3 detectors
            for (detectorIndex = 0; detectorIndex < m_config.NumDetectors; detectorIndex++)
                traces[m_config.SimultaneousTraces - 1].Y[detectorIndex] = m_meterResult[detectorIndex];

            // Continues from NumDetectors and fills the remaining meter slots.
            for (; detectorIndex < 3; detectorIndex++)
                traces[m_config.SimultaneousTraces - 1].Y[detectorIndex] = float.NaN;

            // Reset to 0 for the bar half, which starts at offset 3.
            for (detectorIndex = 0; detectorIndex < m_config.NumDetectors; detectorIndex++)
                traces[m_config.SimultaneousTraces - 1].Y[detectorIndex + 3] = m_meterResult[detectorIndex + 3];

            for (; detectorIndex < 3; detectorIndex++)
                traces[m_config.SimultaneousTraces - 1].Y[detectorIndex + 3] = float.NaN;

            // set FFT CSWR after measurement
            traces[m_config.SimultaneousTraces - 1].Y[6] = m_spec.winShapeFactor3dB;

        }

        /// <summary>
        /// Do technology-specific drain tasks after acquiring buffer from Array Manager.
        /// </summary>
        protected override PhysicsInformation[] TechSpecificComplete(RfIQAcqBuffer.RfIQAcqBufferEventArgs buf, out int acqPoints, out double actualSampleRate)
        {
            // Calculate centerfrequency for current chunk
            var nomCentFreq = (m_spec.cf - m_spec.coverageSpan / 2.0F) + ((m_chunkM - 0.5) * m_spec.chunkSpacing);
            // Uses the same nominal chunk center as ProviderSetupChunkCustom.
            buf.EMCAttributes.setCenterFrequency(nomCentFreq);

            // Copy physics returned info (useful for debugging)
            var info = buf.EMCAttributes.ResultInformation;

            // Check overload status
            m_ADCOverload = buf.EMCAttributes.ADCOverRange;
            m_RFPreselectorOverload = buf.EMCAttributes.RFPreselInputOverload;
            // A retry is wanted when either the ADC or the RF preselector reports an overload.
            m_overloadNeedsRetry = m_ADCOverload || m_RFPreselectorOverload ? true : false;

            // get actual acq length and sample rate with this chunk's results (required for trcmath)
            acqPoints = buf.EMCAttributes.AcquisitionPoints;
            actualSampleRate = 1 / buf.EMCAttributes.SampleInterval;

            // store the meter results
            m_meterResult[0] = (float)buf.EMCAttributes.Meter1;
            // Slot order 0-2 meter and 3-5 bar must match the reads in
            // ProviderLastChunkProcessing.
            m_meterResult[1] = (float)buf.EMCAttributes.Meter2;
            m_meterResult[2] = (float)buf.EMCAttributes.Meter3;
            m_meterResult[3] = (float)buf.EMCAttributes.Bar1;
            m_meterResult[4] = (float)buf.EMCAttributes.Bar2;
            m_meterResult[5] = (float)buf.EMCAttributes.Bar3;

            // Set the Demod state
            buf.EMCAttributes.setAudioEnable(m_config.AD_AudioEnable);
            // Demod parameters are sent only while audio is enabled. Otherwise only the Disable
            // state is set, and the earlier demod values are left unchanged.
            if (m_config.AD_AudioEnable)
            {
                buf.EMCAttributes.setDemodRBW(m_config.AD_RBW3dB);
                buf.EMCAttributes.setDemodType(Rules.PhysicsTypeRules.AnalogDemodTypeToPhysics(m_config.AD_DemodType));
                // Continuous demod runs enabled; otherwise it waits for a trigger.
                buf.EMCAttributes.setDemodState(m_config.AD_Continuous ? Agilent.SAPhysics.AnalogDemod.DemodState.Enable : Agilent.SAPhysics.AnalogDemod.DemodState.Trigger);
                buf.EMCAttributes.setDeEmphasisEnable(m_config.AD_DeEmphasisEnable);
                buf.EMCAttributes.setDeEmphasis(m_config.AD_DeEmphasis);
            }
            else
                buf.EMCAttributes.setDemodState(Agilent.SAPhysics.AnalogDemod.DemodState.Disable);

            return info;
        }
    }
}
