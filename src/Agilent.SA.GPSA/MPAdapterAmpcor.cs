/*
 * Resamples per-port amplitude-correction tables of (frequency, dB) pairs onto a trace's own
 * x-axis and adds the result to the trace's Y values. It also measures N dB crossing points around
 * markers. MPAdapterAmpcorHandler.Execute calls ApplyCorrection on each ampcor that is On.
 * ApplyCorrection copies the trace's center frequency, span, sweep time and point count into
 * setters that set a dirty flag when a value changes, so BuildFromXY rebuilds the cached
 * correction spectrum only when something has changed. Port and RFIO selectors decide through
 * CheckAndApplyToPort whether a curve applies at all. For N dB points, UpdateInputs copies marker
 * positions into each NdBPoint before Execute runs Measure on it.
 */
using System;

using Keysight.NativeMemory.Arrays;
using Agilent.SAPhysics;
using Agilent.SAPhysics.Interfaces;
using Agilent.SA.Types;
using Agilent.SA.Utils;
using Agilent.SA.Vxd;
using Agilent.SA.GpsaTypes;
using Agilent.SA.InstInterfaces;
using Agilent.SA.IIOInterfaces;
using Agilent.SA.PlatformDatabaseReader;
using Agilent.SA.GPSA.ExponentialAverage;
using Agilent.SA.MAC;

namespace Agilent.SA.GPSA
{
    #region Amplitude Corrections

    /// <summary>
    /// Holds one correction curve and a cached Spectrum that stores the curve resampled to the
    /// current trace geometry; Changed signals consumers whenever that cache is rebuilt or
    /// invalidated.
    /// </summary>
    public class MPAdapterAmpcor : IMPAdapterAmpcor, IAmpcorInfoForPowerRange
    {
        /// <summary>
        /// The constructor does not call CheckAndApplyToPort, so m_appliedToPort keeps its initial
        /// true until a port or RFIO setter re-evaluates it.
        /// </summary>
        public MPAdapterAmpcor(int ampcorNum)
        {
            m_ampcorNum = ampcorNum;
            m_logFreq = false;
            m_logAmpl = true;
            m_on = false;

            m_changed = true;

            m_rfInputPort = RfInputPort.Input50Ohm;

            m_mpAdapterRfInputPort = MultiportAdapterInputPort.RF0;
            m_port = MPAdapterRfCorrectionPort.RFIO0PathAndPower;
            m_rfio0 = RfCorrectionRFIODevice.Default;
            m_rfio1 = RfCorrectionRFIODevice.Default;
            m_rfio2 = RfCorrectionRFIODevice.Default;
            m_rfio3 = RfCorrectionRFIODevice.Default;
            m_rfio4 = RfCorrectionRFIODevice.Default;
            m_rfio5 = RfCorrectionRFIODevice.Default;
            m_rfio6 = RfCorrectionRFIODevice.Default;
            m_rfio7 = RfCorrectionRFIODevice.Default;
            m_minFreqUpper = 0.0;
            m_maxFreqLower = 0.0;

        }

        private int m_ampcorNum = -1;

        /// <summary>
        /// Correction table; the forward walks in BuildFromXY and BuildTimeFromFreqXY expect X
        /// values in nondecreasing order.
        /// </summary>
        private XYList xy;

        /// <summary>
        /// Cache built lazily by BuildFromXY; stays null until the first build with a non-empty
        /// table, and may be resized in place afterwards.
        /// </summary>
        private ISpectrum m_spectrum;
        private bool m_on;
        private bool m_logAmpl;
        private bool m_logFreq;
        /// <summary>
        /// True when any input to the cache has changed; only a complete non-zero-span build in
        /// BuildFromXY clears it, so the zero-span and empty-table paths rebuild on every call.
        /// </summary>
        private bool m_dirty = true;
        /// <summary>
        /// Set whenever the cache contents are rebuilt or invalidated; consumers read it and reset
        /// it through Changed.
        /// </summary>
        private bool m_changed;

        //Paras used to Build spectrum own x-axis.
        private double m_xOffset;
        private double m_yOffset;
        private double m_cf;
        private double m_span;
        private double m_sweepTime;
        private int m_numPoints;


        /// <summary>
        /// Set after an empty table zeroed the cache, so the next non-empty build resizes and
        /// re-parameterizes the spectrum even when its geometry is unchanged.
        /// </summary>
        private bool m_wasEmpty;

        //Used to Tag the x-y pair apply on the 50ohm input or the MP-Adapter RfInput and which Port of the mp-adapter.
        private RfInputPort m_rfInputPort;

        private MultiportAdapterInputPort m_mpAdapterRfInputPort;
        private MPAdapterRfCorrectionPort m_port;
        private RfCorrectionRFIODevice m_rfio0;
        private RfCorrectionRFIODevice m_rfio1;
        private RfCorrectionRFIODevice m_rfio2;
        private RfCorrectionRFIODevice m_rfio3;
        private RfCorrectionRFIODevice m_rfio4;
        private RfCorrectionRFIODevice m_rfio5;
        private RfCorrectionRFIODevice m_rfio6;
        private RfCorrectionRFIODevice m_rfio7;

