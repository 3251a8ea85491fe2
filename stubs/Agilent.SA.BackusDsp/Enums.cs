// Stand-in for the enums of Agilent.SA.BackusDsp that the GPSA engine names: only the members it uses.
// WindowCorrType is a set of flags (FftSweepSpec.ApplyRbwWindow combines them with |); Flat and Flattop are
// one flat-top window under two names (FftDirective makes the RbwShape.Flat window with Flat,
// FftSweepSpec.ApplyRbwWindow applies the flat-top RBW shape with Flattop).
using System;

namespace Agilent.SA.BackusDsp
{
    /// <summary>Boundary condition at one end of a cubic spline.</summary>
    public enum CubicSplineType
    {
        /// <summary>Natural spline: zero second derivative at that end.</summary>
        NaturalBC,
    }

    public enum DirectionType
    {
        Forward,
    }

    public enum InterpType
    {
        Cubic,
    }

    /// <summary>
    /// How a window is scaled and placed. Without Denominator the window is scaled to unit sum, so an FFT bin of
    /// a windowed tone reads the tone's amplitude and no correction is left to do; with Denominator it is scaled
    /// to unit mean (coherent gain 1). Swap places the window's halves swapped (its centre at point 0), for data
    /// whose halves are swapped; NoSwap (or neither) keeps it centred.
    /// </summary>
    [Flags]
    public enum WindowCorrType
    {
        None = 0,
        Denominator = 1,
        NoSwap = 2,
        Swap = 4,
    }

    public enum WindowType
    {
        Flattop,
        Flat = Flattop,
    }

    public enum ZeroPadType
    {
        /// <summary>Zeros appended after the data.</summary>
        Right,
    }
}
