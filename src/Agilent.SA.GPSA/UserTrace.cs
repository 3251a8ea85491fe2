using Agilent.SA.Types;
using System;
using System.Windows.Forms;
using Agilent.SA.Utils;

namespace Agilent.SA.GPSA
{
    /// <summary>
    /// UserTrace is a slot within SlotManager.
    /// </summary>
    public class UserTrace
    {
        private ISpectrum m_sourceTrace;
        private TraceTypes m_mode;   // trace mode, i.e. Clear/Write, Max(imum) Hold, etc.
        private bool m_update;       // whether update is required for this trace
        private bool m_display;      // display this trace if true
        private TraceMathMode m_mathMode;
        private int m_traceNum;
        private ISpectrum m_result;

        // Math operation variables

        //    Math uses 2 input traces and a constant

        private ISpectrum m_mathOp1;
        private ISpectrum m_mathOp2;
        private double m_mathConst;
        private double m_MinTraceValue = -1e3;      // implementations can change these for different units
        private double m_MaxTraceValue = 1e3;

        // both the source and math transforms use a transform object to do the work.
        //   Each transform has slightly different requirements.
        private IMathTransformer m_mathTransformer;
        private ITraceTransformer m_transformer;        

        bool m_initializeTransform = true;
        bool _supportStorage;
               
        public UserTrace(int traceNum, ISpectrum src, bool supportStorage, TraceStorage storage, int storageIndex)
        {
            Initialize(traceNum, src, supportStorage, storage, storageIndex);
        }

        public UserTrace(int traceNum, ISpectrum src)
        {
            Initialize(traceNum,src,false,null,-1);
        }

        void Initialize(int traceNum, ISpectrum src, bool supportStorage, TraceStorage storage, int storageIndex)
        {
            m_traceNum = traceNum;
            m_sourceTrace = src;
            _supportStorage = supportStorage;
            if (!_supportStorage)
            {                
                m_result = new Spectrum(src);
            }
            else
            {
                // The result buffer is built with 601 points plus the given storage and slot
                // index. It is not sized from src.
                m_result = new Spectrum(601, src, storage, storageIndex);
            }

            m_result.AlwaysReallocOnResize = false;

            m_result.StartFreq = 0.0;
            // These span and sweep-time values are fixed here and not taken from src.
            m_result.StopFreq = 26e9;
            // The fill below uses the default MinTraceValue of -1e3, because the setter cannot run
            // before construction ends. It covers only src.NumPoints entries.
            m_result.SweepTime = 1e-3;

            // initialize all values to MinTraceValue
            for (int a = 0; a < src.NumPoints; a++)
                m_result.Y[a] = MinTraceValue;
        }
    

        /// <summary>
        /// Transform runs the source and math transforms.
        /// </summary>
        /// <param name="start">if start is not zero then it won't modify any values before the start index. This is used to keep data beyond the region of the transform untouched</param>
        /// <param name="numPoints">number of points to apply the transform to starting from start</param>
        /// <param name="avgFactor">the transform may be capable of accumulating values (averaging)</param>
        /// <param name="yAdjust">yAdjust is equivalent to a YScale setting:  it is a von-volt adjustment being made at the source (e.g. YScale compensates for source attenuation)</param>
        public void Transform(int start, int numPoints, int avgFactor, double yAdjust = 0, bool toAlternateY = false)
        {
            // math transform - result stored in source
            if (numPoints > 0)
            {
                if (MathTransformer != null)
                {
                    // Math output overwrites the source trace in place over the inclusive range
                    // start..start+numPoints-1. The source transform below therefore reads the
                    // math result, not the raw input.
                    MathTransformer.Transform(m_mathOp1, m_mathOp2, m_sourceTrace, start, numPoints + start - 1, m_mathConst, yAdjust);
                    m_sourceTrace.NumValidPoints = m_sourceTrace.NumPoints;
                    m_sourceTrace.Generation = m_sourceTrace.Generation+1;
                    // Wraps to 0 rather than overflowing, so Generation never goes negative.
                    if (m_sourceTrace.Generation == int.MaxValue)
                        m_sourceTrace.Generation = 0;
                }

                // source transform - result stored in UserTrace's internal placeholder
                int end = (numPoints + start - 1);
                // End is inclusive: start 0 with 601 points gives end 600, which needs at least
                // 601 result points. When this returns, the math step above has already changed
                // the source.
                if (end >= m_result.NumPoints)
                {// can't transform beyond the bounds of our internal placeholder buffer
                    return;
                }

                // Re-arming only happens with avgFactor 1. The flag clears only when a call
                // reaches the last source point. Every chunk of a sweep delivered in pieces
                // therefore re-initializes the transformer until the final chunk arrives.
                if (avgFactor == 1)
                {
                    // transformers are expected to intialize thier results on first call to transformer. 
                    //   This code tells them they are being called for the first time
                    if (m_initializeTransform)
                    {
                        m_transformer.InitializeTransform();
                    }
                    if (end == (m_sourceTrace.NumPoints - 1))
                        m_initializeTransform = false;
                }

                // avgFactor reaches the transformer as K.
                m_transformer.Transform(m_sourceTrace, start, end, m_result, avgFactor, yAdjust, toAlternateY);

                // use the generation from the source because the destination trace isn't being updated directly.
                m_result.Generation = m_sourceTrace.Generation;
            }
        }

        public void InitializeTransform()
        {
            m_initializeTransform = true;
        }

        public void Load(ISpectrum trace)
        {
            Load((ITimePlots)trace, 0);
        }

