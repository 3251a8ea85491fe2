// Stand-in for the enums of Agilent.SAPhysics.SteppedBuckets that the GPSA engine names: only the members it uses.
// Where the engine names one value in two spellings, both names carry the same value.
using System;

namespace Agilent.SAPhysics.SteppedBuckets
{
    public enum DataFormat
    {
        DynamicFloat,
        Split11Into16BitFixedPoint,
    }
}
