/*
 * Applies per-point trace math that combines up to two operand spectra into dest over an inclusive
 * index range, treating Y as decibels. Each derived class overrides the base Transform, which does
 * nothing. Each override reads operand1.Y and/or operand2.Y, and some also read dest.Y as an
 * input, before writing dest.Y at the same index. The protected max and min trace values serve
 * both as clamp limits and as sentinels compared by exact equality, so a point already at a limit
 * is passed through rather than recomputed. Some classes go through linear power (10^(y/10)) or
 * amplitude (10^(y/20)) and back, while others add or subtract directly in dB.
 */
using Agilent.SA.Types;
using System;

namespace Agilent.SA.GPSA
{
	/// <summary>
	/// Description of BaseMathTransformer.
	/// </summary>
	public class BaseMathTransformer : Agilent.SA.GPSA.IMathTransformer
	{    
        /// <summary>
        /// Default limits are ±1000. Overrides compare Y values against them with ==, so a point
        /// counts as saturated only if it holds exactly this value.
        /// </summary>
        protected double m_MaxTraceValue = 1e3; 
        protected double m_MinTraceValue = -1e3;

        /// <summary>
        /// These setters are write-only, so subclasses read the fields directly.
        /// </summary>
        public double MaxTraceValue { set { m_MaxTraceValue = value; } }
        public double MinTraceValue { set { m_MinTraceValue = value; } }

        #region IMathTransformer Members

		/// <summary>
		/// The base version leaves dest untouched. Every override treats endIndex as inclusive, so
		/// startIndex 0 and endIndex 3 process four points.
		/// </summary>
		public virtual void Transform(ISpectrum operand1, ISpectrum operand2, ISpectrum dest, int startIndex, int endIndex, double constant, double offsetCorrection)
		{
		}
		#endregion
	}

    /// <summary>
    /// Description of PowerDiffTransformer.
    /// </summary>
    public class PowerDiffTransformer : Agilent.SA.GPSA.BaseMathTransformer
	{
		public override void Transform(ISpectrum operand1, ISpectrum operand2, ISpectrum dest, int startIndex, int endIndex, double constant, double offsetCorrection)
		{
			for(int a=startIndex; a<=endIndex; a++)
			{
				if(operand1.Y[a] == m_MaxTraceValue)
				{
					dest.Y[a] = m_MaxTraceValue;
				}
				else
				{
					// Both values are converted to linear power and subtracted. For example, -10
					// and -20 give 0.1 - 0.01 = 0.09, and 10*log10(0.09) ≈ -10.46 before the
					// offset is removed.
					double power = Math.Pow(10.0, (operand1.Y[a] / 10)) - Math.Pow(10.0, (operand2.Y[a] / 10));
					// When operand2 is equal or larger, the power is zero or negative and has no
					// logarithm, so the point is set to the minimum without the offset.
					if (power <= 0)
					{
						dest.Y[a] = m_MinTraceValue;
					}
					else
					{
						dest.Y[a] = 10*Math.Log10(power) - offsetCorrection;
					}
				}				
			}
		}		
    }

    /// <summary>
    /// Description of PowerSumTransformer.
    /// </summary>
    public class PowerSumTransformer : Agilent.SA.GPSA.BaseMathTransformer
	{
		public override void Transform(ISpectrum operand1, ISpectrum operand2, ISpectrum dest, int startIndex, int endIndex, double constant, double offsetCorrection)
		{
			for(int a=startIndex; a<=endIndex; a++)
			{
				// Either operand at the maximum saturates the sum.
				if(operand1.Y[a] == m_MaxTraceValue || operand2.Y[a] == m_MaxTraceValue)
				{
					dest.Y[a] = m_MaxTraceValue;
				}
				else
				{
					// Two points of -10 give 10*log10(0.2) ≈ -6.99, about 3 dB above each.
					double power = 10 * Math.Log10(Math.Pow(10.0, (operand1.Y[a] / 10)) + Math.Pow(10.0, (operand2.Y[a] / 10)));
					// The result is clamped before offsetCorrection is subtracted, so a clamped
					// point is stored as the limit minus the offset.
					if (power >= m_MaxTraceValue)
					{
						power = m_MaxTraceValue;
					}
					else if (power < m_MinTraceValue)
					{
						power = m_MinTraceValue;
					}
					dest.Y[a] = power - offsetCorrection;
				}			
			}
		}
	}

