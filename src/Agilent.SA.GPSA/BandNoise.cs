/*
 * Computes a noise-density reading over a band of trace buckets. It averages the selected trace's
 * dB values between two whole bucket indices using power, log or voltage averaging, adds a
 * detector-dependent correction, and subtracts 10·log10 of the noise bandwidth. Execute runs the
 * base step first, which calls the overridden CalcBuckets to turn the fractional StartBkt/StopBkt
 * into those indices and clears Valid. It then checks OutOfBound and only computes when the band
 * passes. The per-averaging-type constants live in static Hashtables that every instance shares
 * and that the first constructor fills once.
 */
using System;
using System.Collections;
using Agilent.SA.GpsaTypes;
using Agilent.SA.GPSA;
using Agilent.SA.Types;
using Keysight.NativeMemory.Arrays;


namespace Agilent.SA.GPSA
{
	/// <summary>
	/// This class encompasses a single Noise run, and computes noise data.
	/// </summary>
	public class BandNoise : BaseBandFunction
	{
		//PreCorrection setting that should get applied depending on averaging type
        private const double m_voltageCorr = 1.049;  // EMI average corrected to true average in voltage domain
        private const double m_logCorr = 2.506;  // EMI average corrected to true average in dB domain
        private const double m_powerCorr = 0;

        /// <summary>
        /// Keyed by AverageType; CalcCorrection reads the entry for the current averaging type for
        /// Sample and Average detectors, and always the Voltage entry for the EMI average detector.
        /// </summary>
        private static Hashtable m_correctionTable;

		/// <summary>
		/// Keyed by AverageType; CalcPeakDetectorCorrection adds the entry to the sample-count term
		/// inside its natural log.
		/// </summary>
		private static Hashtable m_aminTable;
		private const double m_logAmin = 1.75381;
		private const double m_powerAmin = 2.71828;
		private const double m_voltageAmin = 2.19332;

		/// <summary>
		/// Keyed by AverageType; CalcNegPeakDectectorCorrection adds the entry to the sample-count
		/// term before taking 1/(2·…).
		/// </summary>
		private static Hashtable m_bminTable;
		private const double m_logBmin = 1.16365;
		private const double m_powerBmin = 0.79099;
		private const double m_voltageBmin = 0.919;

		/// <summary>
		/// Correction for averaging results in the power domain
		/// </summary>
		private const double RmsAverageCorrection = 0;

		/// <summary>
		/// Correction for averaging results in the voltage domain
		/// </summary>
		private const double EmiAverageCorrection = 1.049;

		/// <summary>
		/// Inclusive whole-bucket range that the averaging loops walk; set only by CalcBuckets.
		/// </summary>
		int m_realStartIndex;
		int m_realEndIndex;

		#region Constructor
		/// <summary>
		/// Class constructor
		/// </summary>
		/// <param name="hwData">instance of the HwDataProvider</param>
        public BandNoise(HwDataProvider hwData)
            : base(hwData)
		{
            // The three tables are built together, once, with the type object as the lock, so
            // concurrent constructors do not both populate them.
            lock (typeof(BandNoise))
            {
                if (m_correctionTable == null)
                {
                    m_correctionTable = new Hashtable();
                    m_correctionTable[AverageType.Log] = m_logCorr;
                    m_correctionTable[AverageType.Power] = RmsAverageCorrection;
                    m_correctionTable[AverageType.Voltage] = EmiAverageCorrection;

                    m_aminTable = new Hashtable();
                    m_aminTable[AverageType.Log] = m_logAmin;
                    m_aminTable[AverageType.Power] = m_powerAmin;
                    m_aminTable[AverageType.Voltage] = m_voltageAmin;

                    m_bminTable = new Hashtable();
                    m_bminTable[AverageType.Log] = m_logBmin;
                    m_bminTable[AverageType.Power] = m_powerBmin;
                    m_bminTable[AverageType.Voltage] = m_voltageBmin;
                }
            }
		}
		#endregion

		#region Properties
		/// <summary>
		/// property - the real start index
		/// </summary>
		public int RealStartIndex
		{
			get
			{
				return m_realStartIndex;
			}
		}

		/// <summary>
		/// property - the real end index
		/// </summary>
		public int RealEndIndex
		{
			get
			{
				return m_realEndIndex;
			}
		}
		#endregion

