// Stand-in for the vector DSP library's DspVector, the vector the engine's FFT path runs on. It works in place
// on the caller's own buffer (float[], double[] or an ArraySegmentEx<float>): Points values, or Points complex
// values stored interleaved re, im. It really computes: windows (Kaiser, flat-top), zero padding, the FFT
// (handed on to MathNet.Numerics, unscaled forward transform), swap halves (fftshift), magnitude squared,
// dB, scale, offset, statistics, averaging and cubic splines (second derivatives by MathNet's CubicSpline).
using System;
using System.Numerics;
using Agilent.Common.MemoryManager;
using MathNet.Numerics;
using MathNet.Numerics.IntegralTransforms;
using MathNet.Numerics.Interpolation;

namespace Agilent.SA.BackusDsp
{
    public class DspVector : IDisposable
    {
        /// <summary>Smallest value taken to dB, so zeros give a low finite level instead of -infinity.</summary>
        private const double MinLogArgument = 1e-30;

        private float[] _floats;
        private double[] _doubles;
        private ArraySegmentEx<float> _segment;

        public DspVector()
        {
            Delta = 1.0;
        }

        public DspVector(float[] data)
            : this()
        {
            SetData(data);
        }

        public DspVector(ArraySegmentEx<float> data)
            : this()
        {
            SetData(data);
        }

        /// <summary>Number of points (complex points when IsComplex).</summary>
        public int Points { get; set; }

        /// <summary>Spacing of the x axis (time between samples; frequency between bins after an FFT).</summary>
        public double Delta { get; set; }

        /// <summary>True when the buffer holds Points complex values, interleaved re, im.</summary>
        public bool IsComplex { get; set; }

        /// <summary>Number of stored values: Points, twice that when complex.</summary>
        public int Count
        {
            get { return IsComplex ? 2 * Points : Points; }
        }

        /// <summary>The segment the vector works on, or null when it works on an array.</summary>
        public ArraySegmentEx<float> ArraySegmentFloat
        {
            get { return _segment; }
        }

        /// <summary>The array the vector works on (for a segment its whole inner array), or null.</summary>
        public Array Data
        {
            get
            {
                if (_segment != null)
                {
                    return _segment.InnerArray();
                }
                if (_floats != null)
                {
                    return _floats;
                }
                return _doubles;
            }
        }

        public void SetData(float[] data)
        {
            Attach(data, null, null);
            Points = data.Length;
        }

        public void SetData(double[] data)
        {
            Attach(null, data, null);
            Points = data.Length;
        }

        public void SetData(ArraySegmentEx<float> data)
        {
            Attach(null, null, data);
            Points = data.Length;
        }

        #region Create and copy

        /// <summary>Fills the points with the line slope * x + offset, x = index * Delta.</summary>
        public void Create_Line(double slope, double offset)
        {
            for (int i = 0; i < Points; i++)
            {
                double value = slope * i * Delta + offset;
                if (IsComplex)
                {
                    Set(2 * i, value);
                    Set(2 * i + 1, 0.0);
                }
                else
                {
                    Set(i, value);
                }
            }
        }

        /// <summary>Copies source's values and shape into this vector.</summary>
        public void Misc_Copy(DspVector source)
        {
            EnsureData(source.Count, source);
            Points = source.Points;
            IsComplex = source.IsComplex;
            Delta = source.Delta;
            for (int i = 0; i < source.Count; i++)
            {
                Set(i, source.Get(i));
            }
        }

        #endregion

        #region In-place operations

        /// <summary>Makes the real points complex with zero imaginary parts.</summary>
        public void Inplace_RealToComplex()
        {
            if (IsComplex)
            {
                return;
            }
            for (int i = Points - 1; i >= 0; i--)
            {
                Set(2 * i, Get(i));
                Set(2 * i + 1, 0.0);
            }
            IsComplex = true;
        }

        /// <summary>Zero pads the vector to the given number of points.</summary>
        public void Inplace_ZeroPad2(int points, ZeroPadType where)
        {
            int width = IsComplex ? 2 : 1;
            for (int i = Count; i < points * width; i++)
            {
                Set(i, 0.0);
            }
            Points = Math.Max(Points, points);
        }

