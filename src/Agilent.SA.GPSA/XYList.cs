using System;
using System.Collections;
using System.Text;
using System.Globalization;

namespace Agilent.SA.GPSA
{
	/// <summary>
	/// Points sorted by ascending X and read as a piecewise-linear curve. Outside the first and
	/// last X the curve reads as DefaultValue, and equal X values may repeat.
	/// </summary>
	public class XYList : IEnumerable
	{
		// interface

		public XYList( double defaultValue )
		{
			array = new System.Collections.Generic.List<XYPair>();
			DefaultValue = defaultValue;
		}

		public int Length
		{
			get
			{
				return array.Count;
			}
		}

		public XYPair this[int index]
		{
			get
			{
				return array[index];
			}
		}

		public double LastX
		{
			get
			{
				// An empty list makes this throw ArgumentOutOfRangeException, so callers check
				// Count first.
				return this[array.Count-1].X;
			}
		}

		public double DefaultValue
		{
			get
			{
				return defaultValue;
			}
			set
			{
				// Points whose Y equals the old default follow it to the new value, so this must
				// compare against the field before it is reassigned. Setting Y through the indexer
				// compiles only for a class, so the pairs are changed in place.
				for( int i = 0; i < array.Count; ++i )
				{
					if( this[i].Y == defaultValue )
						this[i].Y = value;
				}

				defaultValue = value;
			}
		}

		public double YatX( double x )
		{
			int n = FindX(x);
			if( n == -1 )
				return DefaultValue;

			// When x equals the last X the search returns the last index, so this test must come
			// first or n + 1 would run past the end.
			if( x == this[n].X )
				return this[n].Y;

			// interpolate
			return this[n].Y + ( (this[n+1].Y - this[n].Y) * (x - this[n].X) / (this[n+1].X - this[n].X) );
		}

		/// <summary>
		/// Returns n with X[n] &lt;= x &lt; X[n + 1], the last index when x equals the last X, or
		/// -1 outside the range. The search requires ascending X.
		/// </summary>
		private int FindX( double x )
		{
			int length = array.Count;
			
			if( length == 0 || x < array[ 0 ].X || x > LastX )	// x out of range
				return -1;
			else if( length == 1 )
				return 0;
			else if( length == 2 )
			{
				if( x == array[ 1 ].X )
					return 1;
				else
					return 0;
			}
			
			// Each step moves mid by dist toward x, and dist halves down to 1 near the answer.
			int mid = length/2;
			int dist = (mid + 1) / 2;
			int max = length - 1;

			while(array[ mid ].X > x || array[ mid + 1 ].X <= x)
			{
				if (array[ mid ].X > x)
					mid -= dist;
				else
					mid += dist;		
				
				if (mid >= max)
				{
					mid = max;
					break;
				}

				if (dist > 1) 
					dist /= 2;
			}

			return mid;
		}

		public void Add( XYPair pair )
		{
			// Appending handles the ascending case without a search, and an equal X goes after the
			// existing ones.
			if(array.Count == 0 || pair.X >= LastX)
			{
				array.Add(pair);
			}
			else
			{
				// Inserting just after the interval start keeps X ascending.
				int index = FindX(pair.X);
				array.Insert(index + 1, pair);
			}
		}

		public void Remove( XYPair pair )
		{
			// Matches by X and Y values, not by reference. Among equal X it walks toward lower
			// indices for the matching Y and removes at most one pair.
			int index = FindX(pair.X);
			if( index == -1 || this[index].X != pair.X )
				return;

			while( index > 0 && this[index].X == pair.X && this[index].Y != pair.Y )
				--index;

			if( this[index].X == pair.X && this[index].Y == pair.Y )
				array.RemoveAt(index);
		}

		public void Remove( int n )
		{
			// An out-of-range index is ignored rather than throwing.
			if( n >= 0 && n < array.ToArray().Length )
				array.RemoveAt( n );
		}

		public void import(string xy)
		{
		}

		public void toArray(out double[] x, out double[] y)
		{
			x = new double[Length];
			y = new double[Length];
			for( int i = 0; i < Length; i++ )
			{
				x[i] = array[i].X;
				y[i] = array[i].Y;
			}
		}

		public string export()
		{
			// Output is "x,y,x,y" in invariant culture with the trailing comma dropped, so (1, 2)
			// and (3.5, -4) give "1,2,3.5,-4". An empty list gives an empty string.
			StringBuilder sb = new StringBuilder(20 * array.Count);

			foreach (XYPair pair in this)
				sb.Append(pair.X.ToString(CultureInfo.InvariantCulture) + "," + pair.Y.ToString(CultureInfo.InvariantCulture) + ",");
			if (sb.Length > 0)
				sb.Length = sb.Length - 1;
			return sb.ToString();
		}

