// Stand-in for the fast ("new math") DSP vector of Agilent.SA.RathMath. It is a DspVector whose fused calls
// (magnitude squared with swapped halves, dB with scale and offset) do in one call what the plain vector does
// in several; the results are the same. The work segments it is handed are kept; this stand-in computes in
// place on the vector's own buffer and needs none.
using Agilent.Common.MemoryManager;
using Agilent.SA.BackusDsp;

namespace Agilent.SA.RathMath
{
    public class RathDspVector : DspVector
    {
        public RathDspVector()
        {
        }

        public ArraySegmentEx<float> WorkSegment1 { get; private set; }

        public ArraySegmentEx<float> WorkSegment2 { get; private set; }

        /// <summary>Hands the vector two work segments.</summary>
        public void SetArraySegments(ArraySegmentEx<float> work1, ArraySegmentEx<float> work2)
        {
            WorkSegment1 = work1;
            WorkSegment2 = work2;
        }

        /// <summary>Magnitude squared, then the halves swapped (fftshift) when swapHalves.</summary>
        public void Inplace_MagnitudeSquared(bool swapHalves)
        {
            Inplace_MagnitudeSquared();
            if (swapHalves)
            {
                Inplace_SwapHalves();
            }
        }

        /// <summary>dbScale * log10(x * scale) + offset.</summary>
        public void Inplace_Decibels(double dbScale, double scale, double offset)
        {
            Inplace_Scale(scale);
            Inplace_Decibels(dbScale);
            Inplace_Offset(offset);
        }
    }
}
