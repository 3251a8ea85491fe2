/*
 * A result type that reuses RtSpectrum unchanged and adds no members.
 */
namespace Agilent.SA.GPSA
{
    public class RtPvT: RtSpectrum
    {
        public RtPvT() : base() { }
    }
}