        //For the discontinuous x-y data support
        private double m_minFreqUpper;

        /// <summary>
        /// Together with m_minFreqUpper this bounds a gap in discontinuous table data; at the
        /// default of 0 for both, the gap test in BuildFromXY never passes, because X[0] cannot be
        /// both &gt;= 0 and &lt; 0.
        /// </summary>
        private double m_maxFreqLower;

        /// <summary>
        /// Result of CheckAndApplyToPort; while false, ApplyCorrection and BuildFromXY do nothing.
        /// </summary>
        private bool m_appliedToPort = true;
        private bool m_forceCorrectLength = true;

        /// <summary>
        /// This and the other geometry setters set m_dirty only on an actual change, so
        /// ApplyCorrection can assign the trace's values on every call without forcing a rebuild.
        /// </summary>
        public double CenterFreq
        {
            get { return m_cf; }
            set
            {
                if (m_cf != value)
                {
                    m_cf = value;
                    m_dirty = true;
                }
            }
        }

        public double Span
        {
            get { return m_span; }
            set
            {
                if (m_span != value)
                {
                    m_span = value;
                    m_dirty = true;
                }
            }
        }


        public double MinFreqUpper
        {
            get
            {
                return m_minFreqUpper;
            }
            set
            {
                if (m_minFreqUpper != value)
                {
                    m_minFreqUpper = value;
                    m_dirty = true;
                }
            }
        }

        public double MaxFreqLower
        {
            get
            {
                return m_maxFreqLower;
            }
            set
            {
                if (m_maxFreqLower != value)
                {
                    m_maxFreqLower = value;
                    m_dirty = true;
                }
            }
        }

        public double SweepTime
        {
            get { return m_sweepTime; }
            set
            {
                if (m_sweepTime != value)
                {
                    m_sweepTime = value;
                    m_dirty = true;
                }
            }
        }

        public int NumPoints
        {
            get { return m_numPoints; }
            set
            {
                if (m_numPoints != value)
                {
                    m_numPoints = value;
                    m_dirty = true;
                }
            }
        }

        /// <summary>
        /// Not set by BuildFromXY's early returns; an external reader sees true only after a
        /// rebuild or an invalidation.
        /// </summary>
        public bool Changed
        {
            get
            {
                return m_changed;
            }
            set
            {
                m_changed = value;
            }
        }

        public bool LogAmpl
        {
            get { return m_logAmpl; }
            set
            {
                if (m_logAmpl != value)
                {
                    m_logAmpl = value;
                    m_dirty = true;
                }
            }
        }

        public bool LogFreq
        {
            get { return m_logFreq; }
            set
            {
                if (m_logFreq != value)
                {
                    m_logFreq = value;
                    m_dirty = true;
                }
            }
        }

        public bool AppliedToPort
        {
            get { return m_appliedToPort; }
        }

        /// <summary>
        /// Turning on only marks the cache dirty. Turning off sets NumValidPoints to 0 and raises
        /// Changed so consumers drop the stale curve, and the samples stay in place for a later
        /// rebuild.
        /// </summary>
        public bool On
        {
            get { return m_on; }
            set
            {
                if (m_on == value)
                {
                    return;
                }

                m_on = value;
                if (value)
                {
                    m_dirty = true;
                }
                else
                {
                    if (m_spectrum != null)
                    {
                        m_spectrum.NumValidPoints = 0;
                    }
                    m_changed = true;
                }
            }
        }

        /// <summary>
        /// This and the port setters below re-evaluate applicability only when the value actually
        /// changes.
        /// </summary>
        public RfInputPort RfInputPort
        {
            get
            {
                return m_rfInputPort;
            }
            set
            {
                if (m_rfInputPort == value)
                {
                    return;
                }

                m_rfInputPort = value;
                CheckAndApplyToPort();
            }
        }

        public MPAdapterRfCorrectionPort RfPort
        {
            get
            {
                return m_port;
            }
            set
            {
                if (m_port == value)
                {
                    return;
                }

                m_port = value;
                CheckAndApplyToPort();

            }
        }

        public MultiportAdapterInputPort MPAdapterRfInputPort
        {
            get
            {
                return m_mpAdapterRfInputPort;
            }
            set
            {
                if (m_mpAdapterRfInputPort == value)
                {
                    return;
                }

                m_mpAdapterRfInputPort = value;
                CheckAndApplyToPort();

            }
        }

        /// <summary>
        /// Each RFIOn device matters only when RfPort selects RFIOnPathAndPower and
        /// MPAdapterRfInputPort selects RFn; setting it to None disables that pairing.
        /// </summary>
        public RfCorrectionRFIODevice RFIO0
        {
            get { return m_rfio0; }
            set
            {
                if (m_rfio0 == value)
                {
                    return;
                }

                m_rfio0 = value;
                CheckAndApplyToPort();
            }
        }

