using System;
using System.Collections.Generic;
using System.Linq;
using Agilent.SA.Visa;
using Agilent.SAPhysics;
using Keysight.SA.Data;
using Keysight.SA.InstConfInterfaces;
using SAConstants = Agilent.SA.Visa.SAConstants;
using Traces = System.Collections.Generic.KeyValuePair<Keysight.SA.Data.IStorageTransform, System.Collections.Generic.List<Keysight.SA.Data.IStorageTransform>>;
using Agilent.SA.Common;
using System.Diagnostics;

namespace Agilent.SA.GPSA
{
    /// <summary>
    /// This object Handles all user traces on the instrument.
    /// it contains properties that can set the types of activity that trace 1 will undergo
    /// and all the algorithms that are needed to performs these functions.
    /// It builds an array (traces) of UserTrace objects numbering the size handed to it
    /// and assigns them traceNumber which are ORed to pass or accept data
    /// </summary>
    public class UserTraceHandler : IUserTraces
    {
        #region Member Fields
        protected int[] m_uiToEngineMap;
        protected int m_numUserTraces;
        protected UserTrace[] m_userTraces;

        /// <summary>
        /// This ia a reference to a trace/spectrum owned by user trace hadler
        /// where user trace 0 will copy it' data
        /// </summary>
        protected ISpectrum[] m_sourceTraces;

        protected Spectrum[] m_mathTraces;
        protected int m_count;
        protected int m_currentCount;
        protected int[] m_prevNumValidPoints;
        protected int m_prevGeneration;
        protected int[] m_prevStoredGeneration;                //every time a sweep is completed, the previous trace generation is stored
        protected ITraceTransformer m_copyTransformer;
        protected ITraceTransformer m_maxTransformer;
        protected ITraceTransformer m_minTransformer;
        protected ITraceTransformer m_avgLogPwrTransformer;
        protected ITraceTransformer m_avgPwrTransformer;
        protected ITraceTransformer m_avgVoltTransformer;
        protected IMathTransformer[] m_mathTransform;
        protected LogDiffTransformer m_normalizeTransformer;

        protected double m_yAdjustDb;
        protected bool _storageOn;
        protected bool m_traceClearing = true;
        protected bool m_clearTraceHistory = false;

        //part of the set of fields that control the legacy trace modes
        protected bool m_legacyTrace = false;
        protected bool m_spectrogramLegacyTraceActionRequired = false;

        protected bool m_normalizeState;

        protected bool _applyNfe;
        protected NoiseCorrections _nfe;
        protected Spectrum[] _nfeArg = new Spectrum[1];
        #endregion // Member fields

