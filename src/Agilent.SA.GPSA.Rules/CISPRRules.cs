/*
 * Maps a frequency in hertz onto fixed filter bandwidths by CISPR band edges; the sweep-time
 * estimator reads the sliding-integration value on its quasi-peak path.
 */
using Agilent.SA.Types;

namespace Agilent.SA.GPSA.Rules
{
    public class CISPRRules
    {
        public class CISPRBand
        {
            public const double BandAStart = 10e3;
            public const double BandBStart = 150e3;
            public const double BandBStop = 30e6;
            public const double BandDStop = 1e9;
        }

        /// <summary>
        /// Same value as the local qpSystemBandwidth constant in the quasi-peak sweep-time path.
        /// </summary>
        public const double RMSDetectorMeterMoveBandwidth = 1.5915494309189535;

        /// <summary>
        /// The band A start is never tested, so anything under 150 kHz gets 150, and exactly 150
        /// kHz already gets 6200; the edges at 30 MHz and 1 GHz belong to the lower band. The
        /// detector matters only between 30 MHz and 1 GHz, e.g. 100 MHz gives 91000 for QuasiPeak
        /// and 75000 otherwise.
        /// </summary>
        public static double GetCISPRBandwidth(double frequency, Detector det)
        {
            if (frequency < CISPRBand.BandBStart)
            {
                return 150;
            }
            else if (frequency <= CISPRBand.BandBStop)
            {
                return 6200;
            }
            else if (frequency <= CISPRBand.BandDStop)
            {
                if (det == Detector.QuasiPeak)
                {
                    return 91000;
                }
                else
                {
                    return 75000;
                }
            }
            else
            {
                return 680000;
            }
        }

        /// <summary>
        /// Uses the same inclusive edges; each tier is ten times the one below.
        /// </summary>
        public static double GetSlidingIntegrationVBWFilter(double frequency)
        {
            if (frequency <= CISPRBand.BandBStop)
            {
                return 3.18;
            }
            else if (frequency <= CISPRBand.BandDStop)
            {
                return 31.8;
            }
            else
            {
                return 318;
            }
        }                
    }
}
