using System;
using Agilent.SA.Instrument.Shared;
using Agilent.SA.Types;

namespace Agilent.SA.GPSA
{
    /// <summary>
    /// Determine the excursion required for autopeak
    /// </summary>
    public class AutoPeakCriteria
    {
        protected BandNoise m_bandNoise;
        protected Spectrum m_spectrum;
        protected const double HalfPi = (Math.PI / 2.0);
        protected const double m_root2 = 1.41421356237;
        /// <summary>
        /// Field initializers run before the constructor body, so m_spectrum starts with this
        /// default of true.
        /// </summary>
        private bool m_forceCorrectLength = true;

        public AutoPeakCriteria(HwDataProvider hwData)
        {
            m_bandNoise = new BandNoise(hwData);
            m_spectrum = new Spectrum(1001);
            m_spectrum.AlwaysReallocOnResize = m_forceCorrectLength;
        }

        /// <summary>
        /// Calculate the needed excursion for autopeak to work correctly
        /// </summary>
        /// <param name="stopFreq">stop frequency</param>
        /// <param name="rbw"></param>
        /// <param name="vbw"></param>
        /// <param name="span"></param>
        /// <param name="a"></param>
        /// <param name="nAvg"> </param>
        /// <param name="det"> </param>
        /// <param name="sweepTime"> </param>
        /// <param name="numPoints"></param>
        /// <param name="writeMode"></param>
        /// <param name="sweepType"></param>
        /// <returns></returns>
        public double AutoExcursion(double stopFreq, double rbw, double vbw, double span, AverageType a, int nAvg, Detector det, double sweepTime, int numPoints, TraceType writeMode, AcquisitionTech sweepType)
        {    // Returns excursion in dB for Autopeak to work with 98% accuracy (4.24 Sigma)
            
            // Avoid devide by zero error for Trace Functions
            nAvg = Math.Max(1, nAvg);

            // CISPR log average shares the sample path. Quasi-peak, Average and FPA_3 use a fixed
            // 1 dB. Any detector not listed throws.
            switch (det)
            {
                case Detector.SampleTraceDet:
                case Detector.CISPR_LOG_Average:
                    return AutoExcursionSampleAvgDet(rbw, vbw, span, a, nAvg, Detector.SampleTraceDet, sweepTime, numPoints, writeMode, sweepType);
                case Detector.Quasi_Peak:
                    return 1;
                case Detector.PositivePeakVideo:
                case Detector.CISPR_Peak:
                case Detector.Peak_3rd:
                case Detector.Peak_5th:
                    return AutoExcursionPeakDet(rbw, vbw, span, a, nAvg, sweepTime, numPoints, writeMode, sweepType);
                case Detector.NegativePeakVideo:
                case Detector.NegativePeakIF:
                    return AutoExcursionNegPeak(rbw, vbw, span, a, nAvg, sweepTime, numPoints, writeMode, sweepType);
                case Detector.Average:
                    return 1;
                case Detector.FPA_3:
                    return 1;
                case Detector.NormalVideo:
                    return AutoExcursionNormalDet(rbw, vbw, span, a, nAvg, sweepTime, numPoints, writeMode, sweepType);
                case Detector.RMSAverage:
                    return AutoExcursionSampleAvgDet(rbw, vbw, span, a, nAvg, Detector.RMSAverage, sweepTime, numPoints, writeMode, sweepType);
            }
            throw new ArgumentOutOfRangeException("det", det, null);
        }

        public static double ExcursionToNfeThreshold(double excursion)
        {
            // This is excursion·2/(3·√2). An excursion of 4.24 dB gives a threshold of about 2.0.
            double threshold = excursion * 2.0 / (m_root2 * 3.0);
            // Log mag(x) = 10*log(b*2.0/sqrt(2)/threshold (where b is noise standard dev)
            // Amplitude = sqrt(b*2.0/SQRT(2)/3)
            return threshold;
        }

        public static double ExcursionToNfeSigma(double excursion)
        {
            // This is the inverse of the excursion = 3·√2·sigma step, so 4.24 dB maps back to a
            // sigma of about 1.0.
            return excursion / (m_root2 * 3.0);
        }

        /// <summary>
        /// Returns AlwaysReallocOnResize of the traceData
        /// </summary>
        public bool AlwaysReallocOnResize
        {
            get
            {
                return m_forceCorrectLength;
            }
            set
            {
                m_forceCorrectLength = value;
                m_spectrum.AlwaysReallocOnResize = m_forceCorrectLength;
            }
        }