        #region Constructor
        /// <summary>
        /// Constructor for UserTraceHandler object.
        /// </summary>
        /// <param name="numUserTraces">number of traces to implement</param>
        /// <param name="source">maintained source traces</param>
        /// <param name="storage">trace storage for the first trace</param>
        /// <param name="noiseCorr">noise corrections to apply</param>
        public UserTraceHandler(int numUserTraces, ISpectrum[] source, Agilent.SA.Utils.TraceStorage storage = null, NoiseCorrections noiseCorr = null)
        {
            m_sourceTraces = source;
            m_numUserTraces = numUserTraces;
            _nfe = noiseCorr;

            m_userTraces = new UserTrace[m_numUserTraces];
            m_mathTraces = new Spectrum[m_numUserTraces];
            for (int ii = 0; ii < m_mathTraces.Length; ii++)
            {
                m_mathTraces[ii] = new Spectrum(1);
                m_mathTraces[ii].AlwaysReallocOnResize = false;
            }
            m_prevNumValidPoints = new int[numUserTraces];
            m_prevStoredGeneration = new int[numUserTraces];

            m_copyTransformer = new CopyTransformer();
            m_maxTransformer = new MaxTransformer();
            m_minTransformer = new MinTransformer();
            m_avgLogPwrTransformer = new AvgLogPwrTransformer();
            m_avgPwrTransformer = new AvgPwrTransformer();
            m_avgVoltTransformer = new AvgVoltTransformer();

            // The array is indexed by (int)TraceMathMode, so the enum values must run contiguously
            // from zero. The Off slot stays null, which MathModeChange passes on as "no math
            // transformer".
            m_mathTransform = new IMathTransformer[System.Enum.GetValues(typeof(TraceMathMode)).Length];
            m_mathTransform[(int)TraceMathMode.Off] = null;
            m_mathTransform[(int)TraceMathMode.PwrDiff] = new PowerDiffTransformer();
            m_mathTransform[(int)TraceMathMode.PwrSum] = new PowerSumTransformer();
            m_mathTransform[(int)TraceMathMode.LogOff] = new LogOffsetTransformer();
            m_mathTransform[(int)TraceMathMode.LogDiff] = new LogDiffTransformer();
            m_mathTransform[(int)TraceMathMode.MinOfTwo] = new MinOfTwoTransformer();

            // Normalization has its own LogDiff instance, separate from the one in m_mathTransform
            // used by trace math.
            m_normalizeTransformer = new LogDiffTransformer();

            //this is the handling of the first trace,  it is always true
            m_userTraces[0] = new UserTrace(1, m_sourceTraces[0], true, storage, 0);
            m_userTraces[0].Mode = TraceTypes.Clearwrite;
            m_userTraces[0].Update = true;
            m_userTraces[0].Display = true;
            m_userTraces[0].Transformer = m_copyTransformer;
            m_userTraces[0].MathMode = TraceMathMode.Off;
            // This preallocates the scratch buffer that Execute's post-NFE path swaps in; it
            // matches the current Y length.
            m_userTraces[0].Result.AlternateY = new double[m_userTraces[0].Result.Y.Length];

            for (int ii = 1; ii < m_numUserTraces; ii++)
            {
                m_userTraces[ii] = new UserTrace(ii + 1, m_sourceTraces[0]);
                m_userTraces[ii].Mode = TraceTypes.Clearwrite;
                m_userTraces[ii].Update = false;
                m_userTraces[ii].Display = false;
                m_userTraces[ii].Transformer = m_copyTransformer;
                m_userTraces[ii].MathMode = TraceMathMode.Off;
                m_userTraces[ii].Result.AlternateY = new double[m_userTraces[ii].Result.Y.Length];
            }

            m_uiToEngineMap = new int[numUserTraces];

            // Passing true initializes every trace, including max/min hold, regardless of the
            // legacy setting.
            InitializeTraces(true);
        }   //constructor

        public double MinTraceValue
        {
            get
            {
                return m_userTraces[0].MinTraceValue;
            }

            set
            {
                for (int ii = 0; ii < m_numUserTraces; ii++)
                    m_userTraces[ii].MinTraceValue = value;
                // The limits are pushed to the math transformers as well, so math results are
                // bounded like plain traces. The getter reports trace 1's value only.
                foreach (IMathTransformer mt in m_mathTransform)
                    if (mt != null)
                        mt.MinTraceValue = value;
            }   //set
        }

        public double MaxTraceValue
        {
            get
            {
                return m_userTraces[0].MaxTraceValue;
            }

            set
            {
                for (int ii = 0; ii < m_numUserTraces; ii++)
                    m_userTraces[ii].MaxTraceValue = value;
                foreach (IMathTransformer mt in m_mathTransform)
                    if (mt != null)
                        mt.MaxTraceValue = value;
            }   //set
        }

        public bool Enabled
        {
            get
            {
                return true;
            }
            set
            {
                // Only disabling has an effect: every trace shrinks to one point. Setting true
                // does nothing, and the getter always reports true.
                if (!value)
                    Resize(1);
            }
        }   //EnabledMethod


        private void Resize(int newSize)
        {
            for (int ii = 0; ii < m_numUserTraces; ii++)
            {
                m_userTraces[ii].Result.NumValidPoints = 0;
                // Valid points are zeroed before the resize, so no stale count exceeds the new
                // size.
                m_userTraces[ii].Result.Resize(newSize);
                m_userTraces[ii].Clear();
                m_mathTraces[ii].Resize(newSize);
            }
        }

        public UserTrace this[int index]
        {
            get
            {
                return m_userTraces[index];
            }
        }
        /// <summary>
        /// Checks all active traces, in other words Update == true,
        /// to see if any has a transformer that depends upon K.
        /// THese are Avg/HOLD, Max/Hold, Min/Hold
        /// </summary>
        /// <returns>True if at least one trace is doing transformations that depend upon K</returns>
        public bool AnyTraceDependsUponK()
        {
            for (int ii = 0; ii < m_numUserTraces; ii++)
            {
                UserTrace trace = m_userTraces[ii];
                // Traces that are not updating are ignored even if their transformer depends on K.
                if (trace.Update && trace.Transformer.DependsUponK)
                {
                    return true;
                }
            }   //for
            return false;
        }   //AnyTraceDependsUponK

