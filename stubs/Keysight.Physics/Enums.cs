// Stand-in for the enums of Keysight.Physics that the GPSA engine names: only the members it uses.
// Where the engine names one value in two spellings, both names carry the same value.
using System;

namespace Keysight.Physics
{
    public enum ImageProtectMode
    {
        AllActive,
        AllocateAndEnable,
        Fbank,
        Off,
        Spectrum,
        Trace,
    }

    public enum ImageProtectedTraceMode
    {
        Average,
        Clear,
        Max,
        Min,
    }

    public enum ImageShiftFrequency
    {
        FrequencyNormal,
        FrequencyShifted,
        High,
        Low,
        RealImagFnorm,
        RealImagFshift,
    }
}