        public RfCorrectionRFIODevice RFIO1
        {
            get { return m_rfio1; }
            set
            {
                if (m_rfio1 == value)
                {
                    return;
                }

                m_rfio1 = value;
                CheckAndApplyToPort();
            }
        }

        public RfCorrectionRFIODevice RFIO2
        {
            get { return m_rfio2; }
            set
            {
                if (m_rfio2 == value)
                {
                    return;
                }

                m_rfio2 = value;
                CheckAndApplyToPort();
            }
        }

        public RfCorrectionRFIODevice RFIO3
        {
            get { return m_rfio3; }
            set
            {
                if (m_rfio3 == value)
                {
                    return;
                }

                m_rfio3 = value;
                CheckAndApplyToPort();
            }
        }

        public RfCorrectionRFIODevice RFIO4
        {
            get { return m_rfio4; }
            set
            {
                if (m_rfio4 == value)
                {
                    return;
                }

                m_rfio4 = value;
                CheckAndApplyToPort();
            }
        }

        public RfCorrectionRFIODevice RFIO5
        {
            get { return m_rfio5; }
            set
            {
                if (m_rfio5 == value)
                {
                    return;
                }

                m_rfio5 = value;
                CheckAndApplyToPort();
            }
        }

        public RfCorrectionRFIODevice RFIO6
        {
            get { return m_rfio6; }
            set
            {
                if (m_rfio6 == value)
                {
                    return;
                }

                m_rfio6 = value;
                CheckAndApplyToPort();
            }
        }

        public RfCorrectionRFIODevice RFIO7
        {
            get { return m_rfio7; }
            set
            {
                if (m_rfio7 == value)
                {
                    return;
                }

                m_rfio7 = value;
                CheckAndApplyToPort();
            }
        }