        #region Helper methods
        /// <summary>
        /// calculate buckets given start and stop freqs or X-position and width
        /// </summary>
        protected override void CalcBuckets()
        {
            // The base call sets the fractional StartBkt/StopBkt from XPosition ± Width/2;
            // everything below rounds those values.
            base.CalcBuckets();

            // Adding 0.5 and truncating rounds to the nearest bucket for non-negative values, e.g.
            // 3.4 → 3 and 3.6 → 4; truncation goes toward zero, so -0.7 gives 0.
            const double trickyFix = 0.5;
            int iStartBktShifted = (int)(this.StartBkt + trickyFix);
            int iStopBktShifted = (int)(this.StopBkt + trickyFix);

            const double epsilon = 0.001;

            // Both edges round to the same bucket, so the band is that single bucket.
            if (iStartBktShifted == iStopBktShifted)
            {
                m_realStartIndex = iStartBktShifted;
                m_realEndIndex = iStartBktShifted;
            }
            else if ((this.StopBkt - this.StartBkt) < (trickyFix - epsilon))
            {
                // A band narrower than 0.499 buckets uses only the start's rounded bucket even
                // when the edges round apart, e.g. 2.4..2.7 rounds to 2 and 3 but yields 2..2.
                m_realStartIndex = iStartBktShifted;
                m_realEndIndex = iStartBktShifted;
            }
            else
            {
                // A bucket counts only if the band covers its centre, within 0.001. StartBkt 1.8
                // rounds to 2 and 1.8 < 2.001, so the start is 2. StartBkt 2.3 rounds to 2 but
                // lies past its centre, so the start is 3.
                if (this.StartBkt < (iStartBktShifted + epsilon))
                {
                    m_realStartIndex = iStartBktShifted;
                }
                else
                {
                    m_realStartIndex = iStartBktShifted + 1;
                }

                // Same rule at the top edge: StopBkt 5.3 rounds to 5 and is kept; StopBkt 5.7
                // rounds to 6, but 5.7 < 5.999, so the end is 5.
                if (this.StopBkt > (iStopBktShifted - epsilon))
                {
                    m_realEndIndex = iStopBktShifted;
                }
                else
                {
                    m_realEndIndex = iStopBktShifted - 1;
                }

                // Both edges can drop their buckets, e.g. 2.3..2.9 gives start 3 and end 2; the
                // start then falls back to the end bucket, so the range is never empty.
                if (m_realStartIndex > m_realEndIndex)
                {
                    m_realStartIndex = m_realEndIndex;
                }
            }

            // The start is clamped at 0 and the end at the last trace point, so the loops stay
            // within the Y array.
            if (m_realStartIndex < 0)
            {
                m_realStartIndex = 0;
            }

            if (m_realEndIndex > (TraceData.NumPoints - 1))
            {
                m_realEndIndex = TraceData.NumPoints - 1;
            }
        }

        /// <summary>
        /// Calculates the average given the averaging type is POWER.
        /// </summary>
        /// <returns>average power</returns>
        private double CalcAverageForPower()
        {
            // Converts each dB value to linear power 10^(y/10), takes the mean over the inclusive
            // count, and converts back: 0 dB and 10 dB give (1+10)/2 = 5.5, about 7.40 dB.
            double average = 0;
            // Y values belong to the trace selected by ZIndex.
            DoubleArray yVals = TraceData.FindYArrayFromZIndex(ZIndex);
            for (int i = m_realStartIndex; i <= m_realEndIndex; i++)
            {
                average += Math.Pow(10, yVals[i] / 10);
            }
            average = 10 * Math.Log10(average / (m_realEndIndex - m_realStartIndex + 1));

            return average;
        }

        /// <summary>
        /// Calculates the average given the averaging type is LOG.
        /// </summary>
        /// <returns>average</returns>
        private double CalcAverageForLog()
        {
            double average = 0;
            // With the Peak detector, log averaging falls back to power averaging; otherwise the
            // dB values are averaged directly, so 0 dB and 10 dB give 5 dB.
            if (TraceData.DetectorMode == Agilent.SA.Types.Detector.Peak)
            {
                average = CalcAverageForPower();
            }
            else
            {
                DoubleArray yVals = TraceData.FindYArrayFromZIndex(ZIndex);
                for (int i = m_realStartIndex; i <= m_realEndIndex; i++)
                {
                    average += yVals[i];
                }

                average /= (m_realEndIndex - m_realStartIndex + 1);
            }
            return average;
        }

        /// <summary>
        /// Calculates the average given the averaging type is VOLTAGE.
        /// </summary>
        /// <returns>average voltage</returns>
        private double CalcAverageForVoltage()
        {
            double average = 0;
            // Peak falls back to power averaging. Otherwise each value becomes an amplitude
            // 10^(y/20) and the mean returns via 20·log10: 0 dB and 20 dB give 5.5, about 14.81
            // dB.
            if (TraceData.DetectorMode == Agilent.SA.Types.Detector.Peak)
            {
                average = CalcAverageForPower();
            }
            else
            {
                DoubleArray yVals = TraceData.FindYArrayFromZIndex(ZIndex);
                for (int i = m_realStartIndex; i <= m_realEndIndex; i++)
                {
                    average += Math.Pow(10, yVals[i] / 20);
                }

                average = 20 * Math.Log10(average / (m_realEndIndex - m_realStartIndex + 1));
            }
            return average;
        }