        protected double AutoExcursionSampleAvgDet(double rbw, double vbw, double span,
            AverageType a, int nAvg, Detector det, double sweepTime, int numPoints, TraceType writeMode, AcquisitionTech sweepType)
        {
            double sigma;
            if (det == Detector.SampleTraceDet && sweepType == AcquisitionTech.Sweep)
            {
                // numPoints must exceed 1. With span 1 GHz, RBW 30 kHz and 1001 points: 1 +
                // 33333/1000 = 34.33, and √(2/34.33) ≈ 0.241.
                double denom = Math.Sqrt(2 / (1.0 + span / rbw / (numPoints - 1)));
                double avgSigma = AvgTypeSigma(a) * denom;
                double singleTraceSigma = SingleTraceSigma(rbw, vbw, a, Detector.RMSAverage, sweepTime, numPoints);
                                
                // In sweep, depending on the average type and span/rbw, there are 2 possible 
                // sigma values (?).  Use the minimum value.  Example:
                // RBW = 30 kHz and span = 1 GHz will yield 0.241
                // RBW = 10 kHz and span = 30 kHz will yield 0.382.  Use the minimum of the two.
                // On the current analyzer, the one above the min was used and that doesn't
                // make any sense.
                double minSigma = Math.Min(avgSigma, singleTraceSigma);

                // Averaging narrows the spread. See DenomCalc for how the trace type changes the
                // divisor.
                sigma = minSigma / DenomCalc(nAvg, writeMode);
            }
            else
            {
                sigma = AveragedSigma(rbw, vbw, a, nAvg, det, sweepTime, numPoints, writeMode);
            }

            // 3·√2 ≈ 4.24, the 4.24 sigma named at the top of AutoExcursion.
            double excursion = m_root2*3*sigma;
            return excursion;
        }

        protected double AutoExcursionPeakDet(double rbw, double vbw, double span,
            AverageType a, int nAvg, double sweepTime, int numPoints, TraceType writeMode, AcquisitionTech sweepType)
        {
            double sigma;
            if (sweepType == AcquisitionTech.Fft)
            {
                // This is the time per trace point. numPoints must be at least 2.
                double tm = sweepTime / (numPoints - 1);

                double samprate = 1.0 / tm;
                double vidbw = vbw;
                // Reciprocal squares combine the sample rate and VBW. With both at 1 kHz this
                // gives about 707 Hz.
                double detbw = 1.0 / Math.Sqrt(1.0 / (samprate * samprate) + 1.0 / (vidbw * vidbw));

                double bwen = EnvelopeBandwidth(rbw);

                double denom = Math.Sqrt(1.0 + bwen / detbw);

                double sig = AvgTypeSigma(a) / denom;

                // For FFT only, 8.0 sigma works for peaks of noise
                // 98% is arbitrary, so a little more margin is OK
                return 8.0 * sig;
            }
            else
            {   // Sweep
                // The sweep result is 3·(1 + bucketWidth/(rbw/1.83))^¼. With span 1 MHz, 1001
                // points and RBW 1 kHz: 1 + 1000/546.4 = 2.83, giving 3·1.297 ≈ 3.89 dB.
                double denom = span / (numPoints - 1) / (rbw / 1.83);
                return 3.0 * Math.Sqrt(Math.Sqrt(1 + denom));
            }
        }

        protected double AutoExcursionNormalDet(double rbw, double vbw, double span,
            AverageType a, int nAvg, double sweepTime, int numPoints, TraceType writeMode, AcquisitionTech sweepType)
        {
            // Normal detection uses 1.5 times the peak-to-negative-peak spread. Negative peak
            // below uses 1.0 times.
            return DeltaExcursionCalc(rbw, vbw, span, sweepTime, a, nAvg, numPoints, sweepType,1.5);
        }

        protected double AutoExcursionNegPeak(double rbw, double vbw, double span,
            AverageType a, int nAvg, double sweepTime, int numPoints, TraceType writeMode, AcquisitionTech sweepType)
        {
            return DeltaExcursionCalc(rbw, vbw, span, sweepTime, a, nAvg, numPoints, sweepType, 1.0);
        }

        /// <summary>
        /// Envelope bandwidth
        /// </summary>
        /// <param name="rbw">in Hz</param>
        /// <returns></returns>
        protected static double EnvelopeBandwidth(double rbw)
        {
            // For example, a 10 kHz RBW gives 5.3 kHz.
            double bwen = 0.53 * rbw;
            return bwen;
        }