    /// <summary>
    /// Description of LogOffsetTransformer.
    /// </summary>
    public class LogOffsetTransformer : Agilent.SA.GPSA.BaseMathTransformer
	{
		public override void Transform(ISpectrum operand1, ISpectrum operand2, ISpectrum dest, int startIndex, int endIndex, double constant, double offsetCorrection)
		{
			for(int a=startIndex; a<=endIndex; a++)
			{
				// Points at either limit pass through unchanged. Any other point is shifted, so
				// -50 with constant 10 and offset 2 becomes -42.
				if(operand1.Y[a] == m_MaxTraceValue)
				{
					dest.Y[a] = m_MaxTraceValue;	
				}
				else if (operand1.Y[a] == m_MinTraceValue)
				{
					dest.Y[a] = m_MinTraceValue;
				}
				else
				{
					dest.Y[a] = operand1.Y[a] + constant - offsetCorrection;
				}
			}
		}
	}

    /// <summary>
    /// Description of LogDiffTransformer.
    /// </summary>
    public class LogDiffTransformer : Agilent.SA.GPSA.BaseMathTransformer
	{
		public override void Transform(ISpectrum operand1, ISpectrum operand2, ISpectrum dest, int startIndex, int endIndex, double constant, double offsetCorrection)
		{
			for(int a=startIndex; a<=endIndex; a++)
			{
				// The order of the tests matters. The limits of operand1 are checked first, so
				// operand1 at the maximum yields the maximum even when operand2 is also at a
				// limit.
				if(operand1.Y[a] == m_MaxTraceValue)
				{
					dest.Y[a] = m_MaxTraceValue;	
				}
				else if (operand1.Y[a] == m_MinTraceValue)
				{
					dest.Y[a] = m_MinTraceValue;
				}
				else if (operand2.Y[a] == m_MaxTraceValue)
				{
					// Subtracting a saturated-high operand2 yields the minimum, and subtracting a
					// minimum operand2 yields the maximum.
					dest.Y[a] = m_MinTraceValue;
				}
				else if (operand2.Y[a] == m_MinTraceValue)
				{
					dest.Y[a] = m_MaxTraceValue;
				}
				else
				{
					dest.Y[a] = operand1.Y[a] - operand2.Y[a] + constant - offsetCorrection;
				}
			}
		}
	}

    /// <summary>
    /// Description of MinOfTwoTransformer.
    /// </summary>
    public class MinOfTwoTransformer : Agilent.SA.GPSA.BaseMathTransformer
	{
		public override void Transform(ISpectrum operand1, ISpectrum operand2, ISpectrum dest, int startIndex, int endIndex, double constant, double offsetCorrection)
		{
			for(int a=startIndex; a<=endIndex; a++)
			{
                // No sentinel test and no constant apply here; the result is the lower point less
                // the offset.
                dest.Y[a] = Math.Min(operand1.Y[a], operand2.Y[a]) - offsetCorrection;
			}
		}
	}

    /// <summary>
    /// Description of LegacyLogSumTransformer.
    /// </summary>
    public class LegacyLogSumTransformer : Agilent.SA.GPSA.BaseMathTransformer
	{
		public override void Transform(ISpectrum operand1, ISpectrum operand2, ISpectrum dest, int startIndex, int endIndex, double constant, double offsetCorrection)
		{
			for(int a=startIndex; a<=endIndex; a++)
			{
				// This adds to the value already in dest and never reads operand1, so each call
				// adds operand2 once more.
				dest.Y[a] = dest.Y[a] + operand2.Y[a]; //operand2 is the math operand
			}
		}
	}

