// Not a platform type: the power computations on the stand-in hardware's RF input that several requests share
// (channel power, the strongest tone near a frequency, the noise bandwidth of an RBW shape).
using System;

namespace Agilent.Physics
{
    public partial class SimulatedInput
    {
        /// <summary>
        /// Noise bandwidth of a flat-top RBW filter, relative to its bandwidth: the stand-in hardware specifies a
        /// flat-top filter by its noise bandwidth, so the factor is 1.
        /// </summary>
        public const double FlatTopNoiseBandwidth = 1.0;

        /// <summary>Noise bandwidth of an RBW filter of this shape, relative to its bandwidth.</summary>
        public static double NoiseBandwidthFactor(RBWType shape)
        {
            return shape == RBWType.Flattop ? FlatTopNoiseBandwidth : GaussianNoiseBandwidth;
        }

        /// <summary>Linear power (mW) of the tones whose frequency lies in [low, high].</summary>
        public double TonePowerInBandMw(double low, double high)
        {
            double sum = 0;
            foreach (Tone tone in Tones)
            {
                if (tone.Frequency >= low && tone.Frequency <= high)
                {
                    sum += DbmToMw(tone.PowerDbm);
                }
            }
            return sum;
        }

        /// <summary>Linear power (mW) of the noise in a rectangular channel of the given bandwidth.</summary>
        public double ChannelNoisePowerMw(double bandwidth)
        {
            return DbmToMw(NoiseDensity) * bandwidth;
        }

        /// <summary>Integrated power (dBm) in the channel centre +- bandwidth / 2: the tones inside plus the noise.</summary>
        public double ChannelPowerDbm(double centre, double bandwidth)
        {
            return MwToDbm(TonePowerInBandMw(centre - bandwidth / 2, centre + bandwidth / 2) + ChannelNoisePowerMw(bandwidth));
        }

        /// <summary>
        /// The strongest tone in [low, high] that stands above the noise of a Gaussian filter of bandwidth rbw;
        /// null when there is none.
        /// </summary>
        public Tone? StrongestTone(double low, double high, double rbw)
        {
            Tone? strongest = null;
            double floor = MwToDbm(NoisePowerMw(rbw));
            foreach (Tone tone in Tones)
            {
                if (tone.Frequency >= low && tone.Frequency <= high && tone.PowerDbm > floor
                    && (strongest == null || tone.PowerDbm > strongest.Value.PowerDbm))
                {
                    strongest = tone;
                }
            }
            return strongest;
        }
    }
}
