/*
 * Keeps a cached set of analog demodulation settings and pushes them to a physics request only
 * when Execute runs while the listener is active. Every setter marks the cache dirty only when its
 * value really changes. Execute restarts a run by aborting the request, blocking on a manual-reset
 * event until the abort-complete callback signals it, and then calling Process. The request's
 * completion and abort callbacks become the Completed and Aborted events, and m_done keeps
 * Completed to at most one raise per started run. m_reconfig tells the abort callback whether an
 * abort came from a restart or stop, or from a user Abort that should raise Aborted.
 */
using System;
using System.Diagnostics;
using System.Threading;
using Agilent.Physics;
using Agilent.SA.GPSA.Rules;
using Agilent.SA.Types;
using Agilent.SAPhysics.AnalogDemod;
using Agilent.SAPhysics.ExternalMixing;
using DemodType = Agilent.SA.Types.DemodType;
using HPBPFilter = Agilent.SA.Types.HPBPFilter;
using LPFilter = Agilent.SA.Types.LPFilter;
using RfInputPort = Agilent.SA.Types.RfInputPort;
using RFSignalInput = Agilent.SA.Types.RFSignalInput;

namespace Agilent.SA.GPSA
{
    /// <summary>
    /// Analog demod logic to listen to incoming analog signal, generate physics request, provide audio output
    /// </summary>
    public class AnalogDemodListen : IDisposable
    {
        public event EventHandler Completed;
        public event EventHandler Aborted;

        /// <summary>
        /// Stays null when no factory is given or the factory returns something other than an
        /// AnalogDemodRequest; every method that touches the request then returns early.
        /// </summary>
        private AnalogDemodRequest m_req;
        /// <summary>
        /// Both handler delegates are kept in fields so Dispose can detach the same instances it
        /// attached.
        /// </summary>
        private CompleteEventHandler m_completed;
        private AbortCompleteEventHandler m_abortCompleted;
        private TraceSwitch m_debug;
        private const string m_name = "ADListen";

        /// <summary>
        /// Signaled when no abort is pending. It is reset before each awaited abort and set by
        /// AbortCompleteHandler, so WaitOne blocks until the request confirms the abort.
        /// </summary>
        private ManualResetEvent m_idle;

        /// <summary>
        /// True while an abort is issued internally, so AbortCompleteHandler only releases m_idle
        /// and does not raise Aborted.
        /// </summary>
        private bool m_reconfig;
        /// <summary>
        /// Starts true. Execute clears it before Process, and completion or abort sets it again, so
        /// Completed fires at most once per run.
        /// </summary>
        private bool m_done = true;
        private bool m_active;
        /// <summary>
        /// When true, Execute sends DemodState Off whatever AnalogOut says.
        /// </summary>
        private bool m_analogOutConflict;
        private bool m_continuous;

        private DemodType m_demodType = DemodType.FM;
        private double m_demodTime = 1;
        private bool m_deEmphasisEnable;
        private double m_deEmphasis = 25e-6;
        private double m_channelBw = 9100;
        private double m_ifBw = 100e3;
        private RbwShape m_rbwShape;
        private double m_centerFrequency = 50e6;
        private bool m_audio = true;
        private bool m_analogOut = true;
        private double m_scaleFactor = 1;
        private HPBPFilter m_highPass;
        private LPFilter m_lowPass;
        private bool m_useRfPreselector;
        private RfInputPort m_rfinputPort;
        private RFSignalInput m_rfsignalInput;
        private MixerSetup m_mixerSetup;

        /// <summary>
        /// Starts true so the first Execute after construction sends every setting.
        /// </summary>
        private bool m_dirty = true;
        /// <summary>
        /// Forces Execute to resend all settings even when nothing changed. Execute clears it after
        /// the push.
        /// </summary>
        private bool m_isEnforced;