        public int[] UiToEngineMapping
        {
            get
            {
                return m_uiToEngineMap;
            }

            set
            {
                // The map must cover every user trace. A longer array is accepted.
                if (value.Length < m_numUserTraces)
                {
                    throw new ArgumentException("Length must be >= number of traces", "value");
                }
                m_uiToEngineMap = value;
            }
        }

        #endregion // Constructor

        #region Methods
        public virtual void Execute()
        {
            // The slot passed to the transforms is one-based, i.e. CurrentCount + 1.
            int currentTraceSlot = m_currentCount + 1;

            int newGeneration = m_sourceTraces[0].Generation;
            //need to know if our sourceTraces are different and if so we can't execute on just the new data
            if (newGeneration != m_prevGeneration)
            {
                for (int ii = 0; ii < m_numUserTraces; ii++)
                {
                    m_prevNumValidPoints[ii] = 0;
                }
            }

            for (int userTraceNum = 0; userTraceNum < m_numUserTraces; userTraceNum++)
            {
                UserTrace userTrace = m_userTraces[userTraceNum];

                int numValidPoints = userTrace.SourceTrace.NumValidPoints;

                TraceMathMode mathMode = userTrace.MathMode;
                if (mathMode != TraceMathMode.Off)
                {
                    // In math mode the valid count comes from the operands. LogOff uses only
                    // MathOp1; the other modes take the larger count, e.g. 300 and 500 give 500.
                    numValidPoints = userTrace.MathOp1.NumValidPoints;

                    if (mathMode != TraceMathMode.LogOff)
                    {
                        numValidPoints = Math.Max(numValidPoints, userTrace.MathOp2.NumValidPoints);
                    }
                }

                if (userTrace.Update)
                {
                    // Normalization rewrites trace 1's source in place, using the result of the
                    // trace at index 2 (trace 3). It therefore needs at least three user traces.
                    if (userTraceNum == 0 && m_normalizeState)
                    {
                        m_normalizeTransformer.Transform(
                            m_userTraces[0].SourceTrace,                                  // older spectrum
                            m_userTraces[2].Result,                                          // the threshold spectrum
                            m_userTraces[0].SourceTrace,                                    // the on screen one
                            0, numValidPoints - 1,
                            0, 0);
                    }

                    // Only points that arrived since the last call are transformed. For example,
                    // with 200 points done before and 350 valid now, xformStart is 200 and
                    // numNewPoints is 150.
                    int numNewPoints = numValidPoints - m_prevNumValidPoints[userTraceNum];
                    int xformStart = m_prevNumValidPoints[userTraceNum];

                    ISpectrum dest = userTrace.Result;
                    if (!_applyNfe || _nfe == null)
                    {
                        userTrace.Transform(xformStart, numNewPoints, currentTraceSlot, m_yAdjustDb, false);
                    }
                    else if (userTrace.Transformer.RunBeforeNfe)
                    {
                        // For traces in pre-NFE mode (e.g. avg), we must APPLY the NFE to the
                        // SOURCE SPECTRUM.
                        userTrace.Transform(xformStart, numNewPoints, currentTraceSlot, m_yAdjustDb, true);
                        // The pre-NFE path transforms the raw source first and then runs the NFE
                        // on the result. ExternalAmpGain is set to the negated Y adjustment that
                        // the transform was given.
                        ApplyNfeToSpectrum(dest, xformStart, numNewPoints, (float)-m_yAdjustDb);
                    }
                    else
                    {
                        // For traces in post-NFE mode (e.g., clear-write, max-hold, min-hold), we must
                        // APPLY the NFE to the RESULT and then transform the JUST-NFE-ADJUSTED result.
                        // Want to avoid spending time, CPU and memory to do redundant NFE on source.
                        // So:
                        if (userTrace.Result.NumValidPoints == 0)
                        {
                            // The first write into an empty result takes the source metadata,
                            // because the NFE runs on dest before any transform has filled it.
                            userTrace.Result.MetaData = userTrace.SourceTrace.MetaData;
                        }
                        // Post-NFE path: AlternateY is a scratch buffer allocated once per trace,
                        // so no array is created per sweep. The swaps below must run in this
                        // order, and the source Y must be restored at the end, or the source trace
                        // keeps pointing at the NFE-adjusted buffer.
                        double[] destY = dest.AlternateY;  // Don't re-alloc after first time.
                        double[] origDestY = dest.Y;
                        double[] origSrcY = userTrace.SourceTrace.Y;
                        dest.AlternateY = origSrcY; // Stash away source.
                        // dest.Y is pointed at the scratch buffer so the NFE writes there and not
                        // into the accumulated result.
                        dest.Y = destY;             // Allow NFE to target this - no other transforms are acting on this
                        ApplyNfeToSpectrum(dest, xformStart, numNewPoints, 0);
                        dest.Y = origDestY;
                        // The scratch buffer now holds the NFE-adjusted source data for the new
                        // points. It stays as AlternateY so it is reused on the next call.
                        dest.AlternateY = destY;    // Define this as NFE-applied source.
                        // The transform reads SourceTrace.Y, so the NFE-adjusted copy is swapped
                        // in for this call only.
                        userTrace.SourceTrace.Y = destY;
                        userTrace.Transform(xformStart, numNewPoints, currentTraceSlot, m_yAdjustDb, false);
                        userTrace.SourceTrace.Y = origSrcY;
                    }
                    // The valid count is capped at the result's capacity, e.g. 1001 points with
                    // 1200 valid gives 1001.
                    dest.NumValidPoints = dest.NumPoints < numValidPoints ? dest.NumPoints : numValidPoints;
                }

                // This is recorded even for traces that are not updating, so a trace that later
                // resumes continues from the current point and not from 0.
                m_prevNumValidPoints[userTraceNum] = numValidPoints;
            }

            m_prevGeneration = newGeneration;
        }   //Execute

