// Stand-in for the enums of Agilent.SAPhysics.NoiseSource that the GPSA engine names: only the members it uses.
// Where the engine names one value in two spellings, both names carry the same value.
using System;

namespace Agilent.SAPhysics.NoiseSource
{
    public enum EepromFormatType
    {
        ReadOnly,
        Verified,
    }

    public enum NoiseSourceType
    {
        Standard,
    }
}
