/*
 * Owns a fixed set of limits, two per trace, and runs them as a group. UpdateInputs stores the
 * current trace array, rebinds each enabled limit to its trace, and then Execute runs the
 * pass/fail check of every enabled limit. CLimit reduces those results to one code, and
 * BuildExtrema merges the enabled limits of one trace and direction into a single limit and margin
 * line. SetTraceNum, and CLimit when hidden traces are ignored, index the stored trace array, so
 * UpdateInputs must run first.
 */
#region Using directives

using System;
using Agilent.Common.MemoryManager;
using Keysight.NativeMemory.Arrays;

#endregion

namespace Agilent.SA.GPSA
{
    public class LimitHandler
    {
        #region Private fields

        int m_numLimits;
        bool m_testLimits;
        Limit[] m_limit;
        UserTrace[] m_userTrace;
        private bool m_forceCorrectLength = true;

        #endregion

        #region Constructors

        public LimitHandler(int numLimits, UserTraceHandler userTrace)
        {
            m_numLimits = numLimits;
            m_limit = new Limit[numLimits];
            m_testLimits = true;
            for (int i = 0; i < m_numLimits; i++)
            {
                // Limit i starts on trace i / 2, so limits 2 and 3 both watch trace 1.
                m_limit[i] = new Limit(i, userTrace[i / 2]);
                m_limit[i].AlwaysReallocOnResize = m_forceCorrectLength;
            }
        }

        #endregion

        #region Public properties

        public int Length
        {
            get { return m_numLimits; }
        }

        public Limit[] Items
        {
            get { return m_limit; }
        }

        public Limit this[int i]
        {
            get { return m_limit[i]; }
        }

        #endregion

        #region Public methods

        public void UpdateInputs(UserTrace[] UserTraces)
        {
            m_userTrace = UserTraces;

            for (int i = 0; i < m_numLimits; i++)
            {
                // Only enabled limits are rebound; a disabled limit keeps its previous trace
                // object.
                if (m_limit[i].On)
                    m_limit[i].UserTrace = UserTraces[m_limit[i].TraceNum];
            }
            Execute();
        }

        public void SetTraceNum(int limit, int trace)
        {
            // Looks the trace up in the array stored by the last UpdateInputs.
            m_limit[limit].SetTraceNum(trace, m_userTrace[trace]);
        }

        public void Execute()
        {
            for (int i = 0; i < m_numLimits; i++)
            {
                if (m_limit[i].On)
                {
                    m_limit[i].CheckPassFail();
                }
            }
        }

        public bool AlwaysReallocOnResize
        {
            get { return m_forceCorrectLength; }
            set
            {
                m_forceCorrectLength = value;
                foreach (Limit l in m_limit)
                {
                    l.AlwaysReallocOnResize = m_forceCorrectLength;
                }
            }
        }

        public bool TestLimits
        {
            get { return m_testLimits; }
            set { m_testLimits = value; }
        }

        /// <summary>
        /// Returns 0 when testing is off or no enabled limit is counted, 1 when every counted limit
        /// passes, and 2 when any counted limit is Fail or FailMargin. A 2 is never lowered back to
        /// 1. When ignoreHiddenTraces is set, limits on traces that are not displayed are skipped.
        /// </summary>
        public int CLimit(bool ignoreHiddenTraces)
        {
            if (!m_testLimits)
                return 0;

            int retval = 0;
            for (int i = 0; i < m_numLimits; i++)
            {
                if (m_limit[i].On)
                {
                    if (!ignoreHiddenTraces || m_userTrace[m_limit[i].TraceNum].Display)
                    {
                        if (m_limit[i].PassFail == LimitPassEnum.Pass)
                        {
                            if (retval == 0)
                                retval = 1;
                        }
                        else retval = 2;
                    }
                }
            }
            return retval;
        }

        /// <summary>
        /// Merges every enabled limit with the same trace and direction as limitNum, which is
        /// itself included only if it is on. The first match is copied, and later ones are merged
        /// with Min for upper and Max for lower, so the tightest value wins. dest and margin need
        /// at least NumPoints entries, and the method returns false, leaving both arrays untouched,
        /// when no limit matches.
        /// </summary>
        public bool BuildExtrema(int limitNum, Double[] dest, Double[] margin)
        {
            bool first = true;
            bool retval = false;

            Limit l = m_limit[limitNum];
            int trace = l.TraceNum;
            bool upper = l.Upper;

            for (int n = 0; n < m_limit.Length; n++)
            {
                Limit l2 = m_limit[n];
                if (l2.On && l2.TraceNum == trace && l2.Upper == upper)
                {
                    retval = true;
                    int num = l2.Spectrum.NumPoints;
                    Double[] y = l2.Spectrum.Y;
                    Double[] marginY = l2.MarginY;
                    if (first)
                    {
                        Array.Copy(y, dest, num);
                        // margin is only written by limits that have a margin line.
                        if (marginY != null)
                            Array.Copy(marginY, margin, num);
                        first = false;
                    }
                    else if (l2.Upper)
                    {
                        for (int i = 0; i < num; i++)
                            dest[i] = Math.Min(dest[i], y[i]);
                        if (marginY != null)
                            for (int i = 0; i < num; i++)
                                margin[i] = Math.Min(margin[i], marginY[i]);
                    }
                    else
                    {
                        for (int i = 0; i < num; i++)
                            dest[i] = Math.Max(dest[i], y[i]);
                        if (marginY != null)
                            for (int i = 0; i < num; i++)
                                margin[i] = Math.Max(margin[i], marginY[i]);
                    }
                }
            }
            return retval;
        }

        #endregion
    }
}