    /// <summary>
    /// Description of LegacyLogThreshTransformer.
    /// </summary>
    public class LegacyLogThreshTransformer : Agilent.SA.GPSA.BaseMathTransformer
	{
		public override void Transform(ISpectrum operand1, ISpectrum operand2, ISpectrum dest, int startIndex, int endIndex, double constant, double offsetCorrection)
		{
			for(int a=startIndex; a<=endIndex; a++)
			{
				// Sentinels pass through, and other points are floored at constant: with -60, a
				// point at -70 becomes -60 while -55 stays. offsetCorrection is not used.
				if(operand1.Y[a] == m_MaxTraceValue)
				{
					dest.Y[a] = m_MaxTraceValue;	
				}
				else if (operand1.Y[a] == m_MinTraceValue)
				{
					dest.Y[a] = m_MinTraceValue;
				}
				else if (operand1.Y[a] < constant)
				{
					dest.Y[a] = constant; 
				}
				else
				{
					dest.Y[a] = operand1.Y[a];  
				}
			}
		}
	}

    /// <summary>
    /// Description of LegacyLogDiffTransformer.
    /// </summary>
    public class LegacyLogDiffTransformer : Agilent.SA.GPSA.BaseMathTransformer
	{
		public override void Transform(ISpectrum operand1, ISpectrum operand2, ISpectrum dest, int startIndex, int endIndex, double constant, double offsetCorrection)
		{
			// The branch depends on the x-scale type of operand2. In both branches dest.Y is the
			// value being subtracted from, and it is overwritten in place.
			if (operand2.MetaData.xscaleType == ScaleType.Linear)
			{
				//if input is linear then do subtract
				for(int a=startIndex; a<=endIndex; a++)
				{
					dest.Y[a] = dest.Y[a] - operand2.Y[a];
				}
			}
			else
			{
				//if log then convert to linear for calculation then back to log
				for (int a = startIndex; a <= endIndex; a++)
				{
					// calculation in volts (linear)
					double pwr = Math.Pow(10.0, dest.Y[a] / 20);
					// Dividing by 20 converts to amplitude. For example, dest -20 and operand2 -40
					// give 0.1 - 0.01 = 0.09, and 20*log10(0.09) ≈ -20.92.
					double subpwr = Math.Pow(10.0, operand2.Y[a] / 20);
					// If operand2 is not smaller, the difference has no logarithm, so the point
					// becomes the minimum.
					dest.Y[a] = (pwr > subpwr) ? Math.Log10(pwr - subpwr) * 20 : m_MinTraceValue;
				}
			}
		}
	}

    /// <summary>
    /// Description of LegacyLogDiffOffsetTransformer.
    /// </summary>
    public class LegacyLogDiffOffsetTransformer : Agilent.SA.GPSA.BaseMathTransformer
	{
		public override void Transform(ISpectrum operand1, ISpectrum operand2, ISpectrum dest, int startIndex, int endIndex, double constant, double offsetCorrection)
		{
			if (operand2.MetaData.xscaleType == ScaleType.Linear)
			{
				//if input is linear then do subtract
				for (int a = startIndex; a <= endIndex; a++)
				{
					dest.Y[a] = dest.Y[a] - operand2.Y[a] + constant;
				}
			}
			else
			{
				//if log then convert to linear for calculation then back to log
				for (int a = startIndex; a <= endIndex; a++)
				{
					// calculation in volts (linear)
					double pwr = Math.Pow(10.0, dest.Y[a] / 20);
					double subpwr = Math.Pow(10.0, operand2.Y[a] / 20);
					// The constant is added only to computed points; points set to the minimum do
					// not get it.
					dest.Y[a] = (pwr > subpwr) ? Math.Log10(pwr - subpwr) * 20 + constant : m_MinTraceValue;
				}
			}
		}
	}

}