        /// <summary>
        /// Calculates the value of result based upon averaging mode.
        /// </summary>
        /// <returns>val</returns>
        private double CalcAverage()
        {
            double val = 0;
            // An averaging type outside these three leaves the result at 0.
            switch (TraceData.AverageType)
            {
                case AverageType.Power:
                    val = CalcAverageForPower();
                    break;
                case AverageType.Log:
                    val = CalcAverageForLog();
                    break;
                case AverageType.Voltage:
                    val = CalcAverageForVoltage();
                    break;
            }

            return val;
        }

        /// <summary>
        /// Calculates the correction value based on the current setup conditions.
        /// </summary>
        /// <returns>correction</returns>
        public double CalcCorrection()
        {
            // Returns the dB amount that Execute adds to the raw average. The peak, negative-peak,
            // normal and quasi-peak results are negated here. RMS and any unlisted detector give
            // 0.
            double correction = 0.0;
            Detector detectorMode = TraceData.DetectorMode;
            AverageType averageType = TraceData.AverageType;

            switch (detectorMode)
            {
                case Agilent.SA.Types.Detector.Peak:                    // Detector Peak
                    correction = -CalcPeakDetectorCorrection(1, 1);
                    break;
                case Agilent.SA.Types.Detector.NegPeak:                 // Detector Negative Peak
                    correction = -CalcNegPeakDectectorCorrection();
                    break;
                case Agilent.SA.Types.Detector.Normal:                  // Detector Normal
                    correction = -CalcNormalDetectorCorrection();
                    break;
                case Agilent.SA.Types.Detector.QuasiPeak:               // Detector Q-Peak
                    correction = -CalcQuasiPeakDetectorCorrection();
                    break;
                case Agilent.SA.Types.Detector.Emiaverage:              // Detector EMI Average
                    correction = (double)m_correctionTable[AverageType.Voltage];
                    break;
                case Agilent.SA.Types.Detector.Rms:                     // Detector RMS
                    correction = 0;
                    break;
                case Agilent.SA.Types.Detector.Sample:                  // Detector Sample
                case Agilent.SA.Types.Detector.Average:                 // Detector Ave
                    correction = (double)m_correctionTable[averageType];
                    break;
            }

            return correction;
        }

        /// <summary>
        /// Reciprocal root-sum-square of an RBW term (2π·1.499·rbw) and a VBW term (π·vbw/2), so
        /// the smaller term dominates; if both equal X, the result is X/√2.
        /// </summary>
        private double CalcBWx()
        {
            const double rbwxFactor = 1.499;
            double rbw = TraceData.Rbw;
            double vbw = TraceData.Vbw;
            double myvbw = Math.PI * vbw / 2;
            double rtn = 1 / Math.Sqrt(1 / Math.Pow(2 * Math.PI * rbwxFactor * rbw, 2) + 1 / Math.Pow(myvbw, 2));
            return rtn;
        }

        /// <summary>
        /// Gives 10·log10(ln(amin + x)), where x is a per-point sample-count term. CalcCorrection
        /// passes 1,1; the normal-detector path doubles sweep time or span through the factors.
        /// Math.Max(1, NumPoints−1) keeps a one-point trace from dividing by zero.
        /// </summary>
        private double CalcPeakDetectorCorrection(int swpTimeFactor, int spanFactor)
        {
            double corr = 0;
            double amin = (double)m_aminTable[TraceData.AverageType];
            AcquisitionTech sweepType = TraceData.AcquisitionTech;
            // Swept case: x = BWx · sweep time · averCountNoLimit / (NumPoints−1).
            if (sweepType == AcquisitionTech.SweptSA)
            {
                double bwx = CalcBWx();
                double t = swpTimeFactor * TraceData.SweepTime * TraceData.MetaData.averCountNoLimit;
                corr = 10 * Math.Log10(Math.Log(amin + bwx * t / Math.Max(1, TraceData.NumPoints - 1)));
            }
            else
            {
                // Non-swept case: x = 1.35 · span / (navg · rbw · (NumPoints−1)), with navg
                // supplied by HwData from RBW and VBW.
                double navg = HwData.CalcNavg(TraceData.Rbw, TraceData.Vbw);
                double f = spanFactor * TraceData.Span;
                double rbw = TraceData.Rbw;
                corr = 10 * Math.Log10(Math.Log(amin + 1.35 * f / (navg * rbw * Math.Max(1, TraceData.NumPoints - 1))));
            }
            return corr;
        }