        /// <summary>
        /// Common method to apply the NFE to a freshly updated spectrum. This must
        /// be called with the specified number of points as it expects some state (e.g.,
        /// static state in BW speedup)!
        /// </summary>
        /// <param name="dest"></param>
        /// <param name="xformStart"></param>
        /// <param name="numNewPoints"></param>
        /// <param name="gainApplied"></param>
        private void ApplyNfeToSpectrum(ISpectrum dest, int xformStart, int numNewPoints, float gainApplied)
        {
            // dest must really be a Spectrum, or this cast throws. The single-element array is
            // reused so nothing is allocated per call.
            _nfeArg[0] = (Spectrum)dest;          // Down cast
            _nfe.ExternalAmpGain = gainApplied;
            _nfe.Apply(_nfeArg, xformStart, numNewPoints, 1, true);
        }   //ApplyNfeToSpectrum

        /// <summary>
        /// This is the setup method for the UserTraceHandler.  It is called by various parts of the system prior to the execute method (above).
        /// once it is called you are garenteed that the sourceTrace has the proper number of points.
        /// In the case of a math trace I have to make my own trace that has the same number as the source trace.
        /// </summary>
        public virtual void Setup(ISpectrum[] srcTraces)
        {
            m_sourceTraces = srcTraces;
            int numPoints = m_sourceTraces[0].NumPoints;

            //we always want to do a full execute.  Set NumValidPoints to zero for all traces
            m_prevNumValidPoints[0] = 0;

            // The clear is only flagged here and is carried out later by CleanUpStorage.
            if (_storageOn && m_clearTraceHistory)
            {
                _clearStoredTracesNeeded = true;
            }

            if (_storageOn)  //storage setup
            {
                //this is diferent from prevNumValidPoints because every time the setup is called the prevNumValidPoints are
                //reseted, so we loose its value.
                //here we'll store this values for every time a new sweep is completed
                for (int ii = 0; ii < m_prevStoredGeneration.Length; ii++)
                {
                    var trace = m_userTraces[ii];
                    // This cast runs before the SupportStorage check, so with storage on every
                    // trace's Result must be a SpectrumCollection.
                    SpectrumCollection result = (SpectrumCollection)trace.Result;
                    if (trace.SupportStorage && result.StorageOn)
                    {
                        // The output generation is snapshotted so StoreTraces does not store the
                        // same sweep again after Setup resets the point counters.
                        m_prevStoredGeneration[ii] = trace.Output.Generation;
                    }
                }   //for
            }   //storage setup

            for (int ii = 0; ii < m_numUserTraces; ii++)
            {
                m_userTraces[ii].Result.NumValidPoints = 0;
                if (m_userTraces[ii].MathMode == TraceMathMode.Off)  //no math required
                {
                    ResizeTrace(ii, GetNumberOfPoints(ii));
                }
                else
                {
                    // Math traces read from their own private spectrum sized to source 0, not from
                    // the mapped source.
                    m_userTraces[ii].SourceTrace = m_mathTraces[ii];
                    if (m_mathTraces[ii].NumPoints != numPoints)
                    {
                        m_mathTraces[ii].Resize(numPoints);
                    }

                    if (m_userTraces[ii].Result.NumPoints != numPoints)
                    {
                        m_userTraces[ii].Result.Resize(numPoints);
                        m_userTraces[ii].Clear();
                    }
                    if (m_userTraces[ii].Update)   //load the first spectrum to math
                        m_userTraces[ii].Load(m_userTraces[ii].MathOp1);
                    m_sourceTraces[0].Copy(m_mathTraces[ii], 0, numPoints - 1, false); //copy the math result into gather
                }
            }   //for

            // Max/min hold traces are re-initialized only in legacy mode when storage is off or no
            // spectrogram legacy action is pending. The flag is consumed right after. When legacy
            // mode is off, InitializeTraces initializes every trace whatever is passed.
            InitializeTraces(m_legacyTrace && (!_storageOn || !m_spectrogramLegacyTraceActionRequired));
            m_spectrogramLegacyTraceActionRequired = false;
        }   //Setup


