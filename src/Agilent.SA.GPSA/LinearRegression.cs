using System;

namespace Agilent.SA.GPSA
{
    /// <summary>
    /// A simple linear regression to avoid pulling in any numeric libraries.
    /// Implements the IDoubleFunction interface so that it can be used directly
    /// to find a residual for thermal noise removal.
    /// </summary>
    public class LinearRegression : IDoubleFunction
    {
        private double intercept;
        private double gradient;
        private bool degenerate;

        public double Slope
        {
            get { return gradient; }
        }

        public bool Degenerate
        {
            get { return degenerate; }
        }

        public double f(double x)
        {
            return intercept + gradient * x;
        }

        /// <summary>
        /// Set a fixed slope, and obtain an optimal value for it
        /// by simple least-squares minimization.
        /// </summary>
        public void SetSlope(double slope, double[] x, double[] y)
        {
            gradient = slope;
            double e0 = 0;
            for (int i = 0; i < x.Length; i++)
            {
                e0 += (y[i] - x[i]*slope);
            }
            // Intercept is the mean residual for the fixed slope. Example: slope 2, x={1,2},
            // y={3,6} gives 1.5.
            intercept = e0/x.Length;
        }

        /// <summary>
        /// Create one!
        /// </summary>
        public LinearRegression(double[] x, double[] y)
        {
            double sx = 0;
            double sy = 0;
            double sxx = 0;
            double sxy = 0;
            for (int i = 0; i < x.Length; i++)
            {
                sx += x[i];
                sy += y[i];
                sxx += x[i]*x[i];
                sxy += x[i]*y[i];
            }

            // A zero determinant (every x equal, or x empty) admits no unique fit. Gradient then
            // holds the mean of y and intercept zero; an empty x gives NaN.
            if (Math.Abs(x.Length*sxx - sx*sx) <= 1e-20)
            {
                degenerate = true;
                intercept = 0;
                gradient = sy/x.Length;
            }
            else
            {
                degenerate = false;
                // Closed-form least squares. Example: x={0,1,2}, y={1,3,5} gives determinant 6,
                // intercept 1, gradient 2.
                intercept = ((sy*sxx) - (sx*sxy))/((x.Length*sxx) - (sx*sx));
                gradient = ((x.Length*sxy) - (sx*sy))/((x.Length*sxx) - (sx*sx));
            }
        }
    }
}