        public void Copy(XYList list)
        {
            // Setting the field directly leaves existing Y values alone. Pairs are appended
            // without clearing, and the same XYPair objects end up in both lists.
            defaultValue = list.defaultValue;
            foreach (XYPair pair in list)
                Add(pair);
        }

        public void Build(IXYData trace, bool upper, int ignoreDiff, double refLev)
        {
            // Coarser fit with 5 dB of free allowance per point and threshold 2 × (N + 1), which
            // is 2004 for 1001 points.
            double threshold = 2.0 * (trace.NumPoints + 1);
            Build4(trace, upper, 5.0, threshold, ignoreDiff, refLev);
        }

        public void Build(IXYData trace, bool upper)
        {
            // Finer fit with 1 dB of allowance per point and threshold 20 × √(N + 1), about 633
            // for 1001 points.
            double threshold = 20.0 * Math.Sqrt((double)(trace.NumPoints + 1));
            Build4(trace, upper, 1.0, threshold, 0);
        }

        public void Build1(IXYData trace, bool upper)
        {
            // The budget is one-sided: an upper line may sit up to 32 weighted dB above the data
            // and 0 below, and a lower line the reverse.
            double DyPos = upper ? 32 : 0;
            double DyNeg = upper ? 0 : 32;
            double fudgePos = upper ? 3 : 0;
            double fudgeNeg = upper ? 0 : 3;
            double maxDeltaPSec = 3.0;

            // N valid points give N + 1 positions: the first X, N - 1 midpoints and the last X.
            // Fewer than 3 points leave the list empty.
            int dataSetSize = trace.NumValidPoints + 1;
            array.Clear();

            if (dataSetSize < 4)
            {
                return;
            }

            double[] tmX = new double[dataSetSize];
            double[] tmY = new double[dataSetSize];
            for (int ii = 1; ii < dataSetSize - 1; ii++)
            {
                tmX[ii] = (trace.X[ii - 1] + trace.X[ii]) / 2;
                // With weights 32 and 0, this is the max of the two neighbours for upper and the
                // min for lower.
                tmY[ii] = (Math.Max(trace.Y[ii - 1], trace.Y[ii]) * DyPos + Math.Min(trace.Y[ii - 1], trace.Y[ii]) * DyNeg) /
                    (DyPos + DyNeg);
            }
            tmX[0] = trace.X[0];
            tmY[0] = tmY[1];
            tmX[dataSetSize - 1] = trace.X[dataSetSize - 2];
            tmY[dataSetSize - 1] = tmY[dataSetSize - 2];

            // Account for spectral windows with high dynamic range.  Limit the slope to DAAM
            // Slope, and also limit the slope of that slope to the as well.
            double[] tmY1 = new double[dataSetSize - 2];
            double[] tmY2 = new double[dataSetSize - 2];
            double[] tmSecDerv = new double[dataSetSize - 2];
            double[] tmSecDervDB = new double[dataSetSize - 2];
            for (int ii = 0; ii < dataSetSize - 2; ii++)
            {
                tmY1[ii] = tmY[ii + 1];
                tmY2[ii] = Math.Pow(10.0, tmY1[ii] / 10.0);
            }

            for (int ii = 1; ii < dataSetSize - 3; ii++)
            {
                tmSecDerv[ii] = (Math.Abs(tmY2[ii + 1] - tmY2[ii]) + Math.Abs(tmY2[ii] - tmY2[ii - 1])) / 2.0;
            }
            tmSecDerv[0] = Math.Abs(tmY2[1] - tmY2[0]);
            tmSecDerv[dataSetSize - 3] = Math.Abs(tmY2[dataSetSize - 3] - tmY2[dataSetSize - 4]);

            for (int ii = 0; ii < dataSetSize - 2; ii++)
            {
                if (tmSecDerv[ii] < (0.01 * tmY2[ii]))
                {
                    tmSecDerv[ii] = 0.01 * tmY2[ii];
                }
                tmSecDervDB[ii] = 10.0 * Math.Log10(tmSecDerv[ii]);
            }

            // Fits local variation in dB against level in dB, and a slope above 1 is capped at 1.
            LinearRegression regression = new LinearRegression(tmY1, tmSecDervDB);
            if (regression.Degenerate)
            {
                array.Add(new XYPair(tmX[0], tmY[0]));
                array.Add(new XYPair(tmX[tmX.Length - 1], tmY[tmX.Length - 1]));
                return;
            }
            else if (regression.Slope > 1.0)
            {
                regression.SetSlope(1.0, tmY1, tmSecDervDB);
            }

            double[] sensitivity = new double[dataSetSize];
            for (int ii = 0; ii < dataSetSize; ii++)
            {
                double tmDPSec = 10 * (Math.Log10(1 + Math.Pow(10, (regression.f(tmY[ii]) - tmY[ii]) / 10.0)));
                sensitivity[ii] = 1 / tmDPSec;
            }

            int startOfSegment = 0;
            XYPair peak = new XYPair(tmX[0], tmY[0]);
            while (startOfSegment < dataSetSize)
            {
                double crossoverSlope = 0;
                int ii = startOfSegment + 1;

                array.Add(peak);

                // Given the begining of the segment, draw the max two lines which will not trigger a new segment.
                double slope = (tmY[ii] - peak.Y) / (tmX[ii] - peak.X);
                double weight = sensitivity[ii] * (tmX[ii] - peak.X);
                // Both bounds start from the peak through the next point, widened by the budget
                // spread over that first step's weight.
                SlopeStatus SlopeUp = new SlopeStatus(slope + DyPos / weight, peak.X, startOfSegment);
                SlopeStatus SlopeDown = new SlopeStatus(slope - DyNeg / weight, peak.X, startOfSegment);

                for (ii = startOfSegment + 1; ii < dataSetSize; ii++)
                {
                    // End marks the last index each bound has processed, so moving ii back to
                    // BreakEnd makes the points after it count again.
                    if (ii > SlopeUp.End)
                    {
                        SlopeUp.End = ii;
                        double guessY = ((tmX[ii] - peak.X) * SlopeUp.Slope) + peak.Y;

                        double delta_dB = (sensitivity[ii] * (guessY - tmY[ii]));
                        // First, can we just leave this point alone?
                        if (delta_dB <= fudgePos)
                        {
                            // A point within the allowance restarts this bound's accumulation.
                            // Passing +∞ sets BreakSlope to -∞, so the next slope always becomes
                            // the break candidate.
                            SlopeUp.Reset(double.PositiveInfinity, tmX[ii], ii);
                        }
                        else
                        {
                            // nope.  start to adjust...
                            slope = (tmY[ii] - peak.Y) / (tmX[ii] - peak.X);
                            if (slope >= SlopeUp.BreakSlope)
                            {
                                SlopeUp.BreakSlope = slope;
                                SlopeUp.BreakEnd = ii;
                            }
                            SlopeUp.Sensitivity = SlopeUp.Sensitivity + (sensitivity[ii] * (tmX[ii] - peak.X));
                            SlopeUp.Sum = SlopeUp.Sum + delta_dB;

                            // Now that this point is added, we will fall out of this loop, and have to adjust
                            // the regression to account for the full 32 dB.
                            if (SlopeUp.Sum > DyPos)
                            {
                                // We just exceeded the 32dB of our range.  Decrease the slope to remain within 32dB.
                                double newslope = SlopeUp.Slope - ((SlopeUp.Sum - DyPos) / SlopeUp.Sensitivity);
                                // Sensitivity sums sens × distance, so lowering the slope by (Sum
                                // - DyPos) / Sensitivity brings the weighted sum back to exactly
                                // DyPos.
                                if (newslope < SlopeUp.BreakSlope)
                                {
                                    // Once the break slope passes the other bound the two bounds
                                    // cross. The segment then ends, with the other bound's slope
                                    // as the crossover line.
                                    if (SlopeUp.BreakSlope < SlopeDown.Slope)
                                    {
                                        crossoverSlope = SlopeDown.Slope;
                                        break;
                                    }

                                    // We can't remain within the 32dB.  Have to split the regression into two segments.
                                    SlopeUp.Slope = SlopeUp.BreakSlope;
                                    // The bound is split at the steepest point so far, and the
                                    // loop increment resumes just after it.
                                    ii = SlopeUp.BreakEnd;
                                    SlopeUp.Reset(double.PositiveInfinity, tmX[ii], ii);
                                    continue;
                                }
                                else
                                {
                                    if (newslope < SlopeDown.Slope)
                                    {
                                        crossoverSlope = SlopeDown.Slope;
                                        break;
                                    }
                                    SlopeUp.Slope = newslope;
                                    SlopeUp.Sum = DyPos;
                                    if (tmY[ii] >= ((tmX[ii] - peak.X) * SlopeUp.Slope) + peak.Y)
                                    {
                                        // If this point falls on the line, then we can restart our regression here.
                                        SlopeUp.Reset(double.PositiveInfinity, tmX[ii], ii);
                                    }
                                }
                            }
                        }
                    }
                    if (ii > SlopeDown.End)
                    {
                        SlopeDown.End = ii;
                        double guessY = ((tmX[ii] - peak.X) * SlopeDown.Slope) + peak.Y;
                        double delta_dB = (sensitivity[ii] * (tmY[ii] - guessY));
                        if (delta_dB <= fudgeNeg)
                        {
                            SlopeDown.Reset(double.NegativeInfinity, tmX[ii], ii);
                        }
                        else
                        {
                            slope = (tmY[ii] - peak.Y) / (tmX[ii] - peak.X);
                            if (slope <= SlopeDown.BreakSlope)
                            {
                                SlopeDown.BreakSlope = slope;
                                SlopeDown.BreakEnd = ii;
                            }
                            SlopeDown.Sensitivity = SlopeDown.Sensitivity + (sensitivity[ii] * (tmX[ii] - peak.X));
                            SlopeDown.Sum = SlopeDown.Sum + delta_dB;

                            if (SlopeDown.Sum > DyNeg)
                            {
                                double newslope = SlopeDown.Slope + ((SlopeDown.Sum - DyNeg) / SlopeDown.Sensitivity);
                                if (newslope > SlopeDown.BreakSlope)
                                {
                                    if (SlopeDown.BreakSlope > SlopeUp.Slope)
                                    {
                                        crossoverSlope = SlopeUp.Slope;
                                        break;
                                    }
                                    SlopeDown.Slope = SlopeDown.BreakSlope;
                                    ii = SlopeDown.BreakEnd;
                                    SlopeDown.Reset(double.NegativeInfinity, tmX[ii], ii);
                                }
                                else
                                {
                                    if (newslope > SlopeUp.Slope)
                                    {
                                        crossoverSlope = SlopeUp.Slope;
                                        break;
                                    }
                                    SlopeDown.Slope = newslope;
                                    SlopeDown.Sum = DyNeg;
                                    if (tmY[ii] <= ((tmX[ii] - peak.X) * SlopeDown.Slope) + peak.Y)
                                    {
                                        // If this point falls on the line, then we can restart our regression here.
                                        SlopeDown.Reset(double.NegativeInfinity, tmX[ii], ii);
                                    }
                                }
                            }
                        }
                    }
                }

                // There are three ways to exit the above loop:
                //
                // 1) Requires that the Up and Down Lines cross at the end of the array.
                //    We just drew a line that touches the end of the data to our start point.
                // 2) Nominal condition, we come across a new peak...
                // 3) Irregularity, one slope exceeds the 32 dB limitation, so there is
                //    another point on the opposite side that needs to be a new peak.
                //    Can't move the start up, but we can determine which would work with the new peak.

                if (ii == dataSetSize)
                {
                    // Reaching the end without the bounds crossing closes the curve at the last
                    // position.
                    array.Add(new XYPair(tmX[dataSetSize - 1], tmY[dataSetSize - 1]));
                    return;
                }
                // "Twang" back...  ii is just outside the 'fudge' points.  Look backwards to find the exact spot.
                // The "Twang" factor is a completely subjective number, determined by trying out various tests.
                // Don't back into the last 'segment', drawing a strait horizontal line between two segments.
                for (ii -= 1; ii > startOfSegment + 1; --ii)
                {
                    // Walks back until the first point whose weighted value is within maxDeltaPSec
                    // (3).
                    double backJump = (tmY[ii - 1] - peak.Y + (crossoverSlope * (tmX[ii - 1] - peak.X)));
                    if (backJump * sensitivity[ii - 1] <= maxDeltaPSec)
                        break;
                }
                startOfSegment = ii;
                // The next segment starts on the crossover line, not on the data.
                peak = new XYPair(tmX[startOfSegment], peak.Y + (crossoverSlope * (tmX[startOfSegment] - peak.X)));
            }
        }

