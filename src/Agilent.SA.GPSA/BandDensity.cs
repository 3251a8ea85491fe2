using System;
using Agilent.SA.Instrument.Shared;
using Agilent.SA.Types;

namespace Agilent.SA.GPSA
{
    /// <summary>
    /// Calculate the band normalized power in the specified range (dBm/Hz)
    /// </summary>
    public class BandDensity : BandPower
    {
        public BandDensity(HwDataProvider hwData)
            : base(hwData)
        {
        }

        private void CalcBandDensity()
        {
            // Invalid results are handled in the base and don't need to be handled here   
            double tp = CalcPower();
            double rbw = TraceData.Rbw;

            // The noise bandwidth is the factor that correct the RBW filter shape
            double nbwFactor = GetNoiseBWFactor(TraceData.AcquisitionTech, TraceData.RbwShape, rbw);

            // Correct the RBW shape effect on the bandwidth measurement
            double nbw = nbwFactor * rbw;
            // Power is normalised by noise bandwidth times BucketRange. A power of 1e-9 with nbw
            // 1000 and BucketRange 1 gives 10·log10(1e-12) = -120.
            double dBmHz = tp / (nbw * BucketRange);

            // Zero power makes Math.Log10 return -Infinity rather than throw.
            m_result = 10.0 * Math.Log10(dBmHz);

            // For the dBm y-value changes with analyzer mode
            m_yoverride = 10.0 * Math.Log10(tp / BucketRange);

            m_valid = true;
        }

        #region BaseBandFunction methods implementation

        /// <summary>
        /// Calculate the log power contained in the band range of the extracted part of the trace
        /// </summary>
        public override void Execute()
        {
            base.Execute();
            // The density is computed only when the band lies within the trace.
            if (OutOfBound)
            {
                return;
            }

            CalcBandDensity();
        }

        #endregion
    }
}
