/*
 * Measures the frequency of a signal near a requested frequency. Execute first runs a ZoomSearch
 * to locate the signal and its peak power. It then sends a frequency-count request to the physics
 * layer, or fakes a result on a thread-pool thread when there is no physics factory or the data
 * are internally simulated. A private state goes from Idle through BuildingRequest to
 * WaitingResponse and back to Idle. PhysicsFreqCntComplete fires only after the result is stored
 * and the state is Idle again, so a handler can read CounterResult and call Execute again. Segment
 * allocation goes through an ArrayManagerObserver that is linked to the parent observer and shared
 * with the ZoomSearch.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;

using Agilent.Physics;
using Agilent.SAPhysics.FrequencyCount;
using Agilent.SAPhysics.Interfaces20;
using Agilent.SAPhysics.Interfaces20_5;
using Agilent.SA.MAC;
using Agilent.SA.GPSA;
using Agilent.SA.Dsp;
using Agilent.SA.Dsp.PeakFinder;
using Agilent.SA.GPSA.Rules;
using Agilent.SA.Types;



namespace Agilent.SA.GPSA
{
    /// <summary>
    /// Delegate for callback from FreqCount.
    /// </summary>
    public delegate void CountComplete();

    /// <summary>
    /// Frequency Counter implementation.
    /// </summary>
    public class FreqCount : System.IDisposable, Agilent.SA.MAC.IArrayManager
    {
        /// <summary>
        /// Invoked by the response to the physics request when counter measurement is completed.
        /// </summary>
        public event CountComplete PhysicsFreqCntComplete;

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="phys">Used to create a physics request for
        /// issuing frequency count parameters and receiving measurement data.</param>
        /// <param name="sParms">Sweep parameters.</param>
        /// <param name="platform">Platform properties (max frequency, min frequency, etc.).</param>
        /// <param name="parentArrManObserver">Parent array manager observer.</param>
        public FreqCount(PhysicsRequestFactory phys, SweepParms sParms, System.Collections.Hashtable platform, Agilent.SA.MAC.IArrayManagerObserverImpl parentArrManObserver)
        {
            m_debug = new System.Diagnostics.TraceSwitch(m_name, "GPSA FreqCount");
            m_physics = phys;
            m_parms = sParms;
            m_state = FreqCntState.Idle;
            // The frequency, gate time and result stay NaN until Execute and a completion set
            // them, so CounterResult reads NaN before the first count finishes.
            m_inputFreq = double.NaN;
            m_counterGateTime = double.NaN;
            m_counterResult = double.NaN;
            m_rand = new System.Random();

            // set default platform if platform is null pointer
            if (platform == null)
            {
                platform = Util.GetSystemPlatformDatabase();
            }

            // A request exists only when a physics factory was given. Without one, Execute always
            // takes the simulated path, which never touches m_request.
            if (m_physics != null)
            {
                m_request = (FrequencyCountRequest)m_physics.ConstructRequest("FrequencyCount");
                // The handler delegate is kept in a field so Dispose can unsubscribe the same
                // instance.
                m_completeHandler = Agilent.SAPhysics.FrequencyCount.EventShim.Create(PhysicsResponseHandler);
                m_request.Complete += m_completeHandler;
            }

            // Create array manager
            m_arrManObserver = new Agilent.SA.MAC.ArrayManagerObserver();
            m_arrManObserver.AllocateArraySegments += new EventHandler(OnAllocateArraySegments);
            m_arrManObserver.AddParentArrayManagerObserver(parentArrManObserver);

            // The ZoomSearch shares this object's array manager observer, so its allocations go
            // through the same parent chain.
            m_zoom = new ZoomSearch(phys, platform, m_arrManObserver);
        }

        /// <summary>
        /// IDisposable interface.
        /// </summary>
        public void Dispose()
        {
            if (m_request != null)
            {
                m_request.Complete -= m_completeHandler;
                m_request.Dispose();
            }

            // Dispose array manager observer
            m_arrManObserver.AllocateArraySegments -= new EventHandler(OnAllocateArraySegments);
            m_zoom.Dispose();
        }

        /// <summary>
        /// Perform a frequency count.
        /// </summary>
        /// <param name="freq">Center frequency to measure near.</param>
        /// <param name="gateTime">Requested measurement interval.</param>
		public void Execute(double freq, double gateTime)
		{
			Trace.Assert(m_state == FreqCntState.Idle);
            // The zoom search runs first. The count is centred on the signal frequency it returns,
            // not on the requested freq.
            double signalFreq = m_zoom.Execute(m_parms, freq);
            m_peakPower = m_zoom.PeakPower;
            m_inputFreq = signalFreq;
            m_counterGateTime = gateTime;

            // Simulated path: the state goes straight to WaitingResponse and FakePhysicsComplete
            // produces the result asynchronously.
            if (m_physics == null || m_parms.DataSourceType == SweepSpec.DataSourceType.InternalSimulated)
            {
                m_state = FreqCntState.WaitingResponse;
                System.Threading.ThreadPool.QueueUserWorkItem(FakePhysicsComplete);
            }
            else
            {
                m_state = FreqCntState.BuildingRequest;
                // BuildRequest also reads m_counterGateTime, so that field has to be set before
                // this call.
                BuildRequest(signalFreq, m_zoom.FinalRbw);
                Trace.WriteLineIf(m_debug.TraceVerbose, "Execute() Issuing FreqCnt request", m_name);

                if (InstrumentEventLogger.IsRecording)
                {
                    Dictionary<string, object> parms = new Dictionary<string, object>();
                    // For recording, each non-null property of the physics parameters is logged
                    // under its property name as a string.
                    PropertyInfo[] props = m_request.PhysicsParameters.GetType().GetProperties();
                    foreach (PropertyInfo p in props)
                    {
                        if (p.GetValue(m_request.PhysicsParameters, null) != null)
                        {
                            // some of these values can theoretically return a null string - don't let it
                            parms.Add(p.Name, m_request.PhysicsParameters.GetType().GetProperty(p.Name).GetValue(m_request.PhysicsParameters, null).ToString());
                        }
                    }
                    InstrumentEventLogger.SendXRayInformation("Frequency Count:Execute", parms);
                }

                // The state is set before Process so the response handler's assertion holds even
                // if completion arrives before Process returns.
                m_state = FreqCntState.WaitingResponse;
                m_request.Process();
            }
        }

        /// <summary>
        /// Build the frequency counter request.  Assumes m_state is BuildingRequest on entry.
        /// </summary>
        /// <param name="freq">Signal frequency.</param>
        /// <param name="rbw">Final RBW selected by interleaved search.</param>
        public void BuildRequest(double freq, double rbw)
        {
            if (m_parms.SAInputOutputs.TraceSwitch.TraceVerbose)
            {
                m_parms.SAInputOutputs.SameAsCurrentSystem();
            }

            m_request.MechanicalAttenuatorBypass = m_parms.BypassMechAttenuation;
            m_request.UsePreselector = m_parms.UsePreselector;
            m_request.LowBandSwitchBypass = m_parms.BypassLowbandSwitch;
            m_request.DCCoupled = m_parms.SAInputOutputs.DCCoupled;    // changing this causes defect SCR00005150
            m_request.ElecAttenuation = m_parms.ElecAttenuation; 
            m_request.GateDuration = m_counterGateTime;
            m_request.LOMode = m_parms.LoMode;
            m_request.AutoFeGain = m_parms.FeGain;
            m_request.AutoFeGainMode = PhysicsTypeRules.ToPhysics(m_parms.FeGainMode);
            m_request.MechAttenuation = m_parms.MechAttenuation;
            // The second-input attenuation is sent only when the direct RF input uses the
            // Frequency2 port; otherwise the request keeps its previous value.
            if (m_parms.SAInputOutputs.RFSignalInput == RFSignalInput.Direct && m_parms.SAInputOutputs.RFInputPort == RfInputPort.Frequency2)
            {
                m_request.SecondInputAttenuation = m_parms.SecondInputAttenuation;
            }
            m_request.ResolutionBW = rbw;
            m_request.SignalInput = PhysicsTypeRules.ToPhysics(m_parms.SAInputOutputs.RFSignalInput, m_parms.SAInputOutputs.RFInputPort);
            m_request.MixerSetup.DeepCopy(m_parms.SAInputOutputs.MixerSetup);
            m_request.CenterFrequency = freq;
            m_request.PreAmpMode = m_parms.PreampMode;

            m_request.ResourceHandle = m_parms.SAInputOutputs.ResolveResourceHandles(m_parms.ResourceLock);

            m_request.FrequencyReferenceSource = PhysicsTypeRules.ToPhysics(m_parms.SAInputOutputs.FrequencyReferenceSource);
            m_request.ExternalReferenceFrequency = m_parms.SAInputOutputs.ExternalReferenceFrequency;
            m_request.UseExternalSwitchBox = m_parms.SAInputOutputs.UseMPAdapter;
            m_request.ExternalRxInSwitch = PhysicsTypeRules.ToPhysics(m_parms.SAInputOutputs.MPAdapterInputPort);
            m_request.ExternalRxPreampOn = m_parms.SAInputOutputs.MPAdapterPreamp;
            m_request.ExternalReferenceLockBWType = PhysicsTypeRules.ToPhysics(m_parms.SAInputOutputs.ExternalReferenceFreqLockBW);

            // Both simulated data-source kinds map to a simulated location; every other kind is
            // physical.
            if (m_parms.DataSourceType == SweepSpec.DataSourceType.HadsSimulated
                || m_parms.DataSourceType == SweepSpec.DataSourceType.InternalSimulated)
            {
                m_request.DataSourceLocationType = Agilent.Physics.DataSource.LocationType.Simulated;
            }
            else
            {
                m_request.DataSourceLocationType = Agilent.Physics.DataSource.LocationType.Physical;
            }
        }

        /// <summary>
        /// Physics response handler for frequency count physics request.
        /// </summary>
        private void PhysicsResponseHandler(object sender, object args)
        {
            CompleteEventArgs ev = (CompleteEventArgs)args;
            // The state is returned to Idle before the event is raised, so a subscriber may start
            // the next Execute, which asserts Idle.
            Trace.Assert(m_state == FreqCntState.WaitingResponse);
            m_counterResult = ev.MeasuredFrequency;
            m_state = FreqCntState.Idle;

            if (InstrumentEventLogger.IsRecording)
            {
                Dictionary<string, object> parms = new Dictionary<string, object>();
                parms.Add("Counter Result(Hz)", m_counterResult);
                InstrumentEventLogger.SendXRayInformation("Frequency Count:Complete", parms);
            }

            if (null != PhysicsFreqCntComplete)
            {
                PhysicsFreqCntComplete();
            }
        }

        private void FakePhysicsComplete(object o)
        {
            // Waits for the gate time, converted from seconds to milliseconds, as a real count
            // would.
            System.Threading.Thread.Sleep((int)(m_counterGateTime * 1000));
            // The offset is drawn from [0, 500) and shifted into (-250, 250]: a draw of 0.6 gives
            // 300, which becomes -200 Hz.
            double off = 500 * m_rand.NextDouble();
            if (off > 250) off -= 500;
            m_counterResult = m_inputFreq + off;
            m_state = FreqCntState.Idle;
            if (null != PhysicsFreqCntComplete)
            {
                PhysicsFreqCntComplete();
            }
        }

        /// <summary>
        /// Get the result of the frequency measurement.
        /// </summary>
        public double CounterResult
        {
            get { return m_counterResult; }
        }

        /// <summary>
        /// Returns the peak power found during the zoom search.
        /// </summary>
        public double PeakPower
        {
            get { return m_peakPower; }
        }

        private void OnAllocateArraySegments(Object sender, EventArgs args)
        {
            // No allocations here
        }

        protected Agilent.Common.MemoryManager.ArraySegmentEx<T> AllocSegment<T>(Agilent.Common.MemoryManager.ArraySegmentEx<T> segmentToAllocate, int maxLength)
        {
            return m_arrManObserver.AllocSegment<T>(segmentToAllocate, maxLength);
        }

        public void AddParentArrayManagerObserver(IArrayManagerObserver parentArrManObserver)
        {
            m_arrManObserver.AddParentArrayManagerObserver(parentArrManObserver);
        }

        /// <summary>
        /// Flow is Idle to BuildingRequest to WaitingResponse to Idle; the simulated path skips
        /// BuildingRequest.
        /// </summary>
        private enum FreqCntState
        {
            Idle,
            BuildingRequest,
            WaitingResponse
        }

        private Agilent.Physics.PhysicsRequestFactory m_physics;
        private Agilent.SAPhysics.FrequencyCount.FrequencyCountRequest m_request;
        private CompleteEventHandler m_completeHandler;
        private FreqCntState m_state;
        private SweepParms m_parms;
        /// <summary>
        /// Used only by FakePhysicsComplete to generate simulated offsets.
        /// </summary>
        private System.Random m_rand;
        private double m_inputFreq;
        private double m_counterGateTime;
        private double m_counterResult;
        private double m_peakPower;
        private ZoomSearch m_zoom;
        private Agilent.SA.MAC.ArrayManagerObserver m_arrManObserver;
        private System.Diagnostics.TraceSwitch m_debug;

        private const string m_name = "FreqCount";
    }
}
