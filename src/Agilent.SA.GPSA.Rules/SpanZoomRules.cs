/*
 * Derives a per-step span ratio for narrowing from spanStop down to span, bounded by a maximum
 * ratio that depends on point count and RBW settings.
 */
using System;
using System.Linq;

namespace Agilent.SA.GPSA.Rules
{
    public class SpanZoomRules
    {
        private const double x = 0.0025;
        private const double y = 0.05;
        private const double z = 2;
        private const double res = 1.5;

        /// <summary>
        /// Point counts below 100 are raised to 100, and with RBW auto off the RBW term drops out.
        /// For example, 1001 points and spanStop 10 give (5-2)/(0.0025+0.0015)=750, so the ratio is
        /// 75.
        /// </summary>
        public static double MaxRatio(int numPts, double spanStop, double spanRbwRatio, bool isRBWAuto)
        {
            if (numPts <100 ) numPts = 100;
            int h = System.Math.Max(1, numPts - 1);
            double rbwRatio = isRBWAuto ? y: 0;
            double maxSpan = (spanStop / 2f - z) / (x + rbwRatio /spanRbwRatio + res / h);
            return maxSpan / spanStop;
        }


        /// <summary>
        /// Splits log10(span/spanStop) into whole steps no larger than log10(maxRatio), then floors
        /// the per-step result at 10.
        /// </summary>
        public static double Ratio(int numPts, double spanStop, double span, double spanRbwRatio, bool isRBWAuto)
        {
            double maxRatio = MaxRatio(numPts, spanStop, spanRbwRatio, isRBWAuto);
            double stepPower = System.Math.Ceiling(System.Math.Log10(span / spanStop) / System.Math.Log10(maxRatio));
            return System.Math.Pow(10, System.Math.Max(1, System.Math.Log10(span / spanStop) / stepPower));

        }
    }
}
