// Stand-in for the enums of Agilent.SAPhysics.BBIQ that the GPSA engine names: only the members it uses.
// Where the engine names one value in two spellings, both names carry the same value.
using System;

namespace Agilent.SAPhysics.BBIQ
{
    public enum DataFormat
    {
        Float,
        PsbFloat,
    }

    public enum InputModeEnum
    {
        Disable,
    }
}