        public AnalogDemodListen(PhysicsRequestFactory phys)
        {
            m_debug = new TraceSwitch(m_name, "Analog Demod Listener");
            m_mixerSetup = new MixerSetup();
            if (phys != null)
            {
                m_req = phys.ConstructRequest("AnalogDemod") as AnalogDemodRequest;
                if (m_req == null)
                {
                    Trace.WriteLineIf(m_debug.TraceInfo, "Unable to construct request, simulation mode enabled", m_name);
                }
                else
                {
                    m_completed = AnalogDemodShim.Create(CompleteHandler);
                    m_abortCompleted = PhysicsResultShim.Create(AbortCompleteHandler);
                    m_req.Complete += m_completed;
                    m_req.AbortComplete += m_abortCompleted;
                }
            }
            m_active = false;
            m_continuous = false;
            // Starts signaled, so nothing is treated as waiting before the first abort.
            m_idle = new ManualResetEvent(true);
        }

        /// <summary>
        /// The handlers are detached before the stop, so the abort issued here reaches neither
        /// AbortCompleteHandler nor CompleteHandler.
        /// </summary>
        public void Dispose()
        {
            if (m_req != null)
            {
                m_req.Complete -= m_completed;
                m_req.AbortComplete -= m_abortCompleted;
                StopAnalogDemodListen();
            }
            m_req = null;
        }

        /// <summary>
        /// Does nothing without a request or while inactive. Otherwise it pushes settings if needed
        /// and restarts the request.
        /// </summary>
        public void Execute()
        {
            if (m_req == null)
            {
                return;
            }
            if (false == m_active)
            {
                return;
            }
            // Settings are copied only when dirty or enforced. Otherwise a continuous run already
            // has the current settings and is left running, while a single run falls through and
            // restarts with the settings already on the request.
            if (m_dirty || IsEnforced)
            {
                m_req.AudioEnable = m_audio;
                m_req.CenterFrequency = m_centerFrequency;
                m_req.DeEmphasisEnable = m_deEmphasisEnable;
                m_req.DeEmphasis = DeEmphasis;
                m_req.DemodTime = m_demodTime;

                // Off wins over everything, then continuous over single. For example, AnalogOut
                // true, no conflict and Continuous false gives Single.
                DemodState ds;
                if (m_analogOutConflict || !m_analogOut)
                {
                    ds = DemodState.Off;
                }
                else if (m_continuous)
                {
                    ds = DemodState.Cont;
                }
                else
                {
                    ds = DemodState.Single;
                }
                m_req.DemodState = ds;
                m_req.UseRFPreselector = m_useRfPreselector;
                m_req.DemodType = Rules.PhysicsTypeRules.AnalogDemodTypeToPhysics(m_demodType);
                m_req.ResolutionBW = m_channelBw;
                // Any shape other than Flattop is sent as Gaussian.
                m_req.FilterShape = m_rbwShape == RbwShape.Flattop ? Agilent.Physics.RBWType.Flattop : Agilent.Physics.RBWType.Gaussian;
                m_req.HPF = Rules.PhysicsTypeRules.HighpassToPhysics(m_highPass);
                m_req.LPF = Rules.PhysicsTypeRules.LowpassToPhysics(m_lowPass);
                m_req.ScaleFactor = m_scaleFactor;
                m_req.SignalInput = PhysicsTypeRules.ToPhysics(RFSignalInput, RfInputPort);
                // Copies the cached setup into the request's own MixerSetup object rather than
                // replacing that object.
                m_req.MixerSetup.DeepCopy(MixerSetup);
                

                m_dirty = false;
                IsEnforced = false;
            }
            else if (m_continuous)
            {
                return;
            }
            // Marks the new run as not done, so its completion can raise Completed.
            m_done = false;
            // m_reconfig makes the abort callback release m_idle without raising Aborted for this
            // internal restart.
            m_reconfig = true;
            // The event is reset before Abort, so a callback that arrives during the Abort call
            // still leaves it signaled and WaitOne returns.
            m_idle.Reset();
            m_req.Abort();
            // Blocks the caller until AbortCompleteHandler sets m_idle. Process is only called
            // after the previous run has confirmed its abort.
            m_idle.WaitOne();
            m_reconfig = false;
            m_req.Process();
        }

