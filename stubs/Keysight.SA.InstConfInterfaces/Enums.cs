// Stand-in for the enums of Keysight.SA.InstConfInterfaces that the GPSA engine names: only the members it uses.
// Where the engine names one value in two spellings, both names carry the same value.
using System;

namespace Keysight.SA.InstConfInterfaces
{
    public enum ProductFamilyEnum
    {
        PXA,
        Basic,
    }

    public enum RFPathLoopbackMode
    {
        Off,
        LooptoRFOut,
        LooptoRFIn,
    }

    public enum RfHalfDuplexPort
    {
        Front,
        Rear,
    }

    public enum XFamilyMarket
    {
        HdrfPorts,
    }
}
