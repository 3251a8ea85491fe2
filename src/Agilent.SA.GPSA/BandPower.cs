using System;
using Agilent.SA.Types;
using Keysight.NativeMemory.Arrays;


namespace Agilent.SA.GPSA
{
    /// <summary>
    /// This class encompasses a single Bandpower run, and computes power values.
    /// </summary>
    public class BandPower : BaseBandFunction
    {
        /// <summary>
        /// Class constructor
        /// </summary>
        /// <param name="hwData">instance of HwDataProvider</param>
        public BandPower(HwDataProvider hwData) : base(hwData) { }

        /// <summary>
        /// Calculates the range of buckets that this function covers.
        /// </summary>
        protected double BucketRange
        {
            // Returns 1 when both ends fall on the same position, so dividing by the range never
            // divides by zero.
            get
            {
                //watch out for floating point precision issues
                if (this.StopBkt != this.StartBkt)
                {
                    return this.StopBkt - this.StartBkt;
                }
                else
                {
                    return 1;
                }
            }
        }

        /// <summary>
        /// Sums up the power values from the buckets in the range of StartBkt to StopBkt
        /// and calculates the sum of power values in this range with appropriate weighting
        /// for the boundaries.
        /// </summary>
        /// <returns>sum of powers</returns>
        protected double CalcPower()
        {
            double power = 0;

            // Buckets between the rounded ends count in full, and the two edge buckets count by
            // their covered fraction. For example, StartBkt 2.3 and StopBkt 5.6 give full buckets
            // 3 to 5, bucket 2 weighted 0.2 and bucket 6 weighted 0.1.
            int startIndex = (int)(this.StartBkt + 0.5) + 1;
            int endIndex = (int)(this.StopBkt + 0.5) - 1;

            DoubleArray pData = TraceData.FindYArrayFromZIndex(ZIndex);
            for (int i = startIndex; i <= endIndex; i++)
            {
                power += Math.Pow(10, pData[i] / 10);
            }
            // Both ends round to the same bucket, so only that bucket counts, weighted by the
            // range.
            if (startIndex - endIndex == 2)
            {
                power = Math.Pow(10, pData[startIndex - 1] / 10) * this.BucketRange;
            }
            else
            {
                power += Math.Pow(10, pData[startIndex - 1] / 10) * (startIndex - 0.5 - this.StartBkt);
                // Skips the upper edge bucket when it lies past the last trace point.
                if (endIndex + 1 < TraceData.NumPoints)
                {
                    power += Math.Pow(10, pData[endIndex + 1] / 10) * (this.StopBkt - (endIndex + 0.5));
                }
            }
            return power;
        }

        /// <summary>
        /// Calcuate Band Power in linear Sense
        /// </summary>
        private void CalcBandPower()
        {
            double power = CalcPower();
            //if width == 0 then integrate over 1 bucket. use sweeptrace bucket freq spacing
            double width = (this.Width == 0 ? TraceData.BucketSize : this.Width);
            double rbw = TraceData.Rbw;
            double noisebw = GetNoiseBWFactor(TraceData.AcquisitionTech, TraceData.RbwShape, rbw);
            double readoutBW = noisebw * rbw;

            // Scales the mean linear power per bucket by the ratio of band width to noise
            // bandwidth.
            double bandPower = (width / readoutBW) * (1 / this.BucketRange) * power;

            m_result = 10 * Math.Log10(bandPower); //dB
            m_yoverride = 10 * Math.Log10((1 / this.BucketRange) * power); //dB
            m_valid = true;
        }

        private void CalcIntervalPower()
        {
            double power = CalcPower();
            m_result = 10 * Math.Log10((1 / this.BucketRange) * power);
            m_yoverride = m_result;
            m_valid = true;
        }

        /// <summary>
        /// Execute the BandPower calculation.
        /// </summary>
        public override void Execute()
        {
            base.Execute();  //calcs buckets and determines out-of-bound

            if (OutOfBound)
            {
                return;
            }

            lock (TraceData)
            {
                // Frequency-domain traces are scaled by bandwidth, while time-domain traces give
                // only the mean power.
                if (TraceData.IsFreqDomain)
                {
                    CalcBandPower();
                }
                else
                {
                    CalcIntervalPower();
                }
            }
        }
    }
}