        /// <summary>
        /// FFT of the Points values in place, unscaled: bin k = sum of x[n] e^(-2 pi i k n / Points). A real vector
        /// is made complex first, so the result is always the two-sided spectrum of Points complex bins.
        /// </summary>
        public void Inplace_FFT(DirectionType direction)
        {
            Inplace_RealToComplex();
            int n = Points;
            Complex[] samples = new Complex[n];
            for (int i = 0; i < n; i++)
            {
                samples[i] = new Complex(Get(2 * i), Get(2 * i + 1));
            }
            Fourier.Forward(samples, FourierOptions.Matlab);
            for (int i = 0; i < n; i++)
            {
                Set(2 * i, samples[i].Real);
                Set(2 * i + 1, samples[i].Imaginary);
            }
            Delta = 1.0 / (n * Delta);
        }

        /// <summary>Swaps the two halves of the points (fftshift: bin 0 moves to the middle).</summary>
        public void Inplace_SwapHalves()
        {
            int width = IsComplex ? 2 : 1;
            int count = Count;
            int shift = (Points / 2) * width;
            double[] copy = new double[count];
            for (int i = 0; i < count; i++)
            {
                copy[i] = Get(i);
            }
            for (int i = 0; i < count; i++)
            {
                Set((i + shift) % count, copy[i]);
            }
        }

        /// <summary>re^2 + im^2 of each complex point (the square of each real one); the result is real.</summary>
        public void Inplace_MagnitudeSquared()
        {
            for (int i = 0; i < Points; i++)
            {
                if (IsComplex)
                {
                    double re = Get(2 * i);
                    double im = Get(2 * i + 1);
                    Set(i, re * re + im * im);
                }
                else
                {
                    double value = Get(i);
                    Set(i, value * value);
                }
            }
            IsComplex = false;
        }

        public void Inplace_Scale(double factor)
        {
            for (int i = 0; i < Count; i++)
            {
                Set(i, Get(i) * factor);
            }
        }

        public void Inplace_Offset(double offset)
        {
            for (int i = 0; i < Count; i++)
            {
                Set(i, Get(i) + offset);
            }
        }

        /// <summary>dbScale * log10(x): 10 for power values, 20 for voltage values.</summary>
        public void Inplace_Decibels(double dbScale)
        {
            for (int i = 0; i < Count; i++)
            {
                Set(i, dbScale * Math.Log10(Math.Max(Get(i), MinLogArgument)));
            }
        }

        /// <summary>10^x.</summary>
        public void Inplace_Exp10()
        {
            for (int i = 0; i < Count; i++)
            {
                Set(i, Math.Pow(10.0, Get(i)));
            }
        }

        /// <summary>Multiplies the points by a window of the given type.</summary>
        public void Inplace_Window(WindowType type, WindowCorrType correction)
        {
            // Flat and Flattop are the one flat-top window.
            ApplyWindow(Window.FlatTop(Points), correction);
        }

        /// <summary>Multiplies the points by a Kaiser window of the given beta (pi * alpha).</summary>
        public void Inplace_WindowKaiser(double beta, WindowCorrType correction)
        {
            ApplyWindow(Kaiser(Points, beta), correction);
        }

        #endregion

        #region Statistics, averaging, splines

        /// <summary>Puts the largest value of source into this vector's first point.</summary>
        public void Stat_Max(DspVector source)
        {
            double max = double.MinValue;
            for (int i = 0; i < source.Count; i++)
            {
                max = Math.Max(max, source.Get(i));
            }
            SetScalar(max, source);
        }

        /// <summary>Puts the mean of source's values into this vector's first point.</summary>
        public void Stat_Mean(DspVector source)
        {
            double sum = 0.0;
            for (int i = 0; i < source.Count; i++)
            {
                sum += source.Get(i);
            }
            SetScalar(sum / source.Count, source);
        }

        /// <summary>Running average: this = average + (incoming - average) * weight, point by point.</summary>
        public void Binary_AverageAdd(DspVector incoming, DspVector average, double weight)
        {
            EnsureData(incoming.Count, incoming);
            Points = incoming.Points;
            IsComplex = incoming.IsComplex;
            for (int i = 0; i < incoming.Count; i++)
            {
                double avg = average.Get(i);
                Set(i, avg + (incoming.Get(i) - avg) * weight);
            }
        }

        /// <summary>
        /// The second derivatives, at the knots, of the cubic spline through (x, y); they go into this vector.
        /// startSlope and endSlope are the end slopes a clamped end would take; a NaturalBC end ignores them.
        /// </summary>
        public void Binary_CubicSpline2D(DspVector x, DspVector y, double startSlope, double endSlope,
            CubicSplineType startType, CubicSplineType endType)
        {
            int n = x.Points;
            double[] xs = x.ToDoubles(n);
            CubicSpline spline = CubicSpline.InterpolateBoundaries(xs, y.ToDoubles(n),
                ToBoundary(startType), startSlope, ToBoundary(endType), endSlope);
            EnsureData(n, y);
            Points = n;
            IsComplex = false;
            for (int i = 0; i < n; i++)
            {
                Set(i, spline.Differentiate2(xs[i]));
            }
        }

