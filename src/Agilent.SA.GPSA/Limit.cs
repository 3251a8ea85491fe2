/*
 * Turns a breakpoint table of limit values into a per-point limit trace that matches the geometry
 * of a user trace's result. It then tests that trace's output against it. Property setters change
 * the table, direction, offsets or axis scaling and then rebuild through BuildFromXY. BuildFromXY
 * resizes the limit spectrum to the trace and picks a frequency, time or single-value mapping, and
 * each mapping interpolates segments with SegmentYAtX. Every fill recomputes the margin line and
 * sets Changed, and CheckPassFail compares the trace output point by point against the filled
 * values.
 */
#region Using directives

using System;
using Agilent.Common.MemoryManager;
using Keysight.NativeMemory.Arrays;
using Agilent.SA.Types;
using System.Windows.Forms;

#endregion

namespace Agilent.SA.GPSA
{
    public class Limit
    {
        #region Private fields

        int m_limitNum;
        /// <summary>
        /// Index of the trace this limit watches; the constructor sets it to limitNum / 2, so
        /// limits 0 and 1 both start on trace 0.
        /// </summary>
        int m_traceNum = 0;
        UserTrace m_userTrace;
        /// <summary>
        /// Breakpoint table; the search loops only walk it forward, so its X values must ascend,
        /// and its DefaultValue is used for any position no segment covers.
        /// </summary>
        XYList xy;
        /// <summary>
        /// Limit value per point, sized and positioned like the user trace's Result; created on the
        /// first BuildFromXY.
        /// </summary>
        ISpectrum m_spectrum;
        bool m_upper;
        bool m_on;
        bool m_timeDomain;
        bool m_logFreq;
        bool m_logAmpl;
        LimitPassEnum m_limitPass;
        double m_margin;
        /// <summary>
        /// Margin line with one value per spectrum point, or null when the margin is zero.
        /// </summary>
        double[] m_marginY = null;
        bool m_changed;
        bool m_relToCF = false, m_relToRL = false;
        double m_xOffset = 0, m_yOffset = 0, m_rl;
        private bool m_forceCorrectLength = true;

        #endregion

        #region Public fields

        /// <summary>
        /// Called by most setters after a rebuild without a null check, so it must be assigned
        /// before those setters are used.
        /// </summary>
        public MethodInvoker DataChanged;

        #endregion

        #region Public properties

        public bool Changed
        {
            get { return m_changed; }
            set { m_changed = value; }
        }

        public double Margin
        {
            get { return m_margin; }
            set
            {
                // Only a real change rebuilds the margin line, raises DataChanged and marks the
                // limit changed.
                if (m_margin != value)
                {
                    m_margin = value;
                    BuildMargin();
                    DataChanged();
                    Changed = true;
                }
            }
        }

        public bool LogAmpl
        {
            get { return m_logAmpl; }
            set
            {
                m_logAmpl = value;
                BuildFromXY();
                DataChanged();
            }
        }

        public bool LogFreq
        {
            get { return m_logFreq; }
            set
            {
                m_logFreq = value;
                BuildFromXY();
                DataChanged();
            }
        }

        public double[] MarginY
        {
            get { return m_marginY; }
        }

        public LimitPassEnum PassFail
        {
            get { return m_limitPass; }
        }

        public bool On
        {
            get { return m_on; }
            set
            {
                if (m_on != value)
                {
                    m_on = value;
                    // Turning on rebuilds because BuildFromXY skips the fill while off; turning
                    // off only sets NumValidPoints to zero, leaving the old values stored but
                    // hidden.
                    if (value)
                    {
                        BuildFromXY();
                        DataChanged();
                    }
                    else
                        m_spectrum.NumValidPoints = 0;

                    m_changed = true;
                }
            }
        }
        public bool RelToCF
        {
            get { return m_relToCF; }
            set
            {
                if (value != m_relToCF)
                {
                    m_relToCF = value;
                    BuildFromXY();
                    DataChanged();
                }
            }
        }
        public bool RelToRL
        {
            get { return m_relToRL; }
            set
            {
                if (value != m_relToRL)
                {
                    m_relToRL = value;
                    BuildFromXY();
                    DataChanged();
                }
            }
        }
        /// <summary>
        /// Reference level added to the Y offset when RelToRL is set; otherwise storing it needs no
        /// rebuild.
        /// </summary>
        public double RL
        {
            get { return m_rl; }
            set
            {
                m_rl = value;
                if (m_relToRL)
                {
                    BuildFromXY();
                    DataChanged();
                }
            }
        }
        public ISpectrum Spectrum
        {
            get { return m_spectrum; }
        }

