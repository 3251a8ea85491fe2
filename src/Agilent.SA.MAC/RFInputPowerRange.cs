using System;
using Agilent.Physics;
using Agilent.SA.Types;
using Agilent.SA.Utils;
using Agilent.SAPhysics.PowerRanging;

namespace Agilent.SA.MAC
{
    /// <summary>
    /// The RF input power ranges a measurement expects, one entry per range.
    /// </summary>
    public interface IRFInputPowerRange
    {
        double[] CenterFrequency { get; }
        double[] PeakPower { get; }
        double[] PeakToAveragePowerRatio { get; }
        double[] MixerLevelOffset { get; }
        ManualAutoOff[] RangingMode { get; }
        double[] FeGain { get; }
    }

    /// <summary>
    /// One RF input power range: the expected peak power of the signal at a frequency.
    /// </summary>
    [Serializable]
    public class RFInputPowerRange : IRFInputPowerRange
    {
        /// <summary>
        /// Each property defaults to a one-element array, a single range; with no setter or
        /// constructor the arrays always hold one entry, though the elements themselves can be
        /// changed.
        /// </summary>
        public double[] CenterFrequency { get; } = { 0.0 };
        public double[] PeakPower { get; } = { -10.0 };
        public double[] PeakToAveragePowerRatio { get; } = { 0.0 };
        public double[] MixerLevelOffset { get; } = { 0.0 };
        public ManualAutoOff[] RangingMode { get; } = { ManualAutoOff.Auto };
        public double[] FeGain { get; } = { 0.0 };
    }

    /// <summary>
    /// Front-end setup from an RF input power range.
    /// </summary>
    public static class RFInputPowerRangeUtils
    {
        /// <summary>Mixer level the attenuation aims at, in dBm.</summary>
        private const double TargetMixerLevel = -10.0;
        private const double AttenuationStep = 2.0;
        private const double MaxAttenuation = 70.0;

        /// <summary>
        /// The front-end setup that brings the expected peak power (plus its crest factor) to the target mixer level,
        /// less the front-end gain: the attenuation in steps of 2 dB, at least 0 and at most 70 dB.
        /// </summary>
        public static IFrontEndSetup CalcFrontEndSetup(double centerFrequency, double peakPower, double ratio, double mixerLOOffset,
            ManualAutoOff rangingMode, SignalInput rfInputPath, double feGain, double agcHysteresis = 0.0,
            IAmpcorInfoForPowerRange[] ampcor = null)
        {
            // feGain and agcHysteresis add to the attenuation needed. Example: peak 5 dBm, ratio 8
            // dB, no offset, gain or hysteresis gives 5 + 8 - (-10) = 23 dB.
            double needed = peakPower + ratio + feGain - (TargetMixerLevel + mixerLOOffset) + agcHysteresis;
            // Rounded up to the next 2 dB step, so 23 becomes 24, then clamped: anything below 0
            // gives 0 and anything above 70 gives 70.
            double attenuation = Math.Min(MaxAttenuation, Math.Max(0.0, Math.Ceiling(needed / AttenuationStep) * AttenuationStep));
            return AttenuationMappingUtils.CalcFrontEndSetup(attenuation);
        }
    }
}