        protected virtual void ResizeTrace(int traceIndex, int newSize)
        {
            // The engine index is clamped to the last source, e.g. a mapping of 3 with two sources
            // uses index 1.
            int sourceTraceIndex = Math.Min(m_uiToEngineMap[traceIndex], (m_sourceTraces.Length - 1));
            // Reload and clear happen only when the size changes. A same-size Setup keeps the
            // accumulated data.
            if (m_userTraces[traceIndex].Result.NumPoints != newSize)
            {
                m_userTraces[traceIndex].Result.Resize(newSize);
                m_userTraces[traceIndex].Load(m_sourceTraces[sourceTraceIndex]);
                m_userTraces[traceIndex].Clear();
            }
        }   //ResizeTrace

        protected virtual int GetNumberOfPoints(int traceIndex)
        {
            int sourceTraceIndex = Math.Min(m_uiToEngineMap[traceIndex], (m_sourceTraces.Length - 1));
            // Side effect: this rebinds the trace's SourceTrace. Setup relies on it running before
            // ResizeTrace, which reads the same source.
            m_userTraces[traceIndex].SourceTrace = m_sourceTraces[sourceTraceIndex];
            return m_sourceTraces[sourceTraceIndex].NumPoints;
        }   //GetNumberOfPoints

        /// <summary>
        /// A simple completion event for the UserTraceHandler
        /// </summary>
        public void Complete()
        {
            //nothing to do here but provide an entry point
        }
        /// <summary>
        /// Completelty clears all traces at once
        /// </summary>
        public void ClearAllTraces()
        {
            for (int ii = 0; ii < m_numUserTraces; ii++)
            {
                m_userTraces[ii].Clear();
            }
        }   //ClearAll

        /// <summary>
        /// Every time a sweep is completed we'll reset all NumValidPoints counters to zero
        /// so the next sweep will get executed starting with numValidPoints == 0
        /// </summary>
        public void OnSweepComplete()
        {
            ResetPrevNumValidPoints();
        }   //OnSweepComplete

        /// <summary>
        /// Resets trace backing store when necessary at the start of the sweep
        /// </summary>
        public void OnSweepStart()
        {
            //in a sweep start, we call on all user trace to clear their backing store, if they have and if necessary.

            if (_storageOn)
            {
                for (int ii = 0; ii < m_userTraces.Length; ii++)
                {
                    var trace = m_userTraces[ii];
                    SpectrumCollection result = (SpectrumCollection)trace.Result;
                    // Only updating traces with storage on both the handler and their own result
                    // have their history prepared.
                    if (trace.SupportStorage && result.StorageOn && trace.Update)
                        result.PrepareHistoricalData(false, false, 0, 0, false);
                }   //for
            }   //if
        }   //OnSweepStart

        public void OnAborted()
        {
            ResetPrevNumValidPoints();
        }   //OnAborted

        public void ClearStoredTraces()
        {
            if (_storageOn && m_clearTraceHistory)
            {   //clear stored traces
                for (int ii = 0; ii < m_userTraces.Length; ii++)
                {
                    SpectrumCollection resultSpectrum = (SpectrumCollection)(m_userTraces[ii].Result);
                    if (m_userTraces[ii].SupportStorage && resultSpectrum.StorageOn && m_userTraces[ii].Update)
                        resultSpectrum.ClearScans(m_spectrogramLegacyTraceActionRequired, false);
                }   //for
                // The request is reset so the history is cleared only once per ClearTraceHistory
                // set.
                m_clearTraceHistory = false;
            }   //if
        }   //ClearStoredTraces