        /// <summary>
        /// Detection Bandwidth  (Chip 4 in SaRefLevelPeakAcqMgr)
        /// </summary>
        /// <param name="vbw">video filter bandwidth</param>
        /// <param name="det">detection mode</param>
        /// <param name="sweepTime">in sec</param>
        /// <param name="numPoints">trace length</param>
        /// <returns></returns>
        protected static double DetectionBandwidth(double vbw, Detector det, double sweepTime, int numPoints)
        {
            if (det == Detector.SampleTraceDet)
            {
                // The sample detector is limited by the point rate. 1 s over 1001 points gives
                // 1000 Hz. Other detectors use π/2·VBW.
                return 1.0 / (sweepTime / (numPoints - 1));
            }
            return HalfPi*vbw;
        }

        /// <summary>
        /// calculate std dev for specified average type
        /// </summary>
        /// <param name="avgType">the average type</param>
        /// <returns></returns>
        protected static double AvgTypeSigma(AverageType avgType)
        {
            switch (avgType)
            {
                    // per PAQ, power:5.56, log: 4.4, voltage: 4.9. these values are derived from PAQ
                case AverageType.Power:
                    return 5.56;

                case AverageType.LogarithmicScale:
                    return 4.4;

                case AverageType.VoltageScale:
                    return 4.9;
            }
            // Only power, log and voltage averaging have a sigma. Any other type throws.
            throw new ArgumentException();
        }

        /// <summary>
        /// calcuate standard deviation of a trace acquired during sweep
        /// </summary>
        /// <param name="rbw"></param>
        /// <param name="vbw"></param>
        /// <param name="a"></param>
        /// <param name="det"></param>
        /// <param name="sweepTime"></param>
        /// <param name="numPoints"></param>
        /// <returns></returns>
        protected static double SingleTraceSigma(double rbw, double vbw, AverageType a, Detector det, double sweepTime, int numPoints)
        {
            double avgSigma = AvgTypeSigma(a);
            double bwen = EnvelopeBandwidth(rbw);
            double detBW = DetectionBandwidth(vbw, det, sweepTime, numPoints);
            double denom = Math.Sqrt(1 + bwen / detBW);
            return avgSigma / denom;
        }

        protected static double AveragedSigma(double rbw, double vbw, AverageType a, int nAvg, Detector det, double sweepTime, int numPoints, TraceType ttype)
        {
            double x = SingleTraceSigma(rbw, vbw, a, det, sweepTime, numPoints);
            double denom = DenomCalc(nAvg, ttype);
            return x / denom;
        }

        private static double DenomCalc(int nAvg, TraceType ttype)
        {
            // For nAvg = 16 the divisor is 4 normally, 2 for Maximum (fourth root) and about 1.414
            // for Minimum (eighth root).
            double denom = Math.Sqrt(nAvg);
            if (ttype == TraceType.Maximum || ttype == TraceType.Minimum)
            {       // max/min take sqrt 
                denom = Math.Sqrt(denom);
            }
            if (ttype == TraceType.Minimum)
            {       // another sqrt for min
                denom = Math.Sqrt(denom);
            }
            return denom;
        }

        private double DeltaExcursionCalc(double rbw, double vbw, double span, double sweepTime, AverageType a, int nAvg,
            int numPoints, AcquisitionTech sweepType, double deltaMultiplier)
        {
            // m_spectrum is one shared object, reloaded and overwritten on every call.
            m_spectrum.Resize(numPoints);
            m_spectrum.Span = span;
            m_spectrum.Rbw = rbw;
            m_spectrum.Vbw = vbw;
            m_spectrum.SweepTime = sweepTime;
            m_spectrum.AverageType = a;
            m_spectrum.m_metaData.averCountNoLimit = nAvg;
            m_spectrum.AcquisitionTech = sweepType;
            
            m_bandNoise.TraceData = m_spectrum;
            // The same trace is evaluated with the positive-peak and then the negative-peak
            // detector. Their difference, scaled, is the excursion.
            m_spectrum.DetectorMode = Detector.PositivePeakVideo;
            double gainf = m_bandNoise.CalcCorrection();
            m_spectrum.DetectorMode = Detector.NegativePeakVideo;
            double gainn = m_bandNoise.CalcCorrection();
            return (gainf - gainn) * deltaMultiplier;     // delta from -mult*n to +mult*n - n is noise level relative to average power
        }
    }
}
