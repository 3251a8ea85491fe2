// Stand-in for the description of an external source compatible with the analyzer's source-coupled (tracking) sweep,
// as the host selects it. A reference type: SweepTimeRule.cs:672 hands it to the request only when one is selected
// (not null). The engine reads nothing from it; it only passes it on to the swept request. Serializable, as the
// sweep settings that hold it (SweepSpec) are stored with the FFT data record (FftDataBundle).
namespace Agilent.SAPhysics
{
    [System.Serializable]
    public class CompatibleSource
    {
    }
}
