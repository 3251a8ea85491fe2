// Stand-in for the DspVector of the Synedor DSP library, which FftBucketProvider names through
// `using Agilent.SA.SynedorDsp;`. It is the Backus vector under that namespace: same buffer, same operations.
namespace Agilent.SA.SynedorDsp
{
    public class DspVector : Agilent.SA.BackusDsp.DspVector
    {
        public DspVector()
        {
        }
    }
}
