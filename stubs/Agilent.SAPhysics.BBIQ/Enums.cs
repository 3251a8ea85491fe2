// Stand-in for the enums of Agilent.SAPhysics.BBIQ that the GPSA engine names, plus the input mode that enables
// a receiver (IQ), which the stand-in's receiver A uses by default.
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
        IQ,
    }
}
