// Stand-in for the instrument's acquisition status service: the acquisition buffers tell it whether a sweep is
// running (the instrument shows it as its sweeping indicator). Here it just holds the flag for whoever reads it.
namespace Agilent.SA.InstInterfaces
{
    public interface IAcqStatusNotifier
    {
        bool SweepingState { get; set; }
    }

    public class AcqStatusNotifier : IAcqStatusNotifier
    {
        public bool SweepingState { get; set; }
    }
}
