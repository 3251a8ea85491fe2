// Stand-in for the enums of Agilent.SA.InstInterfaces that the GPSA engine names: only the members it uses.
// Where the engine names one value in two spellings, both names carry the same value.
using System;

namespace Agilent.SA.InstInterfaces
{
    public enum OnOffValue
    {
        On,
    }

    public enum RawDataType
    {
        Float,
        RawDataFloat,
    }

    public enum TriggerSourceType
    {
        None,
    }
}