        private void ResetPrevNumValidPoints()
        {
            for (int ii = 0; ii < m_prevNumValidPoints.Length; ii++)
            {
                m_prevNumValidPoints[ii] = 0;
            }
        }   //ResetPrevNumValidPoints

        /// <summary>
        /// Moves data from one trace to another without changing the traces mode.
        /// </summary>
        /// <param name="srcNum">The trace number (as per instrument 1..N) to copy from</param>
        /// <param name="destNum">The trace number (as per instrument 1..N) to copy to</param>
        public void Copy(int srcNum, int destNum)
        {
            Copy(srcNum, destNum, 0);
        }

        /// <summary>
        /// Moves data from a slot of one trace's output to another trace.
        /// </summary>
        /// <param name="srcNum">The trace number (as per instrument 1..N) to copy from</param>
        /// <param name="destNum">The trace number (as per instrument 1..N) to copy to</param>
        /// <param name="slotNum">The slot of the source output to copy</param>
        public void Copy(int srcNum, int destNum, int slotNum)
        {
            // Trace numbers are one-based. 0 or a number above the trace count throws.
            ITimePlots srcWave = m_userTraces[srcNum - 1].Output;

            m_userTraces[destNum - 1].Load(srcWave, slotNum);
            // Loaded data is marked fully valid so it shows immediately without waiting for a
            // sweep.
            m_userTraces[destNum - 1].Result.NumValidPoints = m_userTraces[destNum - 1].Result.NumPoints;
        }   //Copy

        public void Copy(string srcName, string destName)
        {
            int srcSpectrumIndex = 0;
            int destSpectrumIndex = 0;

            // Only the single character after "Trace" is read, so "Trace10" parses as 1. A name
            // without the prefix leaves 0, which the numeric Copy rejects as out of range.
            if (srcName.StartsWith("Trace"))
                srcSpectrumIndex = int.Parse(srcName.Substring(5, 1));

            if (destName.StartsWith("Trace"))
                destSpectrumIndex = int.Parse(destName.Substring(5, 1));

            Copy(srcSpectrumIndex, destSpectrumIndex);
        }   //Copy

        public void Copy(ISpectrum srcTrace, int destNum)
        {
            m_userTraces[destNum - 1].Load(srcTrace);
            m_userTraces[destNum - 1].Result.NumValidPoints = m_userTraces[destNum - 1].Result.NumPoints;
        }   //Copy

        public void Exchange(int exch1, int exch2)
        {
            // Trace exch2's result is copied first because the next Load overwrites it.
            ISpectrum swapTemp = new Spectrum(m_userTraces[exch2 - 1].Result);
            m_userTraces[exch2 - 1].Load(m_userTraces[exch1 - 1].Result);
            m_userTraces[exch1 - 1].Load(swapTemp);
        }

        public int NumOfUserTraces
        {
            get
            {
                return m_numUserTraces;
            }
        }

        public UserTrace[] UserTraces
        {
            get
            {
                return m_userTraces;
            }
        }

        public ISpectrum[] AllUserTraces
        {
            get
            {
                ISpectrum[] result = new ISpectrum[m_numUserTraces];
                for (int ii = 0; ii < m_numUserTraces; ii++)
                {
                    result[ii] = m_userTraces[ii].Result;
                }
                return result;
            }   //get
        }   //AllUserTraces
        #endregion // Methods

        #region Properties
        public int Count
        {
            get { return m_count; }
            set { m_count = value; }
        }

        public int CurrentCount
        {
            get { return m_currentCount; }
            set
            {
                // The value is clamped to Count, e.g. with Count 10, setting 15 stores 10.
                if (value <= m_count)
                    m_currentCount = value;
                else
                    m_currentCount = m_count;
            }
        }

        public double YAdjustDb
        {
            get { return m_yAdjustDb; }
            set
            {
                m_yAdjustDb = value;
            }
        }
        public double YThresholdDb
        {
            get
            {
                return MinTraceValue;
            }
            set
            {
                // Setting always throws; the threshold is read from MinTraceValue.
                throw new ApplicationException();
            }
        }
        public bool TraceClearing
        {
            get { return m_traceClearing; }
            set { m_traceClearing = value; }
        }
        public bool StorageOn
        {
            get { return _storageOn; }
        }

