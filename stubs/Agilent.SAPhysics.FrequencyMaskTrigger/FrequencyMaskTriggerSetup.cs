// Stand-in for the physics server's frequency-mask trigger setup. The engine only stores it in its sweep
// settings and hands it to the acquisition; the stand-in hardware has no mask trigger, so it holds no mask.
using System;

namespace Agilent.SAPhysics.FrequencyMaskTrigger
{
    [Serializable]
    public class FrequencyMaskTriggerSetup
    {
    }
}