        public int TraceNum
        {
            get { return m_traceNum; }
        }
        
        /// <summary>
        /// Rebinds the limit to another trace; the UserTrace setter rebuilds only when that trace's
        /// geometry differs, but DataChanged and Changed always fire.
        /// </summary>
        public void SetTraceNum(int trace, UserTrace userTrace)
        {
            m_traceNum = trace;
            UserTrace = userTrace;
            DataChanged();
            Changed = true;
        }

        public bool TimeDomain
        {
            get { return m_timeDomain; }
            set
            {
                if (m_timeDomain != value)
                {
                    m_timeDomain = value;
                    if (xy != null)
                    {
                        BuildFromXY();
                        DataChanged();
                    }
                }
            }
        }

        public bool Upper
        {
            get { return m_upper; }
            set
            {
                if (m_upper != value)
                {
                    m_upper = value;
                    if (xy != null)
                    {
                        // Positions outside every segment get this value, and its sign follows the
                        // direction, so the Min or Max merging in the builders lets any real
                        // breakpoint value below 1000 or above -1000 replace it.
                        xy.DefaultValue = m_upper ? 1000 : -1000;
                        BuildFromXY();
                        DataChanged();
                    }
                }
            }
        }

        public UserTrace UserTrace
        {
            get { return m_userTrace; }
            set
            {
                m_userTrace = value;
                ISpectrum t = m_userTrace.Result;
                // Rebuilds only when no spectrum exists yet or the point count, sweep time, center
                // frequency or span differ, since the filled values depend on that geometry and
                // not on trace data.
                if (m_spectrum == null || m_spectrum.NumPoints != t.NumPoints
                    || m_spectrum.SweepTime != t.SweepTime || m_spectrum.CenterFreq != t.CenterFreq
                    || m_spectrum.Span != t.Span)
                {
                    BuildFromXY();
                }
            }
        }

        public double XOffset
        {
            get { return m_xOffset; }
            set
            {
                m_xOffset = value;
                BuildFromXY();
                DataChanged();
            }
        }

        public XYList XY
        {
            get { return xy; }
            set
            {
                xy = value;
                BuildFromXY();
                DataChanged();
            }
        }

        public double YOffset
        {
            get { return m_yOffset; }
            set
            {
                m_yOffset = value;
                BuildFromXY();
                DataChanged();
            }
        }

        #endregion

        #region Constructors

        /// <summary>
        /// Assigning UserTrace first creates the limit spectrum through BuildFromXY; with no table
        /// yet that call stops after sizing, so it does not depend on the flags set afterwards.
        /// </summary>
        public Limit(int limitNum, UserTrace userTrace)
        {
            m_limitNum = limitNum;
            // Two limits per trace: limit 5 starts on trace 2.
            m_traceNum = limitNum / 2;
            UserTrace = userTrace;
            m_logFreq = false;
            m_logAmpl = true;
            m_upper = true;
            m_on = false;
            m_margin = 0;
            m_changed = true;
            m_relToCF = m_relToRL = false;
        }

        #endregion

        #region Private methods

        /// <summary>
        /// Amplitude conversions use 20 times log10, so ToLin(-20) is 0.1 and ToDB(0.1) is -20.
        /// </summary>
        double ToDB(double y)
        {
            return 20.0 * Math.Log10(y);
        }

        double ToLin(double y)
        {
            return Math.Pow(10.0, y / 20.0);
        }

        #endregion

        #region Public methods

        /// <summary>
        /// Compares each point of the trace output's current slot with the limit; test is positive
        /// when the trace is on the failing side. For an upper limit of -20 with margin 3, a value
        /// of -18.5 gives 1.5 and fails at once. A value of -21 gives -1, which lies inside the
        /// margin and yields FailMargin unless a later point fails; -25 gives -5 and passes.
        /// </summary>
        public void CheckPassFail()
        {
            bool margin = true;

            ITimePlots traceOutput = m_userTrace.Output;
            DoubleArray src = traceOutput.FindYArrayFromZIndex(traceOutput.SlotNumber);
            for (int i = 0; i < m_spectrum.NumPoints; i++)
            {
                double test = src[i] - m_spectrum.Y[i];
                if (!m_upper) test = -test;

                if (test > 0)
                {
                    m_limitPass = LimitPassEnum.Fail;
                    return;
                }
                // With a zero or negative margin this only holds for a positive test, which has
                // already returned Fail, so the result is then Pass or Fail.
                if (test > -m_margin)
                    margin = false;
            }
            m_limitPass = margin ? LimitPassEnum.Pass : LimitPassEnum.FailMargin;
            return;
        }