        public bool ApplyNfe
        {
            get { return _applyNfe; }
            set { _applyNfe = value; }
        }
        public void SetStorageOn(bool storageOn, int traceIndex)
        {
            // An index past the end is ignored silently. A negative one throws.
            if (traceIndex < m_userTraces.Length)
            {
                //we only want to set if it traceIndex is < m_userTraces.Length
                bool storageOnAnyTrace = false;

                if (m_userTraces[traceIndex].SupportStorage)
                {
                    ((SpectrumCollection)m_userTraces[traceIndex].Result).StorageOn = storageOn;
                    if ((m_userTraces[traceIndex].SourceTrace as SpectrumCollection) != null)
                    {
                        ((SpectrumCollection)m_userTraces[traceIndex].SourceTrace).StorageOn = storageOn;
                    }
                }

                // The aggregate flag is recomputed from all traces, so turning one trace off keeps
                // storage on while any other trace still stores.
                for (int ii = 0; ii < m_userTraces.Length; ii++)
                {

                    var trace = m_userTraces[ii];
                    SpectrumCollection result = (SpectrumCollection)trace.Result;
                    if (trace.SupportStorage && result.StorageOn)
                    {
                        storageOnAnyTrace = true;
                    }
                }   //for


                //if any trace is storageOn we turn storage wave on here?
                _storageOn = storageOnAnyTrace;
            }   //if
        }   //SetStorageOn

        public bool ClearTraceHistory
        {
            get { return m_clearTraceHistory; }
            set
            {
                m_clearTraceHistory = value;
            }   //set
        }   //ClearTraceHistory

        //This is part of the set of fields that control the legacy trace modes
        public bool LegacyTrace
        {
            get { return m_legacyTrace; }
            set { m_legacyTrace = value; }
        }   //LegacyTrace


        public bool SpectrogramLegacyTraceActionRequired
        {
            get { return m_spectrogramLegacyTraceActionRequired; }
            set { m_spectrogramLegacyTraceActionRequired = value; }
        }
        #endregion // Properties

        /// <summary>
        /// Initializes the UserTraces for their current UITransform state.
        /// Before User trace transfer change, the user traces got initialized
        /// when a mode change happens when spinning the knob or setting back to value directly modified
        /// by remote call from another app. userTrace transformer initialization has changed for keeping
        /// it more localized and reduces unnecesary calls.
        /// </summary>
        public void InitializeTraces(bool initializeLegacyTraces)
        {
            for (int ii = 0; ii < m_userTraces.Length; ii++)
            {

                bool initializeTrace = true;

                if (m_legacyTrace) // Set legacy type traces (max, min and accumulate)
                {
                    if (m_userTraces[ii].Mode == TraceTypes.Maxhold ||
                        m_userTraces[ii].Mode == TraceTypes.Minhold)
                    {
                        if (!initializeLegacyTraces)
                        {
                            initializeTrace = false;
                        }
                    }   //if
                }   //if

                if (initializeTrace)
                {
                    m_userTraces[ii].InitializeTransform();
                }
            }   //for
        }   //InitializeTraces

        /// <summary>
        /// This method gets called when the UserTrace is needing to change modes.  The
        /// bool that it returns is telling the calling UserTrace whether it should 
        /// LoadAndResize() its associated trace.  
        /// </summary>
        /// <param name="traceIndex"></param>
        /// <param name="mode"></param>
        /// <returns>whether the UserTrace should call LoadAndResize() on its Trace</returns>
        public virtual bool ModeChange(
          int traceIndex,
          TraceTypes mode)
        {
            bool needLoad = false;  //should this mode change call LoadAndResize()

            m_userTraces[traceIndex].Mode = mode;

            switch (m_userTraces[traceIndex].Mode)
            {
                case TraceTypes.Clearwrite:
                    m_userTraces[traceIndex].Transformer = m_copyTransformer;
                    // Clearing and reloading apply only to clear-write and max/min hold. Average
                    // modes keep their data and rely on the transformer's own count.
                    if (TraceClearing)
                    {
                        m_userTraces[traceIndex].Clear();
                        needLoad = true;
                    }
                    break;
                case TraceTypes.Maxhold:
                    m_userTraces[traceIndex].Transformer = m_maxTransformer;
                    if (TraceClearing)
                    {
                        m_userTraces[traceIndex].Clear();
                        needLoad = true;
                    }

                    break;
                case TraceTypes.Minhold:
                    m_userTraces[traceIndex].Transformer = m_minTransformer;
                    if (TraceClearing)
                    {
                        m_userTraces[traceIndex].Clear();
                        needLoad = true;
                    }

                    break;
                case TraceTypes.Avglog:
                    m_userTraces[traceIndex].Transformer = m_avgLogPwrTransformer;
                    break;
                case TraceTypes.Avgpow:
                    m_userTraces[traceIndex].Transformer = m_avgPwrTransformer;
                    break;
                case TraceTypes.Avgvolt:
                    m_userTraces[traceIndex].Transformer = m_avgVoltTransformer;
                    break;
                default:
                    // For an unknown mode, Mode is already set to it but the previous transformer
                    // stays.
                    System.Console.WriteLine("User trace: invalid Mode - " + mode);
                    break;
            }

            return needLoad;
        }   //ModeChange

