/*
 * Runs a power measurement as one physics "Power" request wrapped in a PowerAcqBuffer, feeding the
 * results into the shared bucket-provider base. Setup copies sweep parameters into the request
 * under m_syncRoot, Initiate starts the buffer, and the buffer and request events come back
 * through PhysicsData, PhysicsComplete and PhysicsAbortComplete. Each returned power array is
 * copied into the first trace, and its channel power results go to the channel power collection.
 * m_physicsIdle records whether a request is outstanding, so repeated starts and completions can
 * be spotted. Setup must run before Initiate, since Initiate sizes the trace from the data amount
 * Setup stored.
 */
using System;
using System.Diagnostics;
using System.Collections;
using Agilent.SA.GPSA.Rules;
using Agilent.SA.GPSA.Core;
using Agilent.SA.MAC;
using Agilent.SA.Types;
using Agilent.SA.Utils;
using Agilent.Physics;
using Agilent.SAPhysics.Interfaces20;

using PHYS = Agilent.SAPhysics.Power;

namespace Agilent.SA.GPSA
{
    /// <summary>
    /// Bucket provider whose acquisition is a single power request rather than a swept set of
    /// buckets.
    /// </summary>
    public class PowerBucketProvider : BucketProvider
    {
        PhysicsRequestFactory m_physics;
        PHYS.PowerRequest m_sweep;
        AcqBufferBase.AcqBufferCompleteEventHandler m_completeHandler;
        AcqBufferBase.AcqBufferNewDataEventHandler m_newDataHandler;
        AbortCompleteEventHandler m_abortCompleteHandler;
        EventHandler m_triggeredHandler;
        WaitForTriggerEventHandler m_waitForTriggerHandler;
        Detector[] m_activeDets;

        /// <summary>
        /// Reset to zero by each Initiate and read back in ProcessRawData.
        /// </summary>
        int m_physicalValid;
        protected static TraceSwitch m_debugSwept = new DiagTraceSwitch("PowerBucketProvider", "Power Bucket Provider");
        /// <summary>
        /// False from Initiate until PhysicsComplete or PhysicsAbortComplete, so a second Initiate
        /// or a second completion while in that state is logged as redundant.
        /// </summary>
        private bool m_physicsIdle = true;

        bool m_gotOverload;
        private bool m_skipPhysicsCompleteADCOverload;
        public bool SkipPhysicsCompleteADCOverload
        {
            get { return m_skipPhysicsCompleteADCOverload; }
            set { m_skipPhysicsCompleteADCOverload = value; }
        }

        /// <summary>
        /// Capacity handed to the acquisition buffer once, at construction.
        /// </summary>
        private int m_maxDataAmount;
        /// <summary>
        /// Point count for the current setup, used both to resize the trace in Initiate and to
        /// configure the buffer.
        /// </summary>
        private int m_dataAmount;

        public PHYS.PowerRequest BucketsRequest
        {
            get { return m_sweep; }
        }

        /// <summary>
        /// When physics is null, no request, buffer or event handlers are created; only the
        /// detector array and the noise-correction flag are set.
        /// </summary>
        public PowerBucketProvider(PhysicsRequestFactory physics, Hashtable platformConfig,
            ArrayManagerObserver parentArrManObserver, object syncRoot, 
            int maxDataAmount)
            : base("PowerBucketProvider", platformConfig, parentArrManObserver, syncRoot)
        {
            m_debug = m_debugSwept;

            m_physics = physics;
            if (m_physics != null)
            {
                m_maxDataAmount = maxDataAmount;

                m_sweep = (PHYS.PowerRequest)m_physics.ConstructRequest("Power");
                m_acqBuffer = new PowerAcqBuffer(m_sweep, m_maxDataAmount);
                m_acqBuffer.AddParentArrayManagerObserver(parentArrManObserver);

                m_completeHandler = new AcqBufferBase.AcqBufferCompleteEventHandler(PhysicsComplete);
                m_newDataHandler = new AcqBufferBase.AcqBufferNewDataEventHandler(PhysicsData);
                m_acqBuffer.Complete += m_completeHandler;

                // The shim-wrapped delegates are kept in fields because unsubscribing in Dispose
                // must pass the same delegate instances that were added here.
                m_triggeredHandler = PhysicsResultShim.Create(new EventHandler(PhysicsTriggered));
                m_waitForTriggerHandler = PhysicsResultShim.Create(new WaitForTriggerEventHandler(PhysicsWaitForTrigger));
                m_abortCompleteHandler = PhysicsResultShim.Create(new AbortCompleteEventHandler(PhysicsAbortComplete));

                m_sweep.Triggered += m_triggeredHandler;
                m_sweep.WaitForTrigger += m_waitForTriggerHandler;
                m_acqBuffer.AbortComplete += m_abortCompleteHandler;
            }

            m_activeDets = new Detector[3];
            m_canCorrectNoise = true;
        }