        /// <summary>
        /// Loads data from the given slot into our private result array (m_result).
        /// Should be used instead of Transform when loading data that doesn't require the full pipeline.
        /// </summary>
        public void Load(ITimePlots traces, int slotNumber)
        {
            // Copies the whole slot up to its last point. NaN gaps are then raised to
            // MaxTraceValue, so they read as the top of the range.
            traces.Copy(slotNumber, m_result,0, traces.NumPoints-1, false);
            for (int j = 0; j < m_result.NumPoints; j++)
            {
                if (Double.IsNaN(m_result.Y[j]))
                    m_result.Y[j] = MaxTraceValue;
            }
        }

        /// <summary>
        /// Loads data into our private result array (m_result). Used by Min/Max hold.
        /// </summary>
        public void Load(double[] data)
        {
            for (int j = 0; j < m_result.NumPoints; j++)
            {
                // data must hold at least m_result.NumPoints values, or indexing throws
                // IndexOutOfRangeException. NaN entries become MaxTraceValue.
                if (Double.IsNaN(data[j]))
                    m_result.Y[j] = MaxTraceValue;
                else
                    m_result.Y[j] = data[j];
            }
            m_result.NumValidPoints = m_result.NumPoints;
        }

        public void Clear()
        {
            double clearLevel = MinTraceValue;
            // Every other mode clears to MinTraceValue.
            if (m_mode == TraceTypes.Minhold)
            {
                // leading edge type min hold.  Flip the start state of the trace
                //   to be the opposite at which the min/max hold is operating.
                clearLevel = MaxTraceValue;
            }

            for (int v = 0; v < m_result.NumPoints; v++)
                m_result.Y[v] = clearLevel;

            // After a clear all points count as valid, even though they hold only the clear level.
            m_result.NumValidPoints = m_result.NumPoints;
        }

        #region Accessors

        public ISpectrum SourceTrace
        {
            get { return m_sourceTrace; }
            set 
            { 
                // The source is replaced first. Then the result's StorageOn is copied onto it, and
                // only when both are SpectrumCollection and the result has storage on; otherwise
                // the source is left as it is.
                m_sourceTrace = value;
                // make sure the result's storage matches the source trace's storage.
                if (m_result is SpectrumCollection)
                {
                    SpectrumCollection destSpectrum = (SpectrumCollection)m_result;
                    if (destSpectrum.StorageOn && (this.SourceTrace != null) && this.SourceTrace is SpectrumCollection)
                    {
                        SpectrumCollection srcSpectrum = (SpectrumCollection)this.SourceTrace;
                        srcSpectrum.StorageOn = destSpectrum.StorageOn;
                    }
                }
            }
        }

        public int TraceNum
        {
            get { return m_traceNum; }
        }

        public TraceTypes Mode
        {
            get { return m_mode; }
            set { m_mode = value; }
        }

        public bool Update
        {
            get { return m_update; }
            set { m_update = value; }
        }

        public bool Display
        {
            get { return m_display; }
            set { m_display = value; }
        }

        public ITraceTransformer Transformer
        {
            get { return m_transformer; }
            set { m_transformer = value; }
        }

        public TraceMathMode MathMode
        {
            get { return m_mathMode; }
            set { m_mathMode = value; }
        }

        public ISpectrum Result
        {
            get { return m_result; }
        }

        public ITimePlots Output
        {
            // Throws InvalidCastException if the result does not implement ITimePlots;
            // StorageDepth relies on the same cast.
            get { return (ITimePlots)m_result; }
        }

		// bool flag to allow trace to signal consumer that it doesn't contain valid data at the moment
		public bool IsResultValid()
		{
			bool nonClearData = false;
			for (int j = 0; j < m_result.NumPoints; j++)
			{
				// Only values strictly above MinTraceValue count. A trace cleared to
				// MaxTraceValue, as min hold does, reports valid.
				if (m_result.Y[j] > MinTraceValue)
				{
					nonClearData = true;
					break;
				}
			}
			return nonClearData;
		}

		#endregion

        #region Accessors - Math

        public ISpectrum MathOp1
        {
            get { return m_mathOp1; }
            set { m_mathOp1 = value; }
        }

        public ISpectrum MathOp2
        {
            get { return m_mathOp2; }
            set { m_mathOp2 = value; }
        }

        public double MathConst
        {
            get { return m_mathConst; }
            set { m_mathConst = value; }
        }

        public IMathTransformer MathTransformer
        {
            get { return m_mathTransformer; }
            set { m_mathTransformer = value; }
        }

        public double MinTraceValue
        {
            get { return m_MinTraceValue; }
            set { m_MinTraceValue = value; }
        }

        public double MaxTraceValue
        {
            get { return m_MaxTraceValue; }
            set { m_MaxTraceValue = value; }
        }
        #endregion
        #region Accessors trace storage

        public int MaxStorageWidth
        {
            get
            {
                return m_result.MaxStorageWidth;
            }
            set
            {
                m_result.MaxStorageWidth = value;
            }
        }

        public int StorageDepth
        {
            get
            {
                return ((ITimePlots)m_result).NumSlots;
            }
            set
            {
                ((ITimePlots)m_result).NumSlots = value;
            }
        }

        public bool SupportStorage { get { return _supportStorage; } }
        #endregion

        public void PrepareResources()
		{
			m_result.PrepareResources();
		}

		public void ReleaseResources()
		{
			m_result.ReleaseResources();
		}
	}
}