        /// <summary>
        /// Interpolates segment i, between breakpoints i and i+1, at x; an index outside the table
        /// returns DefaultValue. With log frequency the position is measured in dB of x, and with
        /// linear amplitude the Y values are converted to linear, interpolated and converted back.
        /// With breakpoints (1 MHz, -10) and (2 MHz, -20) on linear axes, 1.5 MHz gives -15 with
        /// log amplitude and about -13.6 with linear amplitude.
        /// </summary>
        double SegmentYAtX(int i, double x)
        {
            if (i < 0 || i + 1 >= xy.Length)
                return xy.DefaultValue;

            double x0 = xy[i].X;
            double x1 = xy[i + 1].X;
            double y0 = xy[i].Y;
            double y1 = xy[i + 1].Y;

            if (m_logFreq && !m_timeDomain)
            {
                // Log of a non-positive frequency is undefined, so such a segment holds its start
                // value.
                if (x0 <= 0)
                    return y0;
                else if (m_logAmpl)
                    return (ToDB(x) - ToDB(x0)) * (y1 - y0) / (ToDB(x1) - ToDB(x0)) + y0;
                else
                    return ToDB((ToDB(x) - ToDB(x0)) * (ToLin(y1) - ToLin(y0)) / (ToDB(x1) - ToDB(x0)) + ToLin(y0));
            }
            else if (m_logAmpl)
            {
                return (x - x0) * (y1 - y0) / (x1 - x0) + y0;
            }
            return ToDB((x - x0) * (ToLin(y1) - ToLin(y0)) / (x1 - x0) + ToLin(y0));
        }

        /// <summary>
        /// Zero-span case for a frequency table: every point sits at the center frequency, so one
        /// table value taken at CenterFreq minus the X offset fills the whole trace.
        /// </summary>
        void BuildTimeFromFreqXY()
        {
            double localXOffset = m_xOffset;
            double localYOffset = m_yOffset;

            // RelToCF makes table X relative to the trace's center frequency, and RelToRL makes
            // table Y relative to the reference level.
            if (m_relToCF)
                localXOffset += m_userTrace.Result.CenterFreq;

            if (m_relToRL)
                localYOffset += m_rl;

            double x = m_spectrum.CenterFreq - localXOffset;
            int i = -1;
            int len = xy.Length;
            while (i + 1 < len && xy[i + 1].X < x) ++i;
            // i ends on the last breakpoint below x; if no breakpoint lies at or above x the value
            // is DefaultValue.
            double result;
            if (i + 1 >= len)
                result = xy.DefaultValue;
            else
            {
                result = SegmentYAtX(i, x);
                // Several breakpoints exactly at x form a vertical step, and the tighter value
                // wins: Min for an upper limit, Max for a lower one.
                while (i + 1 < len && xy[i + 1].X == x)
                {
                    ++i;
                    result = m_upper ? Math.Min(result, xy[i].Y) : Math.Max(result, xy[i].Y);
                }
            }
            // Offsets are not applied to DefaultValue, so uncovered positions keep it unchanged.
            result += result == xy.DefaultValue ? 0 : localYOffset;

            for (int n = 0; n < m_spectrum.NumPoints; ++n)
                m_spectrum.Y[n] = result;
            m_spectrum.NumValidPoints = m_spectrum.NumPoints;
            BuildMargin();
            m_changed = true;
        }

        /// <summary>
        /// Brings the limit spectrum to the trace's geometry, reusing it through Resize when it
        /// exists, then fills it unless there is no table or the limit is off. Frequency tables use
        /// the spectrum's X, or a single value at zero span. Time tables use the spectrum's X at
        /// zero span and otherwise a synthesized time axis.
        /// </summary>
        public void BuildFromXY()
        {
            ISpectrum t = m_userTrace.Result;

            if (m_spectrum == null)
            {
                m_spectrum = new Spectrum(t.NumPoints, t.SweepTime, t.CenterFreq, t.Span);
                m_spectrum.AlwaysReallocOnResize = m_forceCorrectLength;
            }
            else if (m_spectrum.NumPoints != t.NumPoints || m_spectrum.SweepTime != t.SweepTime ||
                m_spectrum.CenterFreq != t.CenterFreq || m_spectrum.Span != t.Span)
            {
                m_spectrum.Resize(t.NumPoints);
                m_spectrum.SweepTime = t.SweepTime;
                m_spectrum.CenterFreq = t.CenterFreq;
                m_spectrum.Span = t.Span;
            }

            if (xy == null || !m_on)
                return;

            if (!m_timeDomain)
            {
                if (m_spectrum.Span == 0)
                {
                    BuildTimeFromFreqXY();
                    return;
                }

                BuildFromXY(m_spectrum.X);
            }
            else
            {
                if (m_spectrum.Span == 0)
                {
                    BuildFromXY(m_spectrum.X);
                    return;
                }

                // Time axis from 0 in steps of SweepTime / NumPoints: 1001 points over 1 ms give
                // steps of about 0.999 µs, and the last point falls just short of 1 ms.
                SpannedArray<Double> x = new SpannedArray<Double>(m_spectrum.NumPoints);
                for (int i = 0; i < x.Length; i++)
                    x[i] = i * m_spectrum.SweepTime / m_spectrum.NumPoints;

                BuildFromXY(x);
            }
        }

