// Stand-in for the physics server's multi-channel power request. Here one acquisition waits for its trigger (the
// simulated input triggers at once), the trigger delay and the acquisition time, then measures on the simulated
// RF input each channel's integrated power (the tones inside it plus the noise in its bandwidth) and, when asked,
// a power spectrum across the channels' span in buckets one RBW wide; with noise correction the noise the analyzer
// adds is taken out.
using System;
using System.Linq;
using System.Threading;
using Agilent.Physics;
using Agilent.SAPhysics.PowerRanging;

namespace Agilent.SAPhysics.Power
{
    public delegate void CompleteEventHandler(object sender, object args);

    public static class EventShim1
    {
        public static CompleteEventHandler Create(CompleteEventHandler handler)
        {
            return handler;
        }
    }

    [Serializable]
    public class CompleteEventArgs : PhysicsResultEventArgs
    {
        /// <summary>The request's channels, each with its measured Power (dBm).</summary>
        public ChannelInfo[] Channels { get; set; }

        /// <summary>Power (dBm) per bucket across the channels' span, or null.</summary>
        public double[] PowerSpectrum { get; set; }

        public bool ADCOverRange { get; set; }

        public double ActualResolutionBW { get; set; }
    }

    public class PowerRequest : PhysicsRequest
    {
        /// <summary>Level at the ADC (dBm: input power less attenuation, plus IF gain) above which it overranges.</summary>
        private const double AdcFullScaleDbm = 0.0;

        /// <summary>How far below the removed noise a noise-corrected result can go (linear: 20 dB).</summary>
        private const double NoiseCorrectionFloor = 0.01;

        public double AcquisitionTime { get; set; }
        public double CenterFrequency { get; set; }
        public ChannelInfo[] Channels { get; set; }
        public PowerDetectorType DetectorType { get; set; }
        public bool DoNoiseCorrection { get; set; }
        public bool ElecAttBypass { get; set; }
        public double ElecAttenuation { get; set; }
        public double ExternalReferenceFrequency { get; set; }
        public FrequencyReferenceType FrequencyReferenceSource { get; set; }
        public IFrontEndSetup FrontEndSetup { get; set; }
        public int IFGain { get; set; }
        public IFTypes IFType { get; set; }
        public bool IncludePowerSpectrum { get; set; }
        public LOMode LOMode { get; set; }
        public PowerMeasurementMethodType MeasurementMethod { get; set; }
        public double MechAttenuation { get; set; }
        public PreAmpMode PreAmpMode { get; set; }
        public double ResolutionBW { get; set; }
        public PowerResolutionBandwidthMode ResolutionBWMode { get; set; }
        public double SecondInputAttenuation { get; set; }
        public SignalInput SignalInput { get; set; }
        public double TriggerDelay { get; set; }
        public double TriggerLevel { get; set; }
        public TriggerSlope TriggerSlope { get; set; }
        public TriggerSource TriggerSource { get; set; }
        public double TriggerTimeout { get; set; }
        public bool UsePreSelector { get; set; }

        public event CompleteEventHandler Complete;
        public event EventHandler Triggered;

        protected override void Acquire(Guid requestId, CancellationToken cancel)
        {
            if (TriggerSource != TriggerSource.FreeRun && TriggerSource != TriggerSource.Immediate)
            {
                RaiseWaitForTrigger(requestId, true);
                Triggered?.Invoke(this, EventArgs.Empty);
                if (cancel.WaitHandle.WaitOne(TimeSpan.FromSeconds(Math.Max(0, TriggerDelay))))
                {
                    return;
                }
            }
            if (cancel.WaitHandle.WaitOne(TimeSpan.FromSeconds(Math.Max(0, AcquisitionTime))))
            {
                return;
            }

            ChannelInfo[] channels = (Channels ?? new ChannelInfo[0])
                .Select(c => new ChannelInfo(c.CenterFrequency, c.Bandwidth) { Power = ChannelPowerDbm(c) })
                .ToArray();
            double low = channels.Length > 0 ? channels.Min(c => c.CenterFrequency - c.Bandwidth / 2) : CenterFrequency;
            double high = channels.Length > 0 ? channels.Max(c => c.CenterFrequency + c.Bandwidth / 2) : CenterFrequency;

            double attenuation = MechAttenuation + (ElecAttBypass ? 0 : ElecAttenuation);
            double atAdc = SimulatedInput.MwToDbm(Input.TonePowerInBandMw(low, high) + Input.ChannelNoisePowerMw(high - low))
                - attenuation + IFGain;

            CompleteEventArgs args = new CompleteEventArgs
            {
                RequestID = requestId,
                Channels = channels,
                PowerSpectrum = IncludePowerSpectrum && high > low ? Spectrum(low, high) : null,
                ADCOverRange = atAdc > AdcFullScaleDbm,
                ActualResolutionBW = ResolutionBW,
            };
            Complete?.Invoke(this, args);
        }

        private double ChannelPowerDbm(ChannelInfo channel)
        {
            if (!DoNoiseCorrection)
            {
                return Input.ChannelPowerDbm(channel.CenterFrequency, channel.Bandwidth);
            }
            double noise = Input.ChannelNoisePowerMw(channel.Bandwidth);
            double tones = Input.TonePowerInBandMw(channel.CenterFrequency - channel.Bandwidth / 2,
                channel.CenterFrequency + channel.Bandwidth / 2);
            return SimulatedInput.MwToDbm(Math.Max(tones, noise * NoiseCorrectionFloor));
        }

        /// <summary>Average-detected power of buckets one RBW wide across [low, high] through the RBW filter.</summary>
        private double[] Spectrum(double low, double high)
        {
            double[] spectrum = new double[Math.Max(1, (int)Math.Round((high - low) / ResolutionBW))];
            double width = (high - low) / spectrum.Length;
            double noise = Input.NoisePowerMw(ResolutionBW);
            for (int i = 0; i < spectrum.Length; i++)
            {
                double bucketLow = low + i * width;
                spectrum[i] = Input.BucketPowerDbm(bucketLow, bucketLow + width, ResolutionBW, SimulatedInput.BucketDetector.Average);
                if (DoNoiseCorrection)
                {
                    double measured = SimulatedInput.DbmToMw(spectrum[i]);
                    spectrum[i] = SimulatedInput.MwToDbm(Math.Max(measured - noise, noise * NoiseCorrectionFloor));
                }
            }
            return spectrum;
        }
    }
}
