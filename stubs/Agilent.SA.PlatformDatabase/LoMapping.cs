// Stand-in for the platform database's LO mapping: each hardware platform has its own set of LO (local
// oscillator) modes, and its mapping (platform config key "LOMapping") picks one of them from the user's phase
// noise optimization and the measured bandwidth. LOMappingUtility applies it when the engine asks for the LO
// mode to be determined; otherwise the requested mode goes to the hardware unchanged.
// The mappings here are plain choices, not measured tables: best close-in phase noise (Opt1) or best wide-offset
// phase noise (Opt2) as asked; with Medium (the default) the close-in mode for narrow measurements and the wide
// one for broad measurements, a measurement's width being its span or, if larger, its IF bandwidth.
using System;
using System.Collections;
using Agilent.Physics;
using Agilent.SA.Types;

namespace Agilent.SA.PlatformDatabase
{
    /// <summary>The LO modes a platform has, and which one to use for a measurement.</summary>
    public interface ILoMapping
    {
        LOMode MapLOMode(PhaseNoiseOpt phaseNoiseOpt, double bandwidth);
    }

    /// <summary>A two-loop synthesizer: a low-noise mode and a wideband (fast, wide-offset) mode.</summary>
    public class DualLoopLoMapping : ILoMapping
    {
        /// <summary>Widest measurement that still uses the low-noise mode under Medium (Hz).</summary>
        public const double LowNoiseMaxBandwidth = 1e6;

        public LOMode MapLOMode(PhaseNoiseOpt phaseNoiseOpt, double bandwidth)
        {
            switch (phaseNoiseOpt)
            {
                case PhaseNoiseOpt.Opt1:
                    return LOMode.LowNoise;
                case PhaseNoiseOpt.Opt2:
                    return LOMode.Wideband;
                default:
                    return bandwidth <= LowNoiseMaxBandwidth ? LOMode.LowNoise : LOMode.Wideband;
            }
        }
    }

    /// <summary>A single-loop synthesizer with three states: minimum noise, 1 dB-down, and full range.</summary>
    public class SingleLoopTriStateLoMapping : ILoMapping
    {
        /// <summary>Widest measurement that uses the minimum-noise state under Medium (Hz).</summary>
        public const double MinNoiseMaxBandwidth = 1e6;

        /// <summary>Widest measurement that uses the 1 dB-down state under Medium (Hz).</summary>
        public const double L1dbDownMaxBandwidth = 10e6;

        public LOMode MapLOMode(PhaseNoiseOpt phaseNoiseOpt, double bandwidth)
        {
            switch (phaseNoiseOpt)
            {
                case PhaseNoiseOpt.Opt1:
                    return LOMode.MinNoiseLO;
                case PhaseNoiseOpt.Opt2:
                    return LOMode.FullRangeLO;
                default:
                    if (bandwidth <= MinNoiseMaxBandwidth)
                    {
                        return LOMode.MinNoiseLO;
                    }
                    return bandwidth <= L1dbDownMaxBandwidth ? LOMode.L1dbDownLO : LOMode.FullRangeLO;
            }
        }
    }

    public static class LOMappingUtility
    {
        /// <summary>
        /// The LO mode for the hardware: loMode as requested unless determineLoMode is set and the platform config
        /// has an LO mapping, which then picks the mode from phaseNoiseOpt and the measured width (span, or the IF
        /// bandwidth if larger; ifbw is NaN for swept acquisitions). tech and pnoMappingTable do not change the
        /// choice of these mappings.
        /// </summary>
        public static LOMode DetermineMappedLOMode(bool determineLoMode, LOMode loMode, Hashtable platformConfig,
            PhaseNoiseOpt phaseNoiseOpt, AcquisitionTech tech, double span, double ifbw, PNOMappingTable pnoMappingTable)
        {
            ILoMapping mapping = platformConfig["LOMapping"] as ILoMapping;
            if (!determineLoMode || mapping == null)
            {
                return loMode;
            }
            double bandwidth = double.IsNaN(ifbw) ? span : Math.Max(span, ifbw);
            return mapping.MapLOMode(phaseNoiseOpt, bandwidth);
        }
    }
}
