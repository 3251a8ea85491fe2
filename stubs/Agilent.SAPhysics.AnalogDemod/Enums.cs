// Stand-in for the enums of Agilent.SAPhysics.AnalogDemod that the GPSA engine names: only the members it uses.
// Where the engine names one value in two spellings, both names carry the same value.
using System;

namespace Agilent.SAPhysics.AnalogDemod
{
    public enum DemodState
    {
        Cont,
        Disable,
        Enable,
        Off,
        Single,
        Trigger,
    }

    public enum DemodType
    {
        AM,
        FM,
        PM,
    }

    public enum HPF
    {
        AWeighted,
        Hz20,
        Hz300,
        Hz50,
        Off,
    }

    public enum LPF
    {
        Lp15kHz,
        Lp300Hz,
        Lp300kHz,
        Lp30kHz,
        Lp3kHz,
        Lp80kHz,
        Off,
    }
}
