// Stand-in for the physics server's analog demodulation (tune and listen) request. The stand-in hardware has no
// audio device: a demodulation at CenterFrequency simply lasts DemodTime, and the input shows meanwhile where the
// demodulator listens (SimulatedInput.ListeningAt). Single (or triggered) completes after one DemodTime; continuous
// completes after every DemodTime until aborted; Off (or Disable) switches the demodulator off and completes at
// once. Abort() ends a demodulation in progress and returns once AbortComplete has been raised.
using System;
using System.Threading;
using Agilent.Physics;
using Agilent.SAPhysics.ExternalMixing;

namespace Agilent.SAPhysics.AnalogDemod
{
    public delegate void CompleteEventHandler(object sender, object args);

    public static class AnalogDemodShim
    {
        public static CompleteEventHandler Create(CompleteEventHandler handler)
        {
            return handler;
        }
    }

    public class AnalogDemodRequest : PhysicsRequest
    {
        public bool AudioEnable { get; set; }
        public double CenterFrequency { get; set; }
        /// <summary>De-emphasis time constant, in seconds.</summary>
        public double DeEmphasis { get; set; }
        public bool DeEmphasisEnable { get; set; }
        public DemodState DemodState { get; set; }
        /// <summary>Length of one demodulation, in seconds.</summary>
        public double DemodTime { get; set; }
        public DemodType DemodType { get; set; }
        public RBWType FilterShape { get; set; }
        public HPF HPF { get; set; }
        public LPF LPF { get; set; }
        public MixerSetup MixerSetup { get; } = new MixerSetup();
        public double ResolutionBW { get; set; }
        public double ScaleFactor { get; set; }
        public SignalInput SignalInput { get; set; }
        public bool UseRFPreselector { get; set; }

        public event CompleteEventHandler Complete;

        protected override void Acquire(Guid requestId, CancellationToken cancel)
        {
            DemodState state = DemodState;
            bool off = state == DemodState.Off || state == DemodState.Disable;
            bool continuous = state == DemodState.Cont || state == DemodState.Enable;
            Input.ListeningAt = off ? (double?)null : CenterFrequency;
            do
            {
                if (!off && cancel.WaitHandle.WaitOne(TimeSpan.FromSeconds(Math.Max(0, DemodTime))))
                {
                    Input.ListeningAt = null;
                    return;
                }
                if (!continuous)
                {
                    Input.ListeningAt = null;
                }
                Complete?.Invoke(this, new PhysicsResultEventArgs { RequestID = requestId });
            }
            while (continuous && DemodTime > 0 && !cancel.IsCancellationRequested);
            Input.ListeningAt = null;
        }

        protected override bool AbortCompletesBeforeReturn
        {
            get { return true; }
        }
    }
}
