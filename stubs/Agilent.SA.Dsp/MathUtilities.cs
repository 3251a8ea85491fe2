// Stand-in for the DSP library's math utilities: the tolerant floating-point comparison the peak search uses.
using System;

namespace Agilent.SA.Dsp
{
    public static class MathUtilities
    {
        /// <summary>True when a and b differ by no more than tolerance.</summary>
        public static bool Equals(double a, double b, double tolerance)
        {
            return Math.Abs(a - b) <= tolerance;
        }
    }
}