        public virtual void MathModeChange(int traceIndex, TraceMathMode mode)
        {
            m_userTraces[traceIndex].MathMode = mode;
            m_userTraces[traceIndex].MathTransformer = m_mathTransform[(int)mode];

            if (m_traceClearing)
            {
                m_userTraces[traceIndex].Clear();
            }
        }   //MathModeChange

        public virtual void UpdateChange(int traceIndex, bool update)
        {
            if (update == true)
            {
                //Setting the trace to Update when it was previously turned off

                if (m_userTraces[traceIndex].Update == false)
                {
                    if (m_traceClearing)
                    {
                        m_userTraces[traceIndex].Clear();
                    }
                    m_userTraces[traceIndex].Update = true;
                    // Re-entering the current mode reselects the transformer and, when clearing is
                    // enabled, clears and flags a reload.
                    ModeChange(traceIndex, m_userTraces[traceIndex].Mode);
                }
            }	//if on
            else
            {
                if (m_userTraces[traceIndex].Update == true)
                    m_userTraces[traceIndex].Update = false;
            }
        }   //UpdateChange

        public void DisplayChange(int traceIndex, bool display)
        {
            if (display == true)
            {
                if (m_userTraces[traceIndex].Display == false)
                {
                    m_userTraces[traceIndex].Display = true;
                }
            }	//if on
            else
            {
                if (m_userTraces[traceIndex].Display == true)
                    m_userTraces[traceIndex].Display = false;
            }
        }   //DisplayChange

        public virtual void PrepareResources()
        {
            for (int ii = 0; ii < m_userTraces.Length; ii++)
            {
                m_userTraces[ii].PrepareResources();
            }
        }   //PrepareResources

        public void ReleaseResources()
        {
            for (int ii = 0; ii < m_userTraces.Length; ii++)
            {
                m_userTraces[ii].ReleaseResources();
            }
        }   //ReleaseResources

        //if trace storage is On, we need to call UpdateHistoricalData on every update trace
        public void StoreTraces(bool forceStorage)
        {
            if (_storageOn)
            {
                for (int ii = 0; ii < m_userTraces.Length; ii++)
                {
                    var trace = m_userTraces[ii];
                    SpectrumCollection result = (SpectrumCollection)trace.Result;
                    if (trace.SupportStorage && result.StorageOn && trace.Update)
                    {
                        // A trace is stored once per generation and only after a full sweep (all
                        // points valid).
                        bool somethingToStore = result.Generation != m_prevStoredGeneration[ii] &&
                                                    result.NumPoints == result.NumValidPoints;

                        // Forced storage may store a partial or repeated sweep, but it does not
                        // advance the stored generation, so the completed sweep is still stored
                        // later.
                        if (forceStorage || somethingToStore)
                        {
                            // The argument is true only for swept measurements.
                            result.UpdateHistoricalData(result.MetaData.sweepType == SAConstants.SWEEPT);

                            if (somethingToStore)
                            {
                                m_prevStoredGeneration[ii] = result.Generation;
                            }
                        }
                    }   //if
                }   //for
            }   //if
        }   //StoreTraces

        public bool NormalizeState
        {
            get { return m_normalizeState; }
            set { m_normalizeState = value; }
        }

        //called from state core and other place if sweep completed action need to be done immediately
        public void CleanUpStorage()
        {
            // The flag set in Setup is consumed here, so the stored-trace clear runs at most once
            // per request.
            if (_clearStoredTracesNeeded)
            {
                ClearStoredTraces();
                _clearStoredTracesNeeded = false;
            }   //if
        }   //CleanUpStorage

        /// <summary>
        /// A flag specifying whether it's appropriate
        /// to clear storage waves now if needed.
        /// </summary>
        protected bool _clearStoredTracesNeeded;
    }   //UserTraceHandler
}   //namespace Agilent.SA.GPSA