        /// <summary>
        /// Gives 10·log10(−ln(1 − 1/(2·(bmin + x)))), with x built from sweep time or span the same
        /// way as in the peak correction.
        /// </summary>
        private double CalcNegPeakDectectorCorrection()
        {
            double corr = 0;
            double bmin = (double)m_bminTable[TraceData.AverageType];
            AcquisitionTech sweepType = TraceData.AcquisitionTech;
            if (sweepType == AcquisitionTech.SweptSA)
            {
                double bwx = CalcBWx();
                corr = 10 * Math.Log10((-Math.Log(1 - 1 / (2 * (bmin + bwx * TraceData.SweepTime * TraceData.MetaData.averCountNoLimit / Math.Max(1, TraceData.NumPoints - 1))))));
            }
            else
            {
                double rbw = TraceData.Rbw;
                double navg = HwData.CalcNavg(TraceData.Rbw, TraceData.Vbw);
                double f = TraceData.Span;
                corr = 10 * Math.Log10((-Math.Log(1 - 1 / (2 * (bmin + 1.35 * f * navg / (rbw * Math.Max(1, TraceData.NumPoints - 1)))))));
            }
            return corr;
        }

        /// <summary>
        /// Blends the peak and negative-peak corrections by averaging them in the domain of the
        /// current averaging type. In log averaging, 3 dB and −1 dB give 1 dB; an averaging type
        /// outside the three gives 0.
        /// </summary>
        private double CalcNormalDetectorCorrection()
        {
            double corr = 0;
            double peakCorr = 0;
            double negCorr = CalcNegPeakDectectorCorrection();
            AcquisitionTech fftormono = TraceData.AcquisitionTech;
            // Swept acquisition doubles the sweep-time factor and other acquisition doubles the
            // span factor of the peak term; the negative-peak term uses neither.
            if (fftormono == AcquisitionTech.SweptSA)
            {
                peakCorr = CalcPeakDetectorCorrection(2, 1);
            }
            else
            {
                peakCorr = CalcPeakDetectorCorrection(1, 2);
            }
            AverageType averageType = TraceData.AverageType;

            if (averageType == AverageType.Voltage)
            {
                corr = 20 * Math.Log10((Math.Pow(10, peakCorr / 20) + Math.Pow(10, negCorr / 20)) / 2);
            }
            else if (averageType == AverageType.Log)
            {
                corr = (peakCorr + negCorr) / 2;
            }
            else if (averageType == AverageType.Power)
            {
                corr = 10 * Math.Log10((Math.Pow(10, peakCorr / 10) + Math.Pow(10, negCorr / 10)) / 2);
            }
            return corr;
        }

        /// <summary>
        /// Fixed dB values picked by RBW: below 1.41e3, up to and including 70.7e3, or above; e.g.
        /// rbw 9e3 returns 5.749. CalcCorrection negates the value.
        /// </summary>
        private double CalcQuasiPeakDetectorCorrection()
        {
            double rbw = TraceData.Rbw;
            if (rbw < 1.41e+3)
            {
				return 2.858;
            }
            else if (rbw <= 70.7e+3)
            {
				return 5.749;
            }
            else
            {
				return 6.77;
            }
        }
        #endregion

        #region BaseBandFunction Overrides
		/// <summary>
		/// Determines the result being out of bound.
		/// </summary>
        protected override bool OutOfBound
        {
            get
            {
                // Replaces the base range check, so a band that reaches past the trace edges is
                // not rejected here and is clamped by CalcBuckets instead. Reversed, NaN or
                // infinite bucket positions, or a reversed real index range, are rejected.
                if ((this.StopBkt < this.StartBkt) ||
                    double.IsNaN(this.StartBkt) ||
                    double.IsNaN(this.StopBkt) ||
                    double.IsInfinity(this.StartBkt) ||
                    double.IsInfinity(this.StopBkt))
                {
                    return true;
                }
                if (m_realEndIndex < m_realStartIndex)
                {
                    return true;
                }
                return false;
            }
        }

        /// <summary>
        /// This function Executes the calculation for noise density.
        /// </summary>
        public override void Execute()
        {
            // The base step recomputes the buckets and clears Valid, so a rejected band returns
            // with Valid false and Result and Y unchanged.
            base.Execute();

            if (this.OutOfBound)
            {
                return;
            }

            double rawResult, cor;

            // The averaging and correction read TraceData under the same lock that CalcBuckets
            // takes.
            lock (TraceData)
            {
                rawResult = CalcAverage();
                cor = CalcCorrection();
            }

            double rbw = TraceData.Rbw;
            double noisebw = GetNoiseBWFactor(TraceData.AcquisitionTech, TraceData.RbwShape, rbw);
            double readoutBW = noisebw * rbw;

            // Y keeps the corrected average; Result subtracts 10·log10 of the noise bandwidth,
            // e.g. −80 dB with a readoutBW of 1000 gives −110.
            m_yoverride = rawResult + cor;
            m_result = m_yoverride - (10 * Math.Log10(readoutBW));

            m_valid = true;
        }
        #endregion
    }
}