        public void Build3(IXYData trace, bool upper)
        {
            // Besides reaching this sum, every point bleeds retriggerDistance / sensitivity off
            // it, so small deviations decay instead of ending a run.
            double threshold = 200.0;
            double retriggerDistance = 1.0;

            int dataSetSize = trace.NumValidPoints + 1;
            array.Clear();

            if (dataSetSize < 4)
            {
                return;
            }

            // Build a denser X axis
            double[] tmX = new double[dataSetSize];
            double[] tmY = new double[dataSetSize];
            for (int ii = 1; ii < dataSetSize - 1; ii++)
            {
                tmX[ii] = (trace.X[ii - 1] + trace.X[ii]) / 2;
                // Plain max or min of the neighbours, without the 0.2 dB margin that Build4 adds.
                tmY[ii] = upper ? Math.Max(trace.Y[ii - 1], trace.Y[ii]) : Math.Min(trace.Y[ii - 1], trace.Y[ii]);
            }
            tmX[0] = trace.X[0];
            tmY[0] = tmY[1];
            tmX[dataSetSize - 1] = trace.X[dataSetSize - 2];
            tmY[dataSetSize - 1] = tmY[dataSetSize - 2];

            // Account for spectral windows with high dynamic range.  Limit the slope to DAAM
            // Slope, and also limit the slope of that slope to the as well.
            double[] tmY1 = new double[dataSetSize - 2];
            double[] tmY2 = new double[dataSetSize - 2];
            double[] tmSecDerv = new double[dataSetSize - 2];
            double[] tmSecDervDB = new double[dataSetSize - 2];
            for (int ii = 0; ii < dataSetSize - 2; ii++)
            {
                tmY1[ii] = tmY[ii + 1];
                tmY2[ii] = Math.Pow(10.0, tmY1[ii] / 10.0);
            }

            for (int ii = 1; ii < dataSetSize - 3; ii++)
            {
                tmSecDerv[ii] = (Math.Abs(tmY2[ii + 1] - tmY2[ii]) + Math.Abs(tmY2[ii] - tmY2[ii - 1])) / 2.0;
            }
            tmSecDerv[0] = Math.Abs(tmY2[1] - tmY2[0]);
            tmSecDerv[dataSetSize - 3] = Math.Abs(tmY2[dataSetSize - 3] - tmY2[dataSetSize - 4]);

            for (int ii = 0; ii < dataSetSize - 2; ii++)
            {
                if (tmSecDerv[ii] < (0.01 * tmY2[ii]))
                {
                    tmSecDerv[ii] = 0.01 * tmY2[ii];
                }
                tmSecDervDB[ii] = 10.0 * Math.Log10(tmSecDerv[ii]);
            }

            LinearRegression regression = new LinearRegression(tmY1, tmSecDervDB);
            if (regression.Degenerate)
            {
                array.Add(new XYPair(tmX[0], tmY[0]));
                array.Add(new XYPair(tmX[tmX.Length - 1], tmY[tmX.Length - 1]));
                return;
            }
            else if (regression.Slope > 1.0)
            {
                regression.SetSlope(1.0, tmY1, tmSecDervDB);
            }

            double[] sensitivity = new double[dataSetSize];
            for (int ii = 0; ii < dataSetSize; ii++)
            {
                double tmDPSec = 10 * (Math.Log10(1 + Math.Pow(10, (regression.f(tmY[ii]) - tmY[ii]) / 10.0)));
                sensitivity[ii] = 1 / tmDPSec;
            }

            int startOfSegment = 0;
            while (startOfSegment < dataSetSize)
            {
                int ii = startOfSegment + 1;
                // Given the begining of the segment, draw the max two lines which will not trigger a new segment.
                double peakY = tmY[startOfSegment];
                double sum = 0;
                double maxY = peakY;
                int pointsSkipped = 0;
                double maxSkip = 0;
                for (ii = startOfSegment + 1; ii < dataSetSize; ii++)
                {
                    sum -= retriggerDistance / sensitivity[ii];
                    if (tmY[ii] <= peakY)
                    {
                        sum += peakY - tmY[ii];
                        // A new run needs the sum over threshold and a step no steeper than half
                        // the largest drop seen. For example, with a -10 dB drop recorded, -4
                        // passes and -6 does not.
                        if (sum * sensitivity[ii] > threshold && (tmY[ii] - tmY[ii - 1]) >= (maxSkip / 2.0))
                        {
                            double newPeakY = tmY[ii];
                            // look for the position where the two regressions come within a dB apart.
                            while ((tmY[ii] - newPeakY) * sensitivity[ii] < retriggerDistance && (peakY - tmY[ii]) * sensitivity[ii] > retriggerDistance)
                            {
                                ii--;
                            }
                            break;
                        }
                        if (tmY[ii - 1] > maxY)
                        {
                            maxY = tmY[ii - 1];
                        }
                        if (maxSkip > (tmY[ii] - tmY[ii - 1]))
                        {
                            maxSkip = tmY[ii] - tmY[ii - 1];
                        }
                        pointsSkipped++;
                    }
                    else
                    {
                        // Points above the run weigh more the farther they are from its start.
                        sum += (tmY[ii] - peakY) * (ii - startOfSegment);
                        if (sum * sensitivity[ii] > threshold)
                        {
                            ii--;
                            // With at most two points below the run it simply ends here. Otherwise
                            // the level becomes the highest skipped point and ii backs up past
                            // anything higher.
                            if (pointsSkipped <= 2)
                            {
                                break;
                            }
                            while (tmY[ii] > maxY)
                                ii--;
                            peakY = maxY;
                            break;
                        }
                        peakY = tmY[ii];
                    }
                }
                if (ii >= dataSetSize)
                {
                    ii = dataSetSize - 1;
                }
                // A run whose end fell before its start emits nothing. Each run emits two points
                // at one level, so consecutive runs are joined by a slanted line.
                if (startOfSegment <= ii)
                {
                    array.Add(new XYPair(tmX[startOfSegment], peakY));
                    array.Add(new XYPair(tmX[ii], peakY));
                }
                startOfSegment = ii + 1;
            }
        }