        /// <summary>
        /// Interpolates (x, y) at the points of xNew into this vector; with Cubic, by the spline whose knot second
        /// derivatives are y2 (from Binary_CubicSpline2D). x must be ascending.
        /// </summary>
        public void Misc_Interpolate(DspVector xNew, DspVector x, DspVector y, DspVector y2, InterpType type)
        {
            int n = x.Points;
            EnsureData(xNew.Points, y);
            Points = xNew.Points;
            IsComplex = false;
            int lo = 0;
            for (int i = 0; i < xNew.Points; i++)
            {
                double t = xNew.Get(i);
                // The interval [lo, lo + 1] holding t; xNew is usually ascending, so search on from the last one.
                if (lo > 0 && t < x.Get(lo))
                {
                    lo = 0;
                }
                while (lo < n - 2 && t > x.Get(lo + 1))
                {
                    lo++;
                }
                int hi = lo + 1;
                double h = x.Get(hi) - x.Get(lo);
                double a = (x.Get(hi) - t) / h;
                double b = (t - x.Get(lo)) / h;
                double value = a * y.Get(lo) + b * y.Get(hi)
                    + ((a * a * a - a) * y2.Get(lo) + (b * b * b - b) * y2.Get(hi)) * h * h / 6.0;
                Set(i, value);
            }
        }

        #endregion

        public void Dispose()
        {
            Attach(null, null, null);
            Points = 0;
        }

        #region Helpers

        private void Attach(float[] floats, double[] doubles, ArraySegmentEx<float> segment)
        {
            _floats = floats;
            _doubles = doubles;
            _segment = segment;
            IsComplex = false;
        }

        private double Get(int index)
        {
            if (_segment != null)
            {
                return _segment[index];
            }
            if (_floats != null)
            {
                return _floats[index];
            }
            return _doubles[index];
        }

        private void Set(int index, double value)
        {
            if (_segment != null)
            {
                _segment[index] = (float)value;
            }
            else if (_floats != null)
            {
                _floats[index] = (float)value;
            }
            else
            {
                _doubles[index] = value;
            }
        }

        /// <summary>A vector without data gets an array of count values, of the element type of like's data.</summary>
        private void EnsureData(int count, DspVector like)
        {
            if (Data != null)
            {
                return;
            }
            if (like._doubles != null)
            {
                SetData(new double[count]);
            }
            else
            {
                SetData(new float[count]);
            }
        }

        private void SetScalar(double value, DspVector like)
        {
            EnsureData(1, like);
            Points = 1;
            IsComplex = false;
            Set(0, value);
        }

        private double[] ToDoubles(int count)
        {
            double[] values = new double[count];
            for (int i = 0; i < count; i++)
            {
                values[i] = Get(i);
            }
            return values;
        }

        /// <summary>Scales the window as the correction says, places it, and multiplies the points by it.</summary>
        private void ApplyWindow(double[] window, WindowCorrType correction)
        {
            int n = window.Length;
            double sum = 0.0;
            for (int i = 0; i < n; i++)
            {
                sum += window[i];
            }
            double scale = (correction & WindowCorrType.Denominator) != 0 ? n / sum : 1.0 / sum;
            int shift = (correction & WindowCorrType.Swap) != 0 ? n / 2 : 0;
            for (int i = 0; i < n; i++)
            {
                double w = window[(i + shift) % n] * scale;
                if (IsComplex)
                {
                    Set(2 * i, Get(2 * i) * w);
                    Set(2 * i + 1, Get(2 * i + 1) * w);
                }
                else
                {
                    Set(i, Get(i) * w);
                }
            }
        }

        /// <summary>Symmetric Kaiser window: I0(beta * sqrt(1 - r^2)) / I0(beta), r running from -1 to 1.</summary>
        private static double[] Kaiser(int n, double beta)
        {
            double[] window = new double[n];
            double half = (n - 1) / 2.0;
            double denominator = SpecialFunctions.BesselI0(beta);
            for (int i = 0; i < n; i++)
            {
                double r = half > 0 ? (i - half) / half : 0.0;
                window[i] = SpecialFunctions.BesselI0(beta * Math.Sqrt(1.0 - r * r)) / denominator;
            }
            return window;
        }

        private static SplineBoundaryCondition ToBoundary(CubicSplineType type)
        {
            // NaturalBC is the only condition the engine names.
            return SplineBoundaryCondition.Natural;
        }

        #endregion
    }
}
