// Stand-in for the enums of Keysight.Physics (image protection / software image suppression) that the GPSA engine
// names: only the members it uses. Where the engine names one value in two spellings, both names carry the same value.
using System;

namespace Keysight.Physics
{
    public enum ImageProtectMode
    {
        Off,
        Fbank,
        Spectrum,
        Trace,

        // Image protection per active trace, where every active trace is acquired: SweptBucketProvider.cs:255/675/713
        // test Trace, SweepEngine.cs:974/1420 test AllActive (both choosing ActiveTraces over SimultaneousTraces), and
        // SweptAcqBuffer.cs:95 tests AllocateAndEnable on the request that got the same setting (SweptBucketProvider.cs:243).
        AllActive = Trace,
        AllocateAndEnable = Trace,
    }

    /// <summary>Trace types a detector's image-protected data serves; SweptBucketProvider ORs them per detector.</summary>
    [Flags]
    public enum ImageProtectedTraceMode
    {
        None = 0,
        Clear = 1,
        Average = 2,
        Max = 4,
        Min = 8,
    }

    public enum ImageShiftFrequency
    {
        FrequencyNormal,
        FrequencyShifted,
        RealImagFnorm,
        RealImagFshift,

        // SweptBucketProvider.cs:652-658 pairs High with image-shift mixing on and Low with it off, where
        // PhysicsTypeRules.ToPhysics(ImageShiftMixingLockEnum, bool) (:1221-1233) gives FrequencyShifted and FrequencyNormal.
        Low = FrequencyNormal,
        High = FrequencyShifted,
    }
}