        /// <summary>
        /// Handlers are detached with the stored delegates before the request is disposed; the
        /// references are cleared whether or not disposing is true.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (m_acqBuffer != null)
                {
                    m_acqBuffer.Complete -= m_completeHandler;
                    m_acqBuffer.AbortComplete -= m_abortCompleteHandler;
                }

                if (m_sweep != null)
                {
                    m_sweep.Triggered -= m_triggeredHandler;
                    m_sweep.WaitForTrigger -= m_waitForTriggerHandler;
                    m_sweep.Dispose();
                }
            }

            m_physics = null;
            m_sweep = null;
            base.Dispose(disposing);
        }

        /// <summary>
        /// The base setup runs first, then every request property is written inside the lock so
        /// that Initiate cannot start with a half-applied configuration.
        /// </summary>
        public override void Setup(SweepParms p)
        {
            base.Setup(p);

            lock (m_syncRoot)
            {
                m_sweep.CenterFrequency = p.CenterFrequency;
                m_sweep.MechAttenuation = p.MechAttenuation;
                m_sweep.ElecAttBypass = p.BypassElecAttenuation;
                m_sweep.ElecAttenuation = p.ElecAttenuation;
                m_sweep.UsePreSelector = p.UsePreselector;

                // Only Detector1 matters here: LogP3p0 selects LowPass, and any other detector
                // leaves Normal.
                PowerDetectorType detType = PowerDetectorType.Normal;
                if (p.Detector1 == Detector.LogP3p0)
                    detType = PowerDetectorType.LowPass;
                m_sweep.DetectorType = detType;

                m_sweep.AcquisitionTime = p.SweepTime;
                m_sweep.LOMode = p.LoMode;
                m_sweep.IncludePowerSpectrum = p.IncludeSpectrum;
                m_sweep.IFType = IFTypes.Type32k;
                m_sweep.IFGain = p.IFGainOffset;
                m_sweep.ResolutionBW = (double)p.ResolutionBW;
                m_sweep.ResolutionBWMode = p.ResolutionBandwidthMode;
                m_sweep.MeasurementMethod = (PowerMeasurementMethodType)p.MeasurementMethod;
                m_sweep.Channels = p.Channels;
                m_sweep.PreAmpMode = p.PreampMode;
                m_sweep.DoNoiseCorrection = p.NoiseCorrections;
                m_sweep.TriggerSource = PhysicsTypeRules.ToPhysics(p.TriggerType);
                m_sweep.TriggerLevel = p.TriggerLevel;
                m_sweep.TriggerDelay = p.TriggerDelay;
                m_sweep.TriggerSlope = PhysicsTypeRules.ToPhysics(p.TriggerSlope);
                m_sweep.FrequencyReferenceSource = PhysicsTypeRules.ToPhysics(p.SAInputOutputs.FrequencyReferenceSource);
                m_sweep.ExternalReferenceFrequency = p.SAInputOutputs.ExternalReferenceFrequency;
                m_sweep.SecondInputAttenuation = p.SecondInputAttenuation;
                m_sweep.SignalInput = PhysicsTypeRules.ToPhysics(p.SAInputOutputs.RFSignalInput, p.SAInputOutputs.RFInputPort);

                // This must follow the SignalInput assignment above, because the front-end
                // calculation reads m_sweep.SignalInput. The peak power passed in is adjusted by
                // the external amplifier gain and the amplifier correction; for example 10 + 5 − 2
                // gives 13. Only element 0 of each ranging array is used.
                if (IoUtils.RFInputPowerRangingAvailable)
                {
                    Agilent.SAPhysics.PowerRanging.IFrontEndSetup feSetup;
                    feSetup = MAC.RFInputPowerRangeUtils.CalcFrontEndSetup( p.RFInputPowerRange.CenterFrequency[0],
                                                                            p.RFInputPowerRange.PeakPower[0] + p.ExtAmpGain - GetAmpCorValue( p.CenterFrequency ),
                                                                            p.RFInputPowerRange.PeakToAveragePowerRatio[0],
                                                                            p.RFInputPowerRange.MixerLevelOffset[0],
                                                                            p.RFInputPowerRange.RangingMode[0],
                                                                            m_sweep.SignalInput,
                                                                            p.RFInputPowerRange.FeGain[0] );
                    m_sweep.FrontEndSetup = feSetup;
                }
                // Without auto trigger the timeout is written as 0.0; with it, the auto trigger
                // time is used.
                if (p.AutoTrigger)
                {
                    m_sweep.TriggerTimeout = p.AutoTriggerTime;
                }
                else
                {
                    m_sweep.TriggerTimeout = 0.0;
                }

                // The same count goes to the buffer so that the data it returns matches the trace
                // size set in Initiate.
                m_dataAmount = p.DataAmount;
                ((PowerAcqBuffer)m_acqBuffer).DataAmount = m_dataAmount;
            }
        }

        public override PhysicsResultEventArgs PreviewSettings()
        {
            return null;
        }

        /// <summary>
        /// Under the lock this resizes trace 0, runs the base initiation, clears the overload and
        /// validity state, and turns off pipelined acquisition. A request already in flight is only
        /// logged; the new one still starts. Process is called after the lock is released.
        /// </summary>
        public override void Initiate(Spectrum[] traces, ChannelPowerCollection channelPower)
        {            
            Trace.WriteLineIf(m_debug.TraceVerbose, "Initiate", m_name);
            lock (m_syncRoot)
            {
                traces[0].Resize(m_dataAmount);
                base.Initiate(traces, channelPower);
                if (m_physicsIdle == false)
                {
                    Trace.WriteLineIf(m_debug.TraceError, "Redundant sweep requests (this is bad)", m_name);
                }

                ScpiDiagLogger.SegmentStart(this,Types.ScpiDiagLogger.Owners.Sweep,null,"Start PhysicsPower.Process()");

                m_physicsIdle = false;
                m_physicalValid = 0;

                m_overload = false;
                m_gotOverload = false;
                m_acqBuffer.PipelinedAcqEnabled = false;
            }

            m_acqBuffer.Process();
        }

        /// <summary>
        /// The base abort runs under the lock, and the buffer abort runs after it. Completion is
        /// reported later through PhysicsAbortComplete, while PhysicsData and PhysicsCompleteGuts
        /// drop any results that arrive once m_abort is set.
        /// </summary>
        public override void Abort()
        {
            lock (m_syncRoot)
            {
                Trace.WriteLineIf(m_debug.TraceInfo, "Aborting", m_name);
                ScpiDiagLogger.Mark(this,Types.ScpiDiagLogger.Owners.Sweep, "Aborting");
                base.Abort();
            }
            m_acqBuffer.Abort();
        }

        /// <summary>
        /// The only effect here is to raise an overload signal when m_gotOverload is set.
        /// </summary>
        public override void ProcessRawData()
        {
            lock (m_syncRoot)
            {
                int tracePoints = m_traces[0].NumValidPoints;
                int physValid = m_physicalValid;
                if (m_gotOverload)
                {
                    SignalOverload();
                }
            }
        }

        /// <summary>
        /// Copies the data into trace 0's Y array from index 0 and sets NumValidPoints to the data
        /// length; for example, 100 values give NumValidPoints 100. The Y array must hold at least
        /// that many values, which Initiate's resize to m_dataAmount provides. An ADC over-range
        /// flag raises an overload signal.
        /// </summary>
        private void AbsorbNewData(AcqBufferBase.AcqBufferEventArgs output)
        {
            PowerAcqBuffer.PowerBufferEventArgs powerOutput = (PowerAcqBuffer.PowerBufferEventArgs)output;
            Spectrum t = m_traces[0];
            powerOutput.data.CopyTo(t.Y, 0);
            t.NumValidPoints = powerOutput.data.Length;
            AbsorbChannelPowerMeasurements(powerOutput.channelPower);

            if (powerOutput.ADCOverRange)
            {
                SignalOverload();
            }
        }

        /// <summary>
        /// When no channel power collection was given to Initiate, the channel results are dropped.
        /// </summary>
        private void AbsorbChannelPowerMeasurements(double[] channels)
        {
            if (m_channelPower != null)
            {
                m_channelPower.SetChannelPowerResults(channels);
            }
        }

        /// <summary>
        /// A non-empty ResultInformation is reported as an acquisition error, but the data is still
        /// absorbed and signalled.
        /// </summary>
        private void PhysicsData(object sender, AcqBufferBase.AcqBufferEventArgs output)
        {
            ScpiDiagLogger.Mark(this, Types.ScpiDiagLogger.Owners.Sweep, "partial data received", "Start PhysicsSwept Complete");
            SweptAcqBufferBase.SweptAcqBufferEventArgs sweptData =
                (SweptAcqBufferBase.SweptAcqBufferEventArgs)output;

            lock (m_syncRoot)
            {
                if (m_abort)
                    return;
                if (sweptData.ResultInformation.Length > 0)
                {
                    SignalAcquisitionError(sweptData.ResultInformation);
                }
                AbsorbNewData(sweptData);
                SignalNewData();
            }
        }

        /// <summary>
        /// Runs without taking the lock; it marks the provider idle so that the next Initiate is
        /// not logged as redundant.
        /// </summary>
        private void PhysicsAbortComplete(object sender, object args)
        {
            ScpiDiagLogger.SegmentStop(this, Types.ScpiDiagLogger.Owners.Sweep, "Aborted", "Abort PhysicsSwept");
            Trace.WriteLineIf(m_debug.TraceInfo, "AbortComplete (Aborted)", m_name);
            m_physicsIdle = true;
            SignalAborted();
        }


        /// <summary>
        /// Exceptions from the completion work are reported through SignalUnhandledException
        /// instead of propagating back into the buffer that raised the event.
        /// </summary>
        private void PhysicsComplete(object sender, AcqBufferBase.AcqBufferEventArgs output)
        {
            ScpiDiagLogger.SegmentStop(this, Types.ScpiDiagLogger.Owners.Sweep, null, "Complete PhysicsSwept");
            Trace.WriteLineIf(m_debug.TraceInfo, "PhysicsComplete", m_name);
            try
            {
                PhysicsCompleteGuts(output);
            }
            catch (Exception oops)
            {
                SignalUnhandledException(oops);
            }
        }

        /// <summary>
        /// Results are dropped after an abort, and a completion that arrives while already idle is
        /// treated as a duplicate. Otherwise the data is absorbed and idle is set before the
        /// new-data and complete signals go out. That way a listener that calls Initiate from those
        /// signals does not see a busy provider.
        /// </summary>
        private void PhysicsCompleteGuts(AcqBufferBase.AcqBufferEventArgs output)
        {
            PowerAcqBuffer.PowerBufferEventArgs powerOutput =
                (PowerAcqBuffer.PowerBufferEventArgs)output;
            lock (m_syncRoot)
            {
                if (m_abort)
                {
                    return;
                }
                if (m_physicsIdle)
                {
                    Trace.WriteLineIf(m_debug.TraceError, "Redundant Physics completes", m_name);
                    return;
                }
                AbsorbNewData(powerOutput);
                m_physicsIdle = true;
                SignalNewData();
                SignalComplete();
            }
        }

    }
}
