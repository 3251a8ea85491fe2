// Stand-in for the physics server's frequency counter. Here a count takes the gate time, then reports the frequency
// of the strongest tone of the simulated input that stands above the noise within the resolution bandwidth around
// the centre frequency; with no such tone the counter reads the centre frequency it was tuned to.
using System;
using System.Threading;
using Agilent.Physics;
using Agilent.SAPhysics.ExternalMixing;

namespace Agilent.SAPhysics.FrequencyCount
{
    public delegate void CompleteEventHandler(object sender, object args);

    public static class EventShim
    {
        public static CompleteEventHandler Create(CompleteEventHandler handler)
        {
            return handler;
        }
    }

    [Serializable]
    public class CompleteEventArgs : PhysicsResultEventArgs
    {
        /// <summary>Counted frequency, in Hz.</summary>
        public double MeasuredFrequency { get; set; }
    }

    public class FrequencyCountRequest : PhysicsRequest
    {
        public double AutoFeGain { get; set; }
        public bool AutoFeGainMode { get; set; }
        public double CenterFrequency { get; set; }
        public DataSource.LocationType DataSourceLocationType { get; set; }
        public bool DCCoupled { get; set; }
        public double ElecAttenuation { get; set; }
        public double ExternalReferenceFrequency { get; set; }
        public ExternalReferenceLockBWType ExternalReferenceLockBWType { get; set; }
        public ExternalSignalInput ExternalRxInSwitch { get; set; }
        public bool ExternalRxPreampOn { get; set; }
        public FrequencyReferenceType FrequencyReferenceSource { get; set; }
        /// <summary>Counter gate time, in seconds.</summary>
        public double GateDuration { get; set; }
        public LOMode LOMode { get; set; }
        public bool LowBandSwitchBypass { get; set; }
        public bool MechanicalAttenuatorBypass { get; set; }
        public double MechAttenuation { get; set; }
        public MixerSetup MixerSetup { get; } = new MixerSetup();
        public PreAmpMode PreAmpMode { get; set; }
        public double ResolutionBW { get; set; }
        public Guid ResourceHandle { get; set; }
        public double SecondInputAttenuation { get; set; }
        public SignalInput SignalInput { get; set; }
        public bool UseExternalSwitchBox { get; set; }
        public bool UsePreselector { get; set; }

        public event CompleteEventHandler Complete;

        protected override void Acquire(Guid requestId, CancellationToken cancel)
        {
            if (cancel.WaitHandle.WaitOne(TimeSpan.FromSeconds(Math.Max(0, GateDuration))))
            {
                return;
            }
            SimulatedInput.Tone? tone = Input.StrongestTone(CenterFrequency - ResolutionBW / 2,
                CenterFrequency + ResolutionBW / 2, ResolutionBW);
            CompleteEventArgs args = new CompleteEventArgs
            {
                RequestID = requestId,
                MeasuredFrequency = tone.HasValue ? tone.Value.Frequency : CenterFrequency,
            };
            Complete?.Invoke(this, args);
        }
    }
}
