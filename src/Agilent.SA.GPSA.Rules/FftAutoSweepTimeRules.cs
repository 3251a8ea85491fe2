/*
 * Estimates an automatic sweep time from span, bandwidths, detector and gating, and a maximum
 * sweep rate by frequency band. EstimateMXACompatibleSweepTime picks a raw time with one of three
 * formulas and raises it to at least 1 ms. It lengthens that time if span divided by time would
 * exceed the given maximum rate, then snaps it to a step set by the point count and rounds it to
 * 1e-12 s. EstimateMXACompatibleMaxSweepRate can supply that rate from per-band tables, which the
 * static constructor fills along with the per-detector error tables.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Agilent.SA.Types;
using Agilent.Physics;
using GateMethod = Agilent.Physics.GateMethod;

namespace Agilent.SA.GPSA.Rules
{
    public class FftAutoSweepTimeRules
    {
        /// <summary>
        /// Limits in seconds; the zero-span maximum applies only when span is 0.
        /// </summary>
        const double MAX_SWEEPTIME = 4000;
        const double MIN_SWEEPTIME = 1e-3;
        const double MAX_SWEEPTIME_ZEROSPAN = 6000;
        const double SweepTimeTruncation = 1e12;

        /// <summary>
        /// Allowed error per detector, manual (n) and auto (a), indexed by the DetectorMode integer
        /// value; modes not assigned below stay 0.
        /// </summary>
        static double[] s_nerr;
        static double[] s_aerr;

        /// <summary>
        /// Upper band edges in hertz; the first band starts at 0.
        /// </summary>
        static readonly double[] _bands;
        /// <summary>
        /// One row per band; the preselector column is 2 for autoRule plus 1 when gated, and the
        /// synthesizer column is 1 for swept or harmonic LO.
        /// </summary>
        static readonly List<double[]> _maxSweepRatesByRfPreselector;
        static readonly List<double[]> _maxSweepRatesBySynthesizer;

        static FftAutoSweepTimeRules()
        {
            s_nerr = new double[Enum.GetValues(typeof(Physics.DetectorMode)).Length];
            s_aerr = new double[Enum.GetValues(typeof(Physics.DetectorMode)).Length];

            s_nerr[(int)Physics.DetectorMode.MaxPeak] = s_nerr[(int)Physics.DetectorMode.RosenfellSample] = 0.5;
            s_nerr[(int)Physics.DetectorMode.RMS] = 0.1d;
            s_nerr[(int)Physics.DetectorMode.Normal] = 0.3d;
            s_nerr[(int)Physics.DetectorMode.Point] = 0.05;
            s_nerr[(int)Physics.DetectorMode.EMA] = 0.1d;
            s_nerr[(int)Physics.DetectorMode.QP] = 0.3;
            s_nerr[(int)Physics.DetectorMode.Sample] = MIN_SWEEPTIME;

            s_aerr[(int)Physics.DetectorMode.MaxPeak] = s_aerr[(int)Physics.DetectorMode.RosenfellSample] = 0.04;
            s_aerr[(int)Physics.DetectorMode.RMS] = 0.1d;
            s_aerr[(int)Physics.DetectorMode.Normal] = 0.05;
            s_aerr[(int)Physics.DetectorMode.Point] = 0.02;
            s_aerr[(int)Physics.DetectorMode.EMA] = 0.03;
            s_aerr[(int)Physics.DetectorMode.QP] = 0.03d;
            s_aerr[(int)Physics.DetectorMode.Sample] = MIN_SWEEPTIME;

            _bands = new double[] {3.5e9, 8.4e9, 13.6e9, 17.1e9, 27.7e9};

            _maxSweepRatesByRfPreselector = new List<double[]>
            {
                new[] {1500e9, 100e9, 1500e9, 1e11},
                new[] {600e9, 100e9, 100e9, 5.0e10},
                new[] {600e9, 100e9, 100e9, 5.0e10},
                new[] {500e9, 1e11, 100e9, 5.0e10},
                new[] {400e9, 5.0e10, 100e9, 2.5e10}
            };

            _maxSweepRatesBySynthesizer = new List<double[]>
            {
                new[] {2000e9, 2e9},
                new[] {2000e9, 2e9},
                new[] {2000e9, 2e9},
                new[] {2000e9, 2e9},
                new[] {2000e9, 2e9}
            };
        }
        public static double EstimateMXACompatibleSweepTime(bool autoRule, double centerFrequency, double span, double rbwx, double vbw, int numPts, Physics.DetectorMode detector, Physics.GateMethod gateMethod, double gateDelay, Physics.GateType gateControl, bool stimulusResponse, double minFast, double maxSweepRate)
        {
            double   nswp;       // candidate nuwa sweeptime

            double   f1,        // start frequency
                     f2,        // stop frequency
                     err,       // error attributed to noise(gausian) detectors
                     err1;      // fixed error due to bandwidth convolution

            // Zero span returns 0 before any limit or quantizing.
            if (span == 0) return 0;

            f1 = centerFrequency - (span / 2.0);
            f2 = centerFrequency + (span / 2.0);

            // Equals centerFrequency; it is used only for the CISPR lookup.
            double centerPoint = (f1 + f2) / 2;

            if (stimulusResponse)
            {
                // calculate in seconds
                double vbw2 = vbw * vbw;

                double rbw2 = rbwx / 2;
                rbw2 = rbw2 * rbw2;

                // Independent of span and detector. Example: rbw 1e6 and vbw 1e6 give
                // 15.9*sqrt(1e-12+4e-12) ≈ 3.6e-5 s, which is later raised to 1 ms.
                nswp = 15.9 * Math.Sqrt((1 / vbw2) + (1 / rbw2));   // assuming two filters Azi_swp * sqrt(1 + 1) where Azi_swp = 15.9/rbw^2)
            }
            else if (detector == Physics.DetectorMode.Sample)
            {
                double c1, c2;

                // Three RBW ranges pick the constants; in the middle range a span narrower than
                // the RBW halves c2.
                if (rbwx < 1410)     // 2.2*Fsample(max)/ 3.08
                {
                    c1 = 0.5;
                    c2 = 0.35;
                }
                else if (rbwx >= 1410 && rbwx < 70700)
                {
                    c1 = 0.16;

                    // k-domain aliasing
                    if (span < rbwx)
                    {
                        c2 = 0.05;
                    }
                    else
                    {
                        c2 = 0.1;
                    }
                }
                else // (rbwx >= 70700)
                {
                    c1 = 0.55;
                    c2 = 0.35;
                }

                // Example: rbw 1e4 and span 1e6 give c1 0.16, c2 0.1 and 5*0.16*1e6/(0.1*1e4) =
                // 800 s.
                nswp = 5 * c1 * span / (c2 * rbwx);
            }
            else
            {
                if (detector == Physics.DetectorMode.QP)
                {
                    double fkQPAvVbw = CISPRRules.GetSlidingIntegrationVBWFilter(centerPoint);
                    const double qpSystemBandwidth = 1.5915494309189535;
                    double tauQpSqr = 1.0 / (qpSystemBandwidth * qpSystemBandwidth);

                    // QP ignores the caller's vbw and combines the CISPR filter with two equal
                    // time-constant terms; below 30 MHz this is 1/sqrt(1/3.18² + 2/1.5915²) ≈ 1.06
                    // Hz.
                    vbw = 1 / Math.Sqrt((1 / (fkQPAvVbw * fkQPAvVbw)) + tauQpSqr + tauQpSqr);
                }
                else if (detector == Physics.DetectorMode.EMA)
                {
                    // EMA also ignores vbw, and its switch tests the stop frequency rather than
                    // the center.
                    vbw = 2.62;

                    if (f2 > 30e6)
                    {
                        vbw = 4.19;
                    }
                }

                // error
                if (gateMethod == Physics.GateMethod.LO && (gateDelay < minFast || gateControl == Physics.GateType.Edge))
                {
                    // LO gating with a delay below minFast or with edge control uses these fixed
                    // errors instead of the tables: 0.02 manual, 0.005 auto.
                    if (!autoRule)
                    {
                        err = 0.02d;
                    }
                    else
                    {
                        err = 0.005d;
                    }
                }
                else if (autoRule)
                {
                    err = s_aerr[(int)detector];
                }
                else
                {
                    err = s_nerr[(int)detector];
                }

                // err1 grows with the square of rbw/vbw, and a smaller err gives a longer time.
                // Example: span 1e6, rbw = vbw = 1e4 and auto MaxPeak (0.04) give err1 0.7269 and
                // 0.01*sqrt(18.17) ≈ 0.0426 s.
                err1 = 0.4229d + (0.304d * (rbwx / vbw) * (rbwx / vbw));
                nswp = (span / (rbwx * rbwx)) * Math.Sqrt(err1 / err);

                if (autoRule)
                {
                    // Auto mode raises this path's time to at least 20 ms.
                    nswp = Math.Max(0.02, nswp);
                }
            }

            // Minimum check
            if (nswp < MIN_SWEEPTIME)
            {
                nswp = MIN_SWEEPTIME;
            }
            
            // A rate above the limit is replaced by span/maxSweepRate, which gives a longer time;
            // e.g. span 1e9 in 1 ms with a limit of 1e11 becomes 10 ms.
            double ActaulSweepRate = span / nswp;
            double maxNswp;

            if (ActaulSweepRate > maxSweepRate)
            {
                maxNswp = span / maxSweepRate;
            }
            else
            {
                maxNswp = nswp;
            }

            // quantize to integer multiple of the 'sweep time quanization multiplier'
            nswp = CalcQuantizedSweepTime(maxNswp, numPts, span);

            return nswp;
        }

        /// <summary>
        /// Collects every band that overlaps [f1, f2] and returns the smallest preselector or
        /// synthesizer rate among them. Frequencies above 27.7 GHz match no band, and with no band
        /// the result is Double.MaxValue, which leaves the sweep time uncapped. Example: center 5
        /// GHz with span 2 GHz hits band 1 only; auto, ungated and swept LO give min(100e9, 2e9) =
        /// 2e9.
        /// </summary>
        public static double EstimateMXACompatibleMaxSweepRate(bool autoRule, double centerFrequency, double span, GateMethod gateMethod, LOMode physicsLOMode)
        {
            double f1 = centerFrequency - (span / 2.0);
            double f2 = centerFrequency + (span / 2.0);
            var bands = new List<int>();

            for (int idx = 0; idx < _bands.Length; ++idx)
            {
                double bandStart = idx > 0 ? _bands[idx - 1] : 0;
                double bandStop = _bands[idx];

                // Band idx covers (previous edge, edge]; it is kept unless it lies wholly at or
                // above f2 or wholly below f1.
                if (!(f2 <= bandStart || bandStop < f1))
                {
                    bands.Add(idx);
                }
            }

            double personaMaxSweepRate = Double.MaxValue;

            foreach (int b in bands)
            {
                int twoDim = 0;

                if (autoRule)
                {
                    twoDim += 2;
                }

                if (gateMethod != GateMethod.None)
                {
                    twoDim += 1;
                }

                double rfPreselectorMaxSweepRate = _maxSweepRatesByRfPreselector[b][twoDim];

                int twoDim2 = physicsLOMode == LOMode.Swept || physicsLOMode == LOMode.Harmonic ? 1 : 0;

                double synthMaxSweepRate = _maxSweepRatesBySynthesizer[b][twoDim2];

                double min = Math.Min(rfPreselectorMaxSweepRate, synthMaxSweepRate);

                personaMaxSweepRate = Math.Min(personaMaxSweepRate, min);
            }

            return personaMaxSweepRate;
        }
        
        /// <summary>
        /// Rounds the candidate up to the next step unless its fractional part is within ratio/1e7,
        /// then steps down once or twice if the result exceeds the maximum. Example: 1001 points
        /// give a step of 6.667e-5 s; 0.0427 s is 640.5 steps, and 0.5 exceeds 6.4e-5, so the
        /// result is 641 steps ≈ 0.0427333 s.
        /// </summary>
        static double CalcQuantizedSweepTime(double candidate, int pts, double span)
        {
            const double qValDiv = 1E7;

            double i4; // quanitized sweep time.

            double STQM = GetSTQM(pts);  // sweep time quanization multiplier - sec
            // Short zero-span times are kept unquantized.
            if (span == 0 && candidate < 10 * STQM)
                i4 = candidate;
            else
            {
                double td3 = candidate / STQM;  // ratio
                var i2 = ((int)(td3));  // int(ratio)
                var td2 = td3 - i2;   // fractional part of ratio
                double qADJ = (double)(i2 / qValDiv);
                double maxSweepVal = span != 0 ? MAX_SWEEPTIME : MAX_SWEEPTIME_ZEROSPAN;

                if (td2 < qADJ)
                {
                    i4 = candidate;
                }
                else
                {
                    var quotient = (long)(candidate / STQM);

                    i4 = ((quotient + 1) * STQM);

                    if (i4 > maxSweepVal)
                    {
                        // if we rounded up and it was too large, round down
                        i4 = (quotient * STQM);
                    }

                    // if rounding down was too large, round down some more
                    if (i4 > maxSweepVal)
                    {
                        i4 = ((quotient - 1) * STQM);
                    }
                }
            }

            return TruncateSweepTime(i4);
        }

        private static double TruncateSweepTime(double i)
        {
            // Rounds to the nearest 1e-12 s; Math.Round defaults to round-half-to-even.
            return Math.Round(i * SweepTimeTruncation)/SweepTimeTruncation;
        }

        private static double GetSTQM(int pts)
        {
            const double qtime = 1.5e7;
                        
            // The step is (points - 1)/1.5e7 s, with at least one interval for 0 or 1 points.
            double t4 = Math.Max(1, pts - 1) / qtime;

            return t4;
        }
    }
}