        /// <summary>
        /// Forwarded to the existing cache now; a cache created later in BuildFromXY picks up the
        /// stored value.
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
                if (m_spectrum != null)
                {
                    m_spectrum.AlwaysReallocOnResize = m_forceCorrectLength;
                }
            }
        }

        /// <summary>
        /// A curve applies only on the 50 Ohm input, and only when the correction port, the adapter
        /// input and that index's RFIO device line up. For example, RFIO2PathAndPower with RF2 and
        /// m_rfio2 not None applies, while switching the adapter input to RF3 does not. Only
        /// transitions act: becoming applicable marks the cache dirty, and losing applicability
        /// invalidates it.
        /// </summary>
        private void CheckAndApplyToPort()
        {

            if ((m_rfInputPort == RfInputPort.Input50Ohm
                && ((m_port == MPAdapterRfCorrectionPort.RFIO0PathAndPower
                    && m_mpAdapterRfInputPort == MultiportAdapterInputPort.RF0
                    && m_rfio0 != RfCorrectionRFIODevice.None)
                 || (m_port == MPAdapterRfCorrectionPort.RFIO1PathAndPower
                    && m_mpAdapterRfInputPort == MultiportAdapterInputPort.RF1
                    && m_rfio1 != RfCorrectionRFIODevice.None)
                 || (m_port == MPAdapterRfCorrectionPort.RFIO2PathAndPower
                    && m_mpAdapterRfInputPort == MultiportAdapterInputPort.RF2
                    && m_rfio2 != RfCorrectionRFIODevice.None)
                 || (m_port == MPAdapterRfCorrectionPort.RFIO3PathAndPower
                    && m_mpAdapterRfInputPort == MultiportAdapterInputPort.RF3
                    && m_rfio3 != RfCorrectionRFIODevice.None)
                 || (m_port == MPAdapterRfCorrectionPort.RFIO4PathAndPower
                    && m_mpAdapterRfInputPort == MultiportAdapterInputPort.RF4
                    && m_rfio4 != RfCorrectionRFIODevice.None)
                 || (m_port == MPAdapterRfCorrectionPort.RFIO5PathAndPower
                    && m_mpAdapterRfInputPort == MultiportAdapterInputPort.RF5
                    && m_rfio5 != RfCorrectionRFIODevice.None)
                 || (m_port == MPAdapterRfCorrectionPort.RFIO6PathAndPower
                    && m_mpAdapterRfInputPort == MultiportAdapterInputPort.RF6
                    && m_rfio6 != RfCorrectionRFIODevice.None)
                 || (m_port == MPAdapterRfCorrectionPort.RFIO7PathAndPower
                    && m_mpAdapterRfInputPort == MultiportAdapterInputPort.RF7
                    && m_rfio7 != RfCorrectionRFIODevice.None))))
            {
                // Becoming applicable again marks the cache dirty, since it was invalidated when
                // applicability was lost.
                if (!m_appliedToPort)
                {
                    m_dirty = true;
                    m_appliedToPort = true;
                }
            }
            else
            {
                // Zeroing NumValidPoints hides the old curve without freeing the spectrum, and
                // Changed lets consumers notice.
                if (m_appliedToPort)
                {
                    if (m_spectrum != null)
                    {
                        m_spectrum.NumValidPoints = 0;
                    }

                    m_changed = true;
                    m_appliedToPort = false;
                }
            }
        }

        public ISpectrum Spectrum
        {
            get { return m_spectrum; }
        }

        public double XOffset
        {
            get { return m_xOffset; }
            set
            {
                if (m_xOffset != value)
                {
                    m_xOffset = value;
                    m_dirty = true;
                }
            }
        }

        /// <summary>
        /// Compared by reference: editing the current list in place does not set m_dirty, so a new
        /// table must be assigned as a different object to trigger a rebuild.
        /// </summary>
        public XYList XY
        {
            get
            {
                return xy;
            }
            set
            {
                if (!ReferenceEquals(xy, value))
                {
                    xy = value;
                    m_dirty = true;
                }
            }
        }

        public double YOffset
        {
            get { return m_yOffset; }
            set
            {
                if (m_yOffset != value)
                {
                    m_yOffset = value;
                    m_dirty = true;
                }
            }
        }

        /// <summary>
        /// Amplitude dB as 20·log10; ToLin is its inverse, e.g. ToLin(-6) ≈ 0.501 and ToDB(0.501) ≈
        /// -6.
        /// </summary>
        private double ToDB(double y)
        {
            return 20.0 * Math.Log10(y);
        }

        private double ToLin(double y)
        {
            return Math.Pow(10.0, y / 20.0);
        }

        //Frame the spectrum.Y[] array data from 'from' to 'to'.
        public void ApplyCorrection(ISpectrum trace, int from, int to)
        {
            // An empty table returns here without touching the trace; BuildFromXY handles empty
            // tables separately for direct callers.
            if ((m_numPoints == 0)
                || !m_on
                || (xy == null)
                || (xy.Length == 0)
                || !m_appliedToPort)
            {
                return;
            }

            ISpectrum traceSrc = trace;

            // Copying the trace geometry through the setters marks the cache dirty only for values
            // that differ, so BuildFromXY below resamples only when needed.
            if (traceSrc.CenterFreq != m_cf)
            {
                CenterFreq = traceSrc.CenterFreq;
            }

            if (traceSrc.Span != m_span)
            {
                Span = traceSrc.Span;
            }

            if (traceSrc.SweepTime != m_sweepTime)
            {
                SweepTime = traceSrc.SweepTime;
            }

            if (traceSrc.NumPoints != m_numPoints)
            {
                NumPoints = traceSrc.NumPoints;
            }

            //m_spectrum may be reallocated in BuildFromXY().
            BuildFromXY();
            // Adds dB corrections index by index over the half-open range [from, to); after the
            // sync, the cache has the same NumPoints as the trace, so the range must lie within
            // the trace.
            for (int i = from; i < to; i++)
            {
                traceSrc.Y[i] += m_spectrum.Y[i];
            }
        }

        /// <summary>
        /// In zero span every point shares one frequency, so a single correction value is taken at
        /// the center frequency minus XOffset and written to all points.
        /// </summary>
        private void BuildTimeFromFreqXY()
        {
            double xOffset = m_xOffset;
            double yOffset = m_yOffset;

            double centerFreq = m_spectrum.CenterFreq - xOffset;

            double correction;

            int i = -1;
            int used = xy.Length;

            // Leaves i at the last entry with X below the center frequency, or -1 when the first
            // entry is already at or above it.
            while (i + 1 < used && xy[i + 1].X < centerFreq)
            {
                i++;
            }
            // Beyond the last entry the last Y is held; a non-empty table guarantees that i >= 0
            // here.
            if (i + 1 >= used)
            {
                correction = xy[i].Y;
            }
            else
            {
                correction = SegmentYAtX(i, centerFreq);

                // When entries have exactly the center frequency as X, the last such entry wins;
                // with duplicate X values forming a step, the value after the step is used.
                while ((i + 1 < used) && (xy[i + 1].X == centerFreq))
                {
                    i++;
                    correction = xy[i].Y;
                }
            }

            // YOffset is added after the lookup, so it shifts the whole curve in dB.
            for (int j = 0; j < m_spectrum.NumPoints; j++)
            {
                m_spectrum.Y[j] = correction + yOffset;
            }

            m_spectrum.NumValidPoints = m_spectrum.NumPoints;
            m_changed = true;
        }

        /// <summary>
        /// Resamples the table onto the cache's X values when m_dirty is set. An empty table zeroes
        /// an existing cache. A missing cache is created, and a cache whose geometry differs is
        /// resized and re-parameterized before resampling.
        /// </summary>
        public void BuildFromXY()
        {
            if (!m_dirty)
            {
                return;
            }

            if ((m_numPoints == 0)
                || !m_on
                || (xy == null)
                || !m_appliedToPort)
            {
                return;
            }

            // Zeroing, rather than releasing the cache, leaves a flat 0 dB curve in place;
            // m_wasEmpty forces re-parameterization on the next non-empty build.
            if (xy.Length == 0)
            {
                if (m_spectrum != null)
                {
                    for (int k = 0; k < m_spectrum.NumPoints; k++)
                    {
                        m_spectrum.X[k] = 0.0;
                        m_spectrum.Y[k] = 0.0;
                    }

                    m_wasEmpty = true;
                }

                return;
            }

            if (m_spectrum == null)
            {
                m_spectrum = new Spectrum(m_numPoints, m_sweepTime,
                                          m_cf, m_span);
                m_spectrum.AlwaysReallocOnResize = m_forceCorrectLength;

                m_wasEmpty = false;
            }
            else if (m_wasEmpty || (m_spectrum.NumPoints != m_numPoints) ||
                    (m_spectrum.SweepTime != m_sweepTime) ||
                    (m_spectrum.CenterFreq != m_cf) ||
                    (m_spectrum.Span != m_span))
            {
                // Resize alone does not reset the frequency parameters, so the sweep time, center
                // frequency and span are reassigned here as well.
                m_spectrum.Resize(m_numPoints);
                m_spectrum.SweepTime = m_sweepTime;
                m_spectrum.CenterFreq = m_cf;
                m_spectrum.Span = m_span;

                m_wasEmpty = false;
            }

            double xOffset = m_xOffset;
            double yOffset = m_yOffset;
            if (xy == null || !m_on || !m_appliedToPort)
            {
                return;
            }

            bool hole = false;
            int start = 0;     //for optimizing the finding of element.
            // Gap handling applies only when the trace starts inside [MinFreqUpper, MaxFreqLower)
            // and ends past MaxFreqLower, and only when an entry has X exactly equal to
            // MaxFreqLower; start is that entry's index.
            if ((m_spectrum.X[0] >= m_minFreqUpper)
                 && (m_spectrum.X[0] < m_maxFreqLower)
                 && (m_spectrum.X[(m_spectrum.NumPoints - 1)] > m_maxFreqLower))
            {
                while (start < xy.Length && xy[start].X != m_maxFreqLower)
                {
                    start++;
                }

                if (start < xy.Length && xy[start].X == m_maxFreqLower)
                {
                    hole = true;
                }
            }
            // Zero span takes the single-value path, which returns without clearing m_dirty.
            if (m_spectrum.Span == 0.0)
            {
                BuildTimeFromFreqXY();
                return;
            }

            int i = -1;   //used to point to the trace xy x-axis.

            //Used to cache the xy length.
            int used = xy.Length;

            //calculate the correction data.
            for (int n = 0; n < m_spectrum.NumPoints; n++)
            {
                double specPts = m_spectrum.X[n];

                // XOffset shifts the table to the right: a trace point at X maps to table
                // frequency X - XOffset.
                specPts -= xOffset;

                // i only moves forward across the loop, so with increasing trace X the whole
                // resample is one pass over the table instead of a search per point.
                while (i + 1 < used && xy[i + 1].X < specPts)
                {
                    i++;
                }

                // Past the last entry the last Y is held. Before the first entry, i stays -1 and
                // SegmentYAtX returns the first Y, so there is no extrapolation at either end.
                if (i + 1 >= used)
                {
                    m_spectrum.Y[n] = xy[i].Y;
                }
                else
                {
                    //used to interpolor the missed middle points between the
                    //disconticous xy pairs.
                    if (hole && specPts >= m_minFreqUpper && specPts <= m_maxFreqLower)
                    {
                        // Points inside the gap take the Y of the entry after the one at
                        // MaxFreqLower, and i jumps there so the walk continues past the gap.
                        m_spectrum.Y[n] = xy[start + 1].Y;
                        i = start + 1;
                    }
                    else
                    {
                        // Interpolates between entries i and i+1; with entries (1 GHz, -2 dB) and
                        // (2 GHz, -4 dB), linear frequency and dB amplitude give -3 dB at 1.5 GHz.
                        m_spectrum.Y[n] = SegmentYAtX(i, specPts);
                    }
                }
                m_spectrum.Y[n] += yOffset;

            }

            // Only a complete resample marks every point valid and clears m_dirty.
            m_spectrum.NumValidPoints = m_spectrum.NumPoints;
            m_changed = true;
            m_dirty = false;
        }

        //used to interpolation the xy data point [i]
        private double SegmentYAtX(int i, double x)
        {
            // i == -1 means the point lies before the first entry, so the first Y is held.
            if (i < 0)
            {
                return xy[0].Y;
            }
            else if (i >= xy.Length)
            {
                return xy[i].Y;
            }
            double x0 = xy[i].X;
            double x1 = xy[i + 1].X;
            double y0 = xy[i].Y;
            double y1 = xy[i + 1].Y;
            // With linear frequency, dB values are interpolated directly when LogAmpl is set.
            // Otherwise both ends are converted to linear amplitude, interpolated and converted
            // back, which bends the curve between the endpoints in dB.
            if (!m_logFreq)
            {
                if (m_logAmpl)
                {
                    return (x - x0) * (y1 - y0) / (x1 - x0) + y0;
                }
                else
                {
                    return ToDB((x - x0) * (ToLin(y1) - ToLin(y0)) / (x1 - x0) + ToLin(y0));
                }
            }

            // Log-frequency interpolation needs log10(x0); a non-positive x0 has no logarithm, so
            // y0 is held.
            if (x0 <= 0.0)
            {
                return y0;
            }
            else if (m_logAmpl)
            {
                // ToDB(x) stands in for log10(x); the factor of 20 cancels in the ratio, so this
                // is interpolation on a log-frequency axis.
                return (ToDB(x) - ToDB(x0))
                        * (y1 - y0) / (ToDB(x1) - ToDB(x0)) + y0;
            }
            else
            {
                return ToDB((ToDB(x) - ToDB(x0)) * (ToLin(y1) - ToLin(y0))
                        / (ToDB(x1) - ToDB(x0)) + ToLin(y0));
            }
        }
    }

    /// <summary>
    /// Owns a fixed number of ampcors indexed from 0; corrections reach a trace only while
    /// ApplyCorrections is true, and each ampcor adds its own curve.
    /// </summary>
    public class MPAdapterAmpcorHandler : IMPAdapterAmpcorHandler
    {
        private readonly int m_numCorrections; //num of ampcor managed by the MPAdapterAmpcorHandle.
        private bool m_applyCorrections; //For controlling whether the ampcors will be applied to Trace.

        /// <summary>
        /// The runtime array is MPAdapterAmpcor[], which lets AmpcorForInputRange and
        /// AlwaysReallocOnResize view it through the other element types.
        /// </summary>
        private IMPAdapterAmpcor[] m_ampcor;

        /// <summary>
        /// The as-cast succeeds through array covariance because the runtime array is
        /// MPAdapterAmpcor[], which implements IAmpcorInfoForPowerRange.
        /// </summary>
        public IAmpcorInfoForPowerRange[] AmpcorForInputRange
        {
            get { return m_ampcor as IAmpcorInfoForPowerRange[]; }
        }

        /// <summary>
        /// For Validation AS test only, it's always true at runtime
        /// </summary>
        private bool m_forceCorrectLength = true;

        /// <summary>
        /// Each ampcor receives its index and the current realloc setting; ApplyCorrections starts
        /// false, so Execute does nothing until it is enabled.
        /// </summary>
        public MPAdapterAmpcorHandler(int numCorrections)
        {
            m_numCorrections = numCorrections;
            m_ampcor = new MPAdapterAmpcor[numCorrections];
            for (int i = 0; i < numCorrections; i++)
            {
                m_ampcor[i] = new MPAdapterAmpcor(i);
                m_ampcor[i].AlwaysReallocOnResize = m_forceCorrectLength;
            }
        }

        public int Length
        {
            get
            {
                return m_numCorrections;
            }
        }

        public IMPAdapterAmpcor this[int i]
        {
            get
            {
                return m_ampcor[i];
            }

        }

        /// <summary>
        /// Corrections accumulate on the trace in dB; each ampcor additionally checks applicability
        /// and the table contents itself.
        /// </summary>
        public void Execute(ISpectrum trace, int from, int to)
        {
            if (!m_applyCorrections)
            {
                return;
            }

            for (int i = 0; i < m_numCorrections; i++)
            {
                if (m_ampcor[i].On)
                {
                    m_ampcor[i].ApplyCorrection(trace, from, to);
                }
            }
        }

        //Because the Hybrid SweptSA didn't use the ampcor to correct the amplitude of
        //trace, but instead using this function to get the mp amp correction value.

        //Add the MP amp correction value of each ampcor which is created
        //by the ACQ RFIO and Path Power in dB format to get the
        //correction value for special frequency point.
        public double GetCorrectionValue(double frequency)
        {
            // Sums, in dB, the cached value nearest the given frequency from each ampcor that is
            // on, applicable and already built. An ampcor that was never built adds nothing.
            double result = 0.0;
            for (int i = 0; i < m_numCorrections; i++)
            {
                if (this[i].On && this[i].AppliedToPort && this[i].Spectrum != null)
                {
                    AssertUtil.DebugAssert(GetType().Name + ".GetCorrectionValue",
                        frequency >= this[i].CenterFreq - this[i].Span / 2 &&
                        frequency <= this[i].CenterFreq + this[i].Span / 2,
                        "frequency out of range", string.Format("frequency={0}, this[{1}].CenterFreq={2}, this[{1}].Span={3}",
                        frequency, i, this[i].CenterFreq, this[i].Span), null);

                    // In zero span every cached point holds the same value, so bucket 0 is used.
                    // Otherwise FindBucket's result is clamped to [0, NumPoints-1], so a frequency
                    // outside the span reads the nearest edge point.
                    int bucket = 0;
                    if (this[i].Span != 0.0)
                    {
                        bucket = (int)this[i].Spectrum.FindBucket(frequency);
                        bucket = Math.Min(Math.Max(0, bucket), this[i].NumPoints - 1);
                    }

                    result += this[i].Spectrum.Y[bucket];
                }
            }

            return result;
        }

        /// <summary>
        /// Copies only the ApplyCorrections flag and, for each index, the geometry, LogFreq, On, XY
        /// and gap bounds. Port selections, offsets, LogAmpl and SweepTime are not copied. The
        /// destination must have at least as many ampcors as this handler.
        /// </summary>
        public void SetTo(IMPAdapterAmpcorHandler ampcorHandlerDest)
        {

            ampcorHandlerDest.ApplyCorrections = this.ApplyCorrections;

            for (int i = 0; i < m_numCorrections; i++)
            {
                ampcorHandlerDest[i].CenterFreq = this[i].CenterFreq;
                ampcorHandlerDest[i].Span = this[i].Span;
                ampcorHandlerDest[i].NumPoints = this[i].NumPoints;
                ampcorHandlerDest[i].LogFreq = this[i].LogFreq;
                ampcorHandlerDest[i].On = this[i].On;

                // The destination receives the same table object, so both handlers share it.
                ampcorHandlerDest[i].XY = this[i].XY;
                ampcorHandlerDest[i].MaxFreqLower = this[i].MaxFreqLower;
                ampcorHandlerDest[i].MinFreqUpper = this[i].MinFreqUpper;
            }
        }

        public void SetCenterFreqAll(double centerFreq)
        {
            for (int i = 0; i < m_numCorrections; i++)
            {
                m_ampcor[i].CenterFreq = centerFreq;
            }
        }

        public void SetSpanAll(double span)
        {
            for (int i = 0; i < m_numCorrections; i++)
            {
                m_ampcor[i].Span = span;
            }
        }

        public void SetNumPointsAll(int numPoints)
        {
            for (int i = 0; i < m_numCorrections; i++)
            {
                m_ampcor[i].NumPoints = numPoints;
            }
        }

        public bool ApplyCorrections
        {
            get { return m_applyCorrections; }
            set { m_applyCorrections = value; }
        }

        public bool AlwaysReallocOnResize
        {
            get
            {
                return m_forceCorrectLength;
            }
            set
            {
                m_forceCorrectLength = value;
                // The foreach cast relies on every element being an MPAdapterAmpcor, as the
                // constructor creates them.
                foreach (MPAdapterAmpcor ampcor in m_ampcor)
                    ampcor.AlwaysReallocOnResize = m_forceCorrectLength;
            }
        }
    }
    #endregion

    #region Nd_B Functionality

    /// <summary>
    /// Finds where a trace crosses a level Threshold dB relative to the marker's Y, left and right
    /// of the marker X, and reports the crossing points and the distance between them.
    /// </summary>
    public class NdBPoint
    {
        #region Private Members

        private double m_positionX;

        private double m_positionY;
        private int m_zIndex;
        private double m_threshold;  //the N dB below or above the threshold value.
        private IXYZData m_traceData;
        private double m_leftPointX;
        private double m_leftPointY;
        private double m_rightPointX;
        private double m_rightPointY;
        private double m_pulseWidth;

        private bool m_valid;
        private bool m_active;

        /// <summary>
        /// State of one trace point relative to the level; UNKNOWN exists only before the first
        /// point, so point 0 can never produce a crossing.
        /// </summary>
        private enum DataStatus { LESS = 0, MORE, UNKNOWN };

        #endregion Private Members

        #region Construction

        /// <summary>
        /// A default Threshold of -3.0 places the level 3 dB below the marker's Y.
        /// </summary>
        public NdBPoint()
        {
            m_active = false;
            m_valid = false;
            m_threshold = -3.0;
            m_leftPointX = Double.NaN;
            m_leftPointY = Double.NaN;
            m_rightPointX = Double.NaN;
            m_rightPointY = Double.NaN;
            m_pulseWidth = Double.NaN;
            m_pulseWidth = Double.NaN;
            m_zIndex = 0;
        }

        #endregion Construction

        #region Public Members

        public bool Active
        {
            get { return m_active; }
            set { m_active = value; }
        }

        public double PositionX
        {
            get { return m_positionX; }
            set { m_positionX = value; }
        }

        public double PositionY
        {
            get { return m_positionY; }
            set { m_positionY = value; }
        }

        public int ZIndex
        {
            get { return m_zIndex; }
            set { m_zIndex = value; }
        }

        public double Threshold
        {
            get { return m_threshold; }
            set { m_threshold = value; }
        }

        public IXYZData TraceData
        {
            get { return m_traceData; }
            set { m_traceData = value; }
        }

        public double LeftPointX
        {
            get { return m_leftPointX; }
        }

        public double LeftPointY
        {
            get { return m_leftPointY; }
        }

        public double RightPointX
        {
            get { return m_rightPointX; }
        }

        public double RightPointY
        {
            get { return m_rightPointY; }
        }

        public double PulseWidth
        {
            get { return m_pulseWidth; }
        }

        public bool Valid
        {
            get { return m_valid; }
        }

        /// <summary>
        /// Scans the trace once and classifies each point as above or not above the level, as
        /// below. The left crossing is the last rise at or before the marker X, and the right
        /// crossing is the first fall at or after it. Results stay NaN and Valid stays false when
        /// either crossing is missing or the width is negative.
        /// </summary>
        public void Measure()
        {
            // An inactive point returns before the reset, so its previous results remain readable.
            if (!m_active)
            {
                return;
            }

            m_valid = false;

            DataStatus prev = DataStatus.UNKNOWN;
            DataStatus cur = DataStatus.UNKNOWN;
            double prevptx = 0.0;
            double prevpty = 0.0;

            m_leftPointX = Double.NaN;
            m_leftPointY = Double.NaN;
            m_rightPointX = Double.NaN;
            m_rightPointY = Double.NaN;
            m_pulseWidth = Double.NaN;

            bool bLeftSearch = false;
            bool bRightSearch = false;

            //Check whether the trace data is null.
            if (m_traceData == null)
            {
                return;
            }

            DoubleArray trace = m_traceData.FindYArrayFromZIndex(m_zIndex);
            int numPoints = m_traceData.NumPoints;

            for (int i = 0; i < numPoints; i++)
            {
                // A point exactly on the level counts as LESS, because the comparison is strict.
                if ((trace[i] - m_positionY) > m_threshold)
                {
                    cur = DataStatus.MORE;
                }
                else
                {
                    cur = DataStatus.LESS;
                }

                // There is no flag here, so each later rise before the marker overwrites the
                // earlier one, leaving the rise closest to the marker.
                if (cur == DataStatus.MORE && prev == DataStatus.LESS
                    && m_traceData.X[i] <= m_positionX)
                {
                    m_leftPointY = m_positionY + m_threshold;
                    // Linear interpolation from the previous point: with prev (10, -10), current
                    // (12, -2) and a level of -3, x = 10 + 2/8·7 = 11.75.
                    m_leftPointX = (m_traceData.X[i] - prevptx) /
                        (trace[i] - prevpty) * (m_leftPointY - prevpty) + prevptx;

                    bLeftSearch = true;
                }

                // Only the first fall at or after the marker is kept.
                if (!bRightSearch && cur == DataStatus.LESS
                    && prev == DataStatus.MORE && m_traceData.X[i] >= m_positionX)
                {
                    m_rightPointY = m_positionY + m_threshold;
                    // Interpolates backward from the current point: with prev (20, -1), current
                    // (22, -5) and a level of -3, the slope is 2/(-4) = -0.5, so x = 22 - 0.5·2 =
                    // 21.
                    m_rightPointX = (m_traceData.X[i] - prevptx) /
                        (trace[i] - prevpty) * (m_rightPointY - trace[i]) + m_traceData.X[i];

                    bRightSearch = true;
                }

                prev = cur;
                prevptx = m_traceData.X[i];
                prevpty = trace[i];

                //Actively jump out of the for loop.
                if (bLeftSearch && bRightSearch)
                {
                    // When the width is negative, the scan continues; a later left crossing may
                    // still satisfy the check before the loop ends.
                    m_pulseWidth = m_rightPointX - m_leftPointX;

                    if (m_pulseWidth >= 0)
                    {
                        m_valid = true;
                        return;
                    }
                }
            }
        }

        #endregion Public Members
    }

    //used to handle the nd_b items
    public class NdBPointHandler
    {
        /// <summary>
        /// Creates one NdBPoint per marker slot; items start inactive until a caller sets Active.
        /// </summary>
        public NdBPointHandler(int numOfMarkers)
        {
            m_items = new NdBPoint[numOfMarkers];

            for (int i = 0; i < m_items.Length; i++)
            {
                m_items[i] = new NdBPoint();
            }
        }

        public NdBPoint this[int item]
        {
            get { return m_items[item]; }
        }

        public NdBPoint[] Items
        {
            get { return m_items; }
        }

        /// <summary>
        /// Measures every item in index order; inactive items return at once.
        /// </summary>
        public void Execute()
        {
            for (int i = 0; i < m_items.Length; i++)
            {
                m_items[i].Measure();
            }
        }

        /// <summary>
        /// Marker i feeds item i, so markerList must have at least as many entries as there are
        /// items; call this before Execute so Measure sees current positions.
        /// </summary>
        public void UpdateInputs(Marker[] markerList)
        {
            for (int i = 0; i < m_items.Length; i++)
            {
                m_items[i].PositionX = markerList[i].X;
                m_items[i].PositionY = markerList[i].YFromTrace;
                m_items[i].ZIndex = markerList[i].ZIndex;
                m_items[i].TraceData = markerList[i].Plot;
            }
        }

        private NdBPoint[] m_items;
    }

    #endregion Nd_b Functionalities
}