        public void Abort()
        {
            // A user abort waits with m_reconfig false, so the callback raises Aborted and sets
            // m_done before this call returns.
            StopAnalogDemodListen(true);
        }

        private void StopAnalogDemodListen(bool wait)
        {
            if (m_req == null)
            {
                return;
            }
            // Makes the next Execute resend every setting after any stop.
            m_dirty = true;
            if (wait)
            {
                m_idle.Reset();
            }
            else
            {
                // Without waiting, m_reconfig is set only for the duration of the Abort call.
                // Aborted is suppressed only for a callback that arrives before Abort returns.
                m_reconfig = true;
            }
            m_req.Abort();
            if (wait)
            {
                m_idle.WaitOne();
            }
            else
            {
                m_reconfig = false;
            }
        }

        public void StopAnalogDemodListen()
        {
            StopAnalogDemodListen(false);
        }

        /// <summary>
        /// Sends Off straight to the request without touching the cached settings or m_dirty. A
        /// later Execute rewrites DemodState only when a setting changed or IsEnforced is set.
        /// </summary>
        public void ForceOffState()
        {
            if (m_req == null)
            {
                return;
            }
            m_req.DemodState = DemodState.Off;
            m_req.Process();
        }

        private void CompleteHandler(object sender, object outputs)
        {
            if (m_req == null)
            {
                return;
            }
            // Continuous runs ignore completions, so Completed is raised only for single runs.
            if (m_req.DemodState == DemodState.Cont)
            {
                return;
            }
            SignalComplete();
        }

        private void AbortCompleteHandler(object sender, object ags)
        {
            // Both branches release m_idle. On a user abort, Aborted is raised first, so a waiting
            // Abort returns only after the Aborted handlers have run.
            if (!m_reconfig)
            {
                SignalAborted();
                m_idle.Set();
            }
            else
            {
                m_idle.Set();
            }
        }

        public void SignalComplete()
        {
            // With no subscriber, m_done stays false, so a handler attached later can still
            // receive this run's completion.
            if ((Completed != null) && (m_done == false))
            {
                m_done = true;
                Completed(this, EventArgs.Empty);
            }
        }

        public void SignalAborted()
        {
            // Set even without subscribers, so a completion that arrives after an abort is dropped
            // until the next Execute.
            m_done = true;
            if (Aborted != null)
            {
                Aborted(this, EventArgs.Empty);
            }
        }

        public bool AnalogOutConflict
        {
            set
            {
                if (m_analogOutConflict != value)
                {
                    m_analogOutConflict = value;
                    m_dirty = true;
                }
            }
            get { return m_analogOutConflict; }
        }

        public bool Continuous
        {
            get { return m_continuous; }
            set
            {
                if (m_continuous != value)
                {
                    m_continuous = value;
                    m_dirty = true;
                }
            }
        }

        public DemodType DemodType
        {
            get { return m_demodType; }
            set
            {
                if (m_demodType != value)
                {
                    m_demodType = value;
                    m_dirty = true;
                }
            }
        }

        public double DemodTime
        {
            get { return m_demodTime; }
            set
            {
                if (m_demodTime != value)
                {
                    m_demodTime = value;
                    m_dirty = true;
                }
            }
        }

        public bool DeEmphasisEnable
        {
            get { return m_deEmphasisEnable; }
            set
            {
                if (m_deEmphasisEnable != value)
                {
                    m_deEmphasisEnable = value;
                    m_dirty = true;
                }
            }
        }

        public double DeEmphasis
        {
            get { return m_deEmphasis; }
            set
            {
                if (m_deEmphasis != value)
                {
                    m_deEmphasis = value;
                    m_dirty = true;
                }
            }
        }

