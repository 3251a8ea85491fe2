// Stand-in for the enums of Agilent.SA.InstInterfaces that the GPSA engine names: only the members it uses.
// Where the engine names one value in two spellings, both names carry the same value.
using System;

namespace Agilent.SA.InstInterfaces
{
    public enum OnOffValue
    {
        Off,
        On,
    }

    /// <summary>The format of recorded raw data. RfIQAcqBuffer checks for Float and ApdAcqBuffer for RawDataFloat
    /// the same answer of FillRawData (float samples), so both names carry one value.</summary>
    public enum RawDataType
    {
        Float,
        RawDataFloat = Float,
    }

    public enum TriggerSourceType
    {
        None,
    }
}
