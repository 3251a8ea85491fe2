/*
 * Classifies detectors: which count as EMI, which active trace carries the best-ranked detector,
 * and which RTSA trace type each maps to. The ranking comes from a static table that
 * LowestNumberedDetector builds on its first call.
 */
using System;
using System.Collections.Generic;
using Agilent.SA.Types;

namespace Agilent.SA.GPSA.Rules
{
    public class DetectorRule
    {
        #region Protected members

        /// <summary>
        /// Rank per detector read by LowestNumberedDetector; a lower number wins.
        /// </summary>
        protected static Dictionary<Detector, Int32> s_lowest;
        protected static Dictionary<Detector, Int32> s_slowest;
        protected static Dictionary<Detector, Int32> s_slowestAcc;

        #endregion

        #region Public members

        public static bool IsEmi(Detector det)
        {
            return (det == Detector.QuasiPeakMilTimeConstant) || (det == Detector.Rms) || (det == Detector.QuasiPeak2);
        }

        /// <summary>
        /// The start value 15 is above every rank, so the first active trace always takes over, and
        /// with no active trace the result is Rms. det is indexed by trActive's positions, so it
        /// must be at least as long, and a detector absent from the table makes the dictionary
        /// lookup throw. Example: active MaxPeak (5) and Normal (2) give Normal.
        /// </summary>
        public static Detector LowestNumberedDetector(bool[] trActive, Detector[] det)
        {
            GenerateTables();

            Detector d = Detector.Rms;
            int k = 10 + 5;

            for (int index = 0; index < trActive.Length; index++)
            {
                if (trActive[index])
                {
                    int i = s_lowest[det[index]];

                    if (i <= k) { k = i; d = det[index]; }
                }
            }

            return d;
        }

        /// <summary>
        /// Stops at the first active EMI trace; empty arrays give false.
        /// </summary>
        public static bool AnyEmi(bool[] trActive, Detector[] det)
        {
            bool a = false;

            for (int index = 0; index < trActive.Length; index++)
            {
                if (trActive[index] && IsEmi(det[index]))
                {
                    a = true;
                    break;
                }
            }
           
            return a;
        }

        /// <summary>
        /// Unlisted detectors fall back to Average, the same as Rms and QuasiPeak.
        /// </summary>
        public static TraceType ToRtsaTraceType(Detector det)
        {
            switch (det)
            {
                case Detector.MaxPeak:
                case Detector.QuasiPeak2:
                case Detector.QuasiPeakMilTimeConstant:
                    return TraceType.Positive;

                case Detector.Rms:
                case Detector.QuasiPeak:
                    return TraceType.Average;

                case Detector.Normal:
                case Detector.MinPeak:
                    return TraceType.Normal;

                case Detector.Sample:
                    return TraceType.Sample;

                default:
                    return TraceType.Average;
            }
        }

        #endregion

        #region Private members

        /// <summary>
        /// The null check builds the table once, so later calls reuse it.
        /// </summary>
        private static void GenerateTables()
        {
            if (s_lowest == null)
            {
                s_lowest = new Dictionary<Detector, Int32>();

                s_lowest.Add(Detector.QuasiPeak, 1);
                s_lowest.Add(Detector.Normal, 2);
                s_lowest.Add(Detector.MaxPeak, 5);
                s_lowest.Add(Detector.MinPeak, 6);
                s_lowest.Add(Detector.Sample, 7);
                s_lowest.Add(Detector.QuasiPeak2, 8);
                s_lowest.Add(Detector.Rms, 9);
                s_lowest.Add(Detector.QuasiPeakMilTimeConstant, 10);
            }
        }

        #endregion
    }
}