        public double ChannelBandwidth
        {
            get { return m_channelBw; }
            set
            {
                if (m_channelBw != value)
                {
                    m_channelBw = value;
                    m_dirty = true;
                }
            }
        }

        public double IFBandwidth
        {
            get { return m_ifBw; }
            set
            {
                if (m_ifBw != value)
                {
                    m_ifBw = value;
                    m_dirty = true;
                }
            }
        }

        public double CenterFrequency
        {
            get { return m_centerFrequency; }
            set
            {
                if (m_centerFrequency != value)
                {
                    m_centerFrequency = value;
                    m_dirty = true;
                }
            }
        }

        public bool AudioEnable
        {
            get { return m_audio; }
            set
            {
                if (m_audio != value)
                {
                    m_audio = value;
                    m_dirty = true;
                }
            }
        }

        public bool AnalogOut
        {
            get { return m_analogOut; }
            set
            {
                if (m_analogOut != value)
                {
                    m_analogOut = value;
                    m_dirty = true;
                }
            }
        }

        public double ScaleFactor
        {
            get { return m_scaleFactor; }
            set
            {
                if (m_scaleFactor != value)
                {
                    m_scaleFactor = value;
                    m_dirty = true;
                }
            }
        }

        public HPBPFilter HighPass
        {
            get { return m_highPass; }
            set
            {
                if (m_highPass != value)
                {
                    m_highPass = value;
                    m_dirty = true;
                }
            }
        }

        public LPFilter LowPass
        {
            get { return m_lowPass; }
            set
            {
                if (m_lowPass != value)
                {
                    m_lowPass = value;
                    m_dirty = true;
                }
            }
        }

        public RbwShape RbwShape
        {
            get { return m_rbwShape; }
            set
            {
                if (m_rbwShape != value)
                {
                    m_rbwShape = value;
                    m_dirty = true;
                }
            }
        }

        public RFSignalInput RFSignalInput
        {
            get { return m_rfsignalInput; }
            set
            {
                if (m_rfsignalInput != value)
                {
                    m_rfsignalInput = value;
                    m_dirty = true;
                }
            }
        }

        public RfInputPort RfInputPort
        {
            get { return m_rfinputPort; }
            set
            {
                if(m_rfinputPort != value)
                {
                    m_rfinputPort = value;
                    m_dirty = true;
                }
            }
        }
        /// <summary>
        /// The getter returns the owned instance.
        /// </summary>
        public MixerSetup MixerSetup
        {
            get { return m_mixerSetup; }
            set
            {
                if(m_mixerSetup != value)
                {
                    // The setter copies the contents of the given object into the owned instance,
                    // so the listener never holds the caller's object, and then marks the settings
                    // dirty.
                    m_mixerSetup.DeepCopy(value);
                    m_dirty = true;
                }
            }
        }

        public bool Active
        {
            get { return m_active; }
            set
            {
                bool oldActive = m_active;
                m_active = value;
                // Going from active to inactive stops without waiting.
                if (oldActive && (value == false))
                {
                    StopAnalogDemodListen();
                }
                else if ((!oldActive) && (true == value))
                {
                    m_dirty = true;
                    if (m_continuous)
                    {
                        Execute();
                    }
                }
            }
        }

        public bool UseRFPreselector
        {
            get { return m_useRfPreselector; }
            set
            {
                if (m_useRfPreselector != value)
                {
                    m_useRfPreselector = value;
                    m_dirty = true;
                }
            }
        }

        /// <summary>
        /// Unlike the other setters, this one does not mark the settings dirty. Execute reads it
        /// and clears it after pushing settings.
        /// </summary>
        public bool IsEnforced
        {
            get { return m_isEnforced; }
            set
            {
                if(m_isEnforced != value)
                {
                    m_isEnforced = value;
                }
            }
        }
    }
}
