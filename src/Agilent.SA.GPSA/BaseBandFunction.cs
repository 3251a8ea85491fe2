/*
 * Holds the inputs and outputs shared by band functions and turns an X window into fractional
 * bucket positions on the trace. The inputs are trace, X position, width and Z index; the outputs
 * are Result, Y and Valid. Execute recomputes buckets through the virtual CalcBuckets, clears
 * Valid, and checks the virtual OutOfBound; derived classes call it first and then set m_result,
 * m_yoverride and m_valid. TraceData must be set before Execute, StartX or StopX, since each locks
 * and reads it. The noise-bandwidth factor comes from the HwDataProvider for swept acquisition and
 * from fixed constants otherwise.
 */
using Agilent.SA.Types;
using Keysight.NativeMemory.Arrays;


namespace Agilent.SA.GPSA
{
	/// <summary>
	/// Base class for band functions computed over a range of trace buckets.
	/// </summary>
	public class BaseBandFunction : IBandFunction
	{
        private double m_width = 0;
        protected double m_result = 0;
        protected double m_yoverride = 0;
        private ITimePlots m_trace = null;
        private double m_xPos = 0;
        private int m_zIndex = 0;
        /// <summary>
        /// Fractional bucket positions returned by TraceData.FindBucket; only CalcBuckets updates
        /// them.
        /// </summary>
        protected double m_startBkt = 0;
        protected double m_endBkt = 0;
        protected bool m_valid = false;
        protected double m_startX = 0;
        protected double m_stopX = 0;
        
        private const double m_fftNormFactGauss = 1.0559;
        /// <summary>
        /// NormFact when RBW is FFT Flat Top
        /// </summary>
        private const double m_fftNormFactFlat = 1.013; 
        private HwDataProvider m_hwDataProvider;

        public BaseBandFunction(HwDataProvider hwData)
        {
            m_hwDataProvider = hwData;
        }

        #region Helper methods

        protected virtual void CalcBuckets()
        {
            lock (TraceData)
            {
                // The window is centred on XPosition; width 0 makes the start and stop buckets
                // equal.
                m_startX = XPosition - Width / 2;
                m_startBkt = TraceData.FindBucket(m_startX);
                m_stopX = XPosition + Width / 2;
                m_endBkt = TraceData.FindBucket(m_stopX);
            }
        }
        #endregion

        #region IBandFunction Members

        public double Width
        {
            get { return m_width; }
            set { m_width = value; }
        }

        public double StartBkt
        {
            get { return m_startBkt; }
        }

        public double StopBkt
        {
            get { return m_endBkt; }
        }

        public double Result
        {
            get { return m_result; }
            set { m_result = value; }
        }

        public double Y
        {
            get { return m_yoverride; }
        }

        public ITimePlots TraceData
        {
            get { return m_trace; }
            set { m_trace = value; }
        }

        public double XPosition
        {
            get { return m_xPos; }
            set { m_xPos = value; }
        }

        public int ZIndex
        {
            get
            {
                return m_zIndex;
            }

            set
            {
                m_zIndex = value;
            }
        }

        public bool Valid
        {
            get { return m_valid; }
            set { m_valid = value; }
        }

        public virtual void Execute()
        {
            CalcBuckets();
            // Valid is cleared before the check, so a rejected band never keeps an earlier true.
            m_valid = false;
            if (OutOfBound)
            {
                return;
            }
        }

        /// <summary>
        /// Derived classes should override this method to implement a valid
        /// out-of-bound check.
        /// </summary>
        protected virtual bool OutOfBound
        {
            get
            {
                // Tolerance is in buckets; in the frequency domain it grows by 0.002/BucketSize,
                // so a bucket size of 0.5 gives 0.005. The band is rejected when it starts before
                // −0.5 (the left edge of bucket 0) or stops past NumPoints−0.5, beyond that
                // tolerance. For example, with 1001 points and StopBkt 1000.6, the overshoot is
                // 0.1.
                double epsilon = 0.001;
                if (TraceData.IsFreqDomain)
                {
                    epsilon += 0.002 / TraceData.BucketSize;
                }
                if (StartBkt + 0.5 < (-epsilon) ||
                    StopBkt - TraceData.NumPoints + 0.5 > epsilon ||
                    StopBkt < StartBkt ||
                    double.IsNaN(StartBkt) ||
                    double.IsNaN(StopBkt) ||
                    double.IsInfinity(StartBkt) ||
                    double.IsInfinity(StopBkt))
                {
                    return true;
                }
                return false;
            }
        }

        /// <summary>
        /// Swept acquisition asks the HwDataProvider; other acquisition uses 1.013 for flat-top RBW
        /// and 1.0559 for any other shape.
        /// </summary>
        protected virtual double GetNoiseBWFactor(AcquisitionTech sweepType, RbwShape rbwShape, double rBW)
        {
            if (sweepType == AcquisitionTech.SweptSA)
            {
                return m_hwDataProvider.GetNoiseBWFactor(rbwShape, rBW);
            }
            else
            {
                if (rbwShape == RbwShape.FlatTop)
                {
                    return m_fftNormFactFlat;
                }
                else
                {
                    return m_fftNormFactGauss;
                }
            }
        }

        #endregion

        /// <summary>
        /// Gets the instance of the HwDataProvider that's in effect
        /// </summary>
        public HwDataProvider HwData
        {
            get { return m_hwDataProvider;}
            set{ m_hwDataProvider = value;}
        }


        /// <summary>
        /// Start X-coordinate of the bucket range
        /// </summary>
        public double StartX
        {
            get
            {
                // Reading StartX or StopX reruns CalcBuckets, so the bucket positions refresh too,
                // and in BandNoise the overriding version also resets the real indices.
                CalcBuckets();
                return m_startX;
            }
        }

        /// <summary>
        /// Stop X-coordinate of the bucket range
        /// </summary>
        public double StopX
        {
            get
            {
                CalcBuckets();
                return m_stopX;
            }
        }
	}
}