        // This algorithm is similar to the old one given above with a few exceptions:
        // 1.The worst-case (maximum) error compared to the input trace is always within
        // the specified maximum threshold.
        // 2.The result will nearly always have the fewest number of vertices possible
        // while still guaranteeing rule 1.
        // EDIT: The XYPair 'close' was added to support close traces for RBWs wider than 10 kHz.
        // Without this, close traces for spans with bounding break points only has a few data points.
        // Although this creates a slight performance hit for the far trace, the fuzzy rendering was deemed better by SA-PAC.
        public void Build4(IXYData trace, bool upper, double close, double threshold, int ignoreDiff = 0)
        {
            Build4(trace, upper, close, threshold, ignoreDiff, 0.0);
        }

        public void Build4(IXYData trace, bool upper, double close, double threshold, int ignoreDiff, double reflev)
        {
            // I assume trace is in sorted frequency order when num points >= 3
            int dataSetSize = trace.NumPoints + 1;
            array.Clear();
            // Fewer than 3 trace points leave the list empty.
            if (dataSetSize < 4)
                return;

            // array of original x values and array of original y values
            double[] x = new double[dataSetSize];
            double[] y = new double[dataSetSize];
            for (int i = 1; i < dataSetSize - 1; ++i)
            {
                // Build a denser X axis
                x[i] = (trace.X[i - 1] + trace.X[i]) / 2;
                // This margin keeps the envelope 0.2 dB outside the data at every position.
                y[i] = upper ? Math.Max(trace.Y[i - 1], trace.Y[i]) + 0.2 : Math.Min(trace.Y[i - 1], trace.Y[i]) - 0.2;
            }
            x[0] = trace.X[0];
            y[0] = y[1];
            x[dataSetSize - 1] = trace.X[dataSetSize - 2];
            y[dataSetSize - 1] = y[dataSetSize - 2];

            // Account for spectral windows with high dynamic range.  Limit the slope to DAAM
            // Slope, and also limit the slope of that slope to the as well.
            double[] deltax = new double[dataSetSize - 2];
            double[] linearY = new double[dataSetSize - 2];
            double[] secondDerivativeLinear = new double[dataSetSize - 2];
            double[] secondDerivativeDB = new double[dataSetSize - 2];
            for (int i = 0; i < dataSetSize - 2; ++i)
            {
                // deltax holds the interior Y values in dB, not X differences.
                deltax[i] = y[i + 1];
                linearY[i] = Math.Pow(10.0, deltax[i] / 10.0); // convert from dB to mW
            }

            for (int i = 1; i < dataSetSize - 3; ++i)
            {
                secondDerivativeLinear[i] = (Math.Abs(linearY[i + 1] - linearY[i]) + Math.Abs(linearY[i] - linearY[i - 1])) / 2.0;
            }
            // The end points use the single neighbour. A size of at least 4 keeps indices 1 and
            // dataSetSize - 4 valid.
            secondDerivativeLinear[0] = Math.Abs(linearY[1] - linearY[0]);
            secondDerivativeLinear[dataSetSize - 3] = Math.Abs(linearY[dataSetSize - 3] - linearY[dataSetSize - 4]);

            for (int i = 0; i < dataSetSize - 2; ++i)
            {
                // The floor at 1% of the point's power keeps each dB value no more than 20 dB
                // below its level.
                if (secondDerivativeLinear[i] < (0.01 * linearY[i]))
                {
                    secondDerivativeLinear[i] = 0.01 * linearY[i];
                }
                secondDerivativeDB[i] = 10.0 * Math.Log10(secondDerivativeLinear[i]);
            }

            LinearRegression regression = new LinearRegression(deltax, secondDerivativeDB);
            // A degenerate fit gives no sensitivity, so only the two end points are written.
            if (regression.Degenerate)
            {
                // just write piecewise linear straight from first to last
                array.Add(new XYPair(x[0], y[0]));
                array.Add(new XYPair(x[x.Length - 1], y[x.Length - 1]));
                return;
            }
            else if (regression.Slope > 1.0)
            {
                regression.SetSlope(1.0, deltax, secondDerivativeDB);
            }

            // convert from dB to linear mW.  Sensitivity is equal to 1/Power, not a relative scale factor
            double[] sensitivity = new double[dataSetSize];
            for (int i = 0; i < dataSetSize; ++i)
            {
                // This is the dB rise from adding power at the regression level to the point's
                // level. Equal levels give 3.01 dB and sensitivity 0.33. A level 20 dB lower gives
                // 0.043 dB and sensitivity about 23, so a deviation there costs more.
                double tmDPSec = 10 * (Math.Log10(1 + Math.Pow(10, (regression.f(y[i]) - y[i]) / 10.0)));
                sensitivity[i] = 1 / tmDPSec;
            }

            // initialize all index outputs to NaN
            double[] yHori = new double[dataSetSize];
            for (int i = 0; i < dataSetSize; ++i)
            {
                yHori[i] = double.NaN;
            }

            // Repeatedly draw horizontal lines from existing or new peaks until the complete array is populated
            int iCount = 0;
            while (iCount < dataSetSize)
            {
                double peak;
                int peakIndex;
                if (upper)
                {
                    // The leftmost highest (lowest for lower) unassigned position starts the next
                    // run, because the strict comparison favours the lower index.
                    peak = Double.MinValue;
                    peakIndex = 0;
                    for (int i = 0; i < dataSetSize; ++i)
                    {
                        if (Double.IsNaN(yHori[i]) && y[i] > peak)
                        {
                            peakIndex = i;
                            peak = y[i];
                        }
                    }
                }
                else
                {
                    peak = Double.MaxValue;
                    peakIndex = 0;
                    for (int i = 0; i < dataSetSize; ++i)
                    {
                        if (Double.IsNaN(yHori[i]) && y[i] < peak)
                        {
                            peakIndex = i;
                            peak = y[i];
                        }
                    }
                }

                // There is no need to test 'if (double.IsNaN(yHori[peakIndex]))' because the original value is not NaN.

                int beginIndex = peakIndex;
                int endIndex = peakIndex;
                // sensitivity gain factors are already scaled m vs. mW
                double sensitivityScaleFactor = upper ? sensitivity[peakIndex] : -sensitivity[peakIndex];
                endIndex = beginIndex;
                double slTotal = 0;
                // iCount counts assigned positions. Every extension passes through the loop
                // increment and a break does not, so the outer loop ends once every position holds
                // a level.
                iCount++;

                yHori[peakIndex] = peak;

                for (; slTotal < threshold; ++iCount)
                {
                    if (beginIndex > 0 && double.IsNaN(yHori[beginIndex - 1]))
                    {
                        // The backwards index is not populated.  Determine which direction is the better direction for the next iteration.
                        if (endIndex == dataSetSize - 1 || !double.IsNaN(yHori[endIndex + 1]) || (upper ? y[beginIndex - 1] > y[endIndex + 1] : y[beginIndex - 1] < y[endIndex + 1]))
                        {
                            // Each point costs its weighted distance from the peak minus close.
                            // Clamping at 0 stops points within close from banking credit that
                            // later points could use.
                            slTotal += (peak - y[beginIndex - 1]) * sensitivityScaleFactor - close;
                            if (slTotal < 0)
                            {
                                slTotal = 0;
                            }
                            if (slTotal > threshold)
                                break;
                            --beginIndex;
                            yHori[beginIndex] = peak;
                            continue;
                            // Continue on to the next iteration.  Just like the original Agilent algorithm, this does not
                            // check the slope limitation when backcasting lines into our regression.
                        }
                    }
                    if (endIndex >= dataSetSize - 1 || !double.IsNaN(yHori[endIndex + 1]))
                    {
                        // Both front and back are populated.  Done with this segment.
                        break;
                    }
                    // When extrapolating forwards, but not backwards, consider that some of these points could be above.
                    // We still must guarantee within tolerance, and going backwards has the same problem.
                    slTotal += (peak - y[endIndex + 1]) * sensitivityScaleFactor - close;
                    if (slTotal < 0)
                    {
                        slTotal = 0;
                    }
                    if (slTotal > threshold)
                        break;
                    ++endIndex;
                    yHori[endIndex] = peak;
                }
            }

            // Guarantee monotonic maximums
            // This wouldn't be rendered correctly (since it's not strictly monotonic in Y)
            // 1.   Y 0..1..2..3..4  Y
            //      2 1..3..2..3..1  --     Before
            //      1 1..3..3..3..2  2..2
            // 2.   Y 0..1..2..3..4  Y
            //      1 1..3..2..3..1  --     Before
            //      1 1..3..2..3..2  2..2
            if (upper)
            {
                // Backwards nonmonotonic fix if needed
                for (int i = 1; i < dataSetSize; i++)
                {
                    // The first two passes lower a step to its neighbour's level when the data at
                    // that position already fits under that level.
                    if (yHori[i] > yHori[i - 1] && y[i] <= yHori[i - 1])
                    {
                        yHori[i] = yHori[i - 1];
                    }
                }
                // Second pass in reverse
                for (int i = dataSetSize - 2; i >= 0; i--)
                {
                    if (yHori[i] > yHori[i + 1] && y[i] <= yHori[i + 1])
                    {
                        yHori[i] = yHori[i + 1];
                    }
                }

                // Scan forwards for yet more nonmonotonic behavior caused by new segments on reverse pass
                for (int i = 0; i < dataSetSize - 1; i++)
                {
                    // Passes three and four turn each value into the max of itself and both
                    // neighbours, forward then reverse. For example, 1 3 1 1 becomes 3 3 3 1.
                    if (yHori[i + 1] > yHori[i])
                    {
                        yHori[i] = yHori[i + 1];
                    }
                }

                // Scan in reverse for yet more nonmonotonic behavior
                for (int i = dataSetSize - 1; i > 0; i--)
                {
                    if (yHori[i - 1] > yHori[i])
                    {
                        yHori[i] = yHori[i - 1];
                    }
                }
            }
            else
            {
                // Scan forwards for backwards nonmonotonic fix if needed
                for (int i = 1; i < dataSetSize; i++)
                {
                    if (yHori[i] < yHori[i - 1] && y[i] >= yHori[i - 1])
                    {
                        yHori[i] = yHori[i - 1];
                    }
                }
                // Second pass in reverse
                for (int i = dataSetSize - 2; i >= 0; i--)
                {
                    if (yHori[i] < yHori[i + 1] && y[i] >= yHori[i + 1])
                    {
                        yHori[i] = yHori[i + 1];
                    }
                }

                // Scan forwards for yet more nonmonotonic behavior caused by new segments on reverse pass
                for (int i = 0; i < dataSetSize - 1; i++)
                {
                    // This is the same widening as the upper branch, using min for the lower
                    // envelope.
                    if (yHori[i + 1] < yHori[i])
                    {
                        yHori[i] = yHori[i + 1];
                    }
                }

                // Scan in reverse for yet more nonmonotonic behavior
                for (int i = dataSetSize - 1; i > 0; i--)
                {
                    if (yHori[i - 1] < yHori[i])
                    {
                        yHori[i] = yHori[i - 1];
                    }
                }
            }

            // Max is active every other point on the data point.
            // Min is active every point between two data points.
            // Now form the output format.  Form the vertical connections along the midlines of the
            // input data points.
            array.Add(new XYPair(x[0], yHori[0]));
            for (int i = 1; i < dataSetSize - 1; ++i)
            {
                if (yHori[i] == Double.PositiveInfinity)
                {
                    // Only interior positions are tested here, so infinite levels become
                    // RefLvlLarge before any step is compared.
                    yHori[i] = ZoomSearch.RefLvlLarge;
                }
                
                if (ignoreDiff == 0 && yHori[i] != yHori[i - 1])
                {
                    // Put the vertical connectors on either side of the position with the lower data point raised to the
                    // level of the higher data point.  Note that we know that the peak will be on the top.
                    double xPos = upper ^ (yHori[i - 1] > yHori[i]) ? x[i - 1] : x[i];
                    array.Add(new XYPair(xPos, yHori[i - 1]));
                    array.Add(new XYPair(xPos, yHori[i]));
                }
                else if (ignoreDiff != 0 && Math.Abs((int)(yHori[i] - yHori[i - 1])) > ignoreDiff)
                {
                    // The step is truncated to int before the test. With ignoreDiff 2, a 2.9 dB
                    // step adds no vertices and a 3.1 dB step is drawn.
                    double xPos = upper ^ (yHori[i - 1] > yHori[i]) ? x[i - 1] : x[i];

                    // Levels at or above RefLvlLarge are drawn 1 below reflev.
                    if (yHori[i - 1] >= ZoomSearch.RefLvlLarge)
                    {
                        array.Add(new XYPair(xPos, reflev - 1.0));
                    }
                    else
                    {
                        array.Add(new XYPair(xPos, yHori[i - 1]));
                    }

                    if (yHori[i] >= ZoomSearch.RefLvlLarge)
                    {
                        array.Add(new XYPair(xPos, reflev - 1.0));
                    }
                    else
                    {
                        array.Add(new XYPair(xPos, yHori[i]));
                    }
                }
            }
            // The last position is written at its own level, and a change there adds no vertical
            // pair.
            array.Add(new XYPair(x[dataSetSize - 1], yHori[dataSetSize - 1]));
        }

        // IEnumerable interface

        public IEnumerator GetEnumerator()
        {
            return array.GetEnumerator();
        }
    
		// implementation
		
		private System.Collections.Generic.List<XYPair> array;
		private double defaultValue;

        // Support class, structure transformed to class to support modification calls.
        private class SlopeStatus
        {
            public double Slope;
            public double Sum;
            public double Sensitivity;
            public double Crossover;
            public double BreakSlope;
            public int BreakEnd;
            public int End;

            public SlopeStatus(double direction, double x, int begin)
            {
                Slope = direction;
                Reset(direction, x, begin);
            }

            public void Reset(double direction, double x, int begin)
            {
                Sum = Sensitivity = 0;
                Crossover = x;
                // Negating the direction guarantees that the first candidate slope wins the break
                // comparison.
                BreakSlope = -direction;
                BreakEnd = End = begin;
            }
        }
	}
}
