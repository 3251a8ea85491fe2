// Stand-in for the enums of Agilent.SA.BackusDsp that the GPSA engine names: only the members it uses.
// Where the engine names one value in two spellings, both names carry the same value.
using System;

namespace Agilent.SA.BackusDsp
{
    public enum CubicSplineType
    {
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

    public enum WindowCorrType
    {
        Denominator,
        None,
        NoSwap,
        Swap,
    }

    public enum WindowType
    {
        Flat,
        Flattop,
    }

    public enum ZeroPadType
    {
        Right,
    }
}