        /// <summary>
        /// Each point j covers the interval between the midpoints with its neighbours, and the end
        /// points stop at their own X. Its value is the tightest of the table at both edges and
        /// every breakpoint inside, so a narrow notch between points is not lost. Points at 1, 2
        /// and 3 MHz give point 1 the interval 1.5 to 2.5 MHz. x must ascend, because i only moves
        /// forward from point to point.
        /// </summary>
        public void BuildFromXY(System.Collections.Generic.IList<double> x)
        {
            double localXOffset = m_xOffset;
            double localYOffset = m_yOffset;
            if (m_relToCF)
                localXOffset += m_userTrace.Result.CenterFreq;

            if (m_relToRL)
                localYOffset += m_rl;

            int i = -1;
            int j;
            int len = xy.Length;
            for (j = 0; j < m_spectrum.NumPoints; ++j)
            {
                double minBound = j == 0 ? x[j] : (x[j] + x[j - 1]) / 2;
                double maxBound = j == m_spectrum.NumPoints - 1 ? x[j] : (x[j] + x[j + 1]) / 2;
                // Subtracting the X offset moves the interval into table coordinates instead of
                // shifting the table.
                minBound -= localXOffset;
                maxBound -= localXOffset;

                while (i + 1 < len && xy[i + 1].X < minBound) ++i;
                // Past the last breakpoint the point is uncovered.
                if (i + 1 >= len)
                    m_spectrum.Y[j] = xy.DefaultValue;
                else
                {
                    double result = SegmentYAtX(i, minBound);
                    while (i + 1 < len && xy[i + 1].X <= maxBound)
                    {
                        ++i;
                        result = m_upper ? Math.Min(result, xy[i].Y) : Math.Max(result, xy[i].Y);
                    }
                    double f2 = SegmentYAtX(i, maxBound);
                    result = m_upper ? Math.Min(result, f2) : Math.Max(result, f2);
                    m_spectrum.Y[j] = result + (result == xy.DefaultValue ? 0 : localYOffset);
                }
            }
            // All points are valid again, which also undoes the zero set when the limit was
            // switched off.
            m_spectrum.NumValidPoints = m_spectrum.NumPoints;
            BuildMargin();
            m_changed = true;
        }

        /// <summary>
        /// Passed to the current spectrum at once and kept for a spectrum created later.
        /// </summary>
        public bool AlwaysReallocOnResize
        {
            get { return m_forceCorrectLength; }
            set
            {
                m_forceCorrectLength = value;
                if (m_spectrum != null)
                {
                    m_spectrum.AlwaysReallocOnResize = m_forceCorrectLength;
                }
            }
        }

        /// <summary>
        /// The margin line sits the margin's size on the passing side of the limit whatever the
        /// sign of Margin. For an upper limit, margins of 3 and -3 both give a bias of -3; for a
        /// lower limit both give +3. The array is reused while its length matches the point count.
        /// </summary>
        void BuildMargin()
        {
            // A zero margin or no spectrum means no margin line, and MarginY then reads null.
            if (m_spectrum == null || m_margin == 0)
            {
                m_marginY = null;
                return;
            }

            if (m_marginY == null || m_marginY.Length != m_spectrum.NumPoints)
                m_marginY = new Double[m_spectrum.NumPoints];

            double marginBias = m_margin;
            if ((m_upper && m_margin >= 0) || (!m_upper && m_margin < 0))
                marginBias = -m_margin;

            for (int i = 0; i < m_spectrum.NumPoints; ++i)
                m_marginY[i] = m_spectrum.Y[i] + marginBias;
        }

        #endregion
    }
}
