// Stand-in for the enums of Agilent.SAPhysics.FrequencyMaskTrigger that the GPSA engine names: only the members it uses.
// Where the engine names one value in two spellings, both names carry the same value.
using System;

namespace Agilent.SAPhysics.FrequencyMaskTrigger
{
    public enum TriggerCriteriaEnum
    {
        ENTER,
        ENTEREXIT,
        EXIT,
        INSIDE,
        INSIDEOUTSIDE,
        OUTSIDE,
    }

    public enum TriggerMaskEnum
    {
        BothMasks,
        Mask1,
        Mask2,
    }
}
