// Stand-in for the enums of Agilent.SAPhysics.IQPairs that the GPSA engine names: only the members it uses.
// Where the engine names one value in two spellings, both names carry the same value.
using System;

namespace Agilent.SAPhysics.IQPairs
{
    public enum DataFormat
    {
        ClientSideBuffer,
        Complex32,
        Float,
        PsbFloat,
        SPInt32Ieee,
    }

    public enum PreFilterEnable
    {
        Auto,
        Bypass,
        Enable_5010Hz,
        Enabled,
    }
}
