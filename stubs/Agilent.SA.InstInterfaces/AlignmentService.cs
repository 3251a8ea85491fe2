// Stand-in for the instrument's alignment service: counts the noise-floor alignments run so far (the engine
// refreshes its noise-floor extension data when the count changes) and tells when an alignment activity ends.
// Without an instrument nothing is ever aligned: the count stays 0 and the event is never raised.
using System;

namespace Agilent.SA.InstInterfaces
{
    public interface IAlignmentService
    {
        event EventHandler AlignmentActivityCompleted;

        int GetNoiseFloorCount();
    }

    public class AlignmentService : IAlignmentService
    {
        public event EventHandler AlignmentActivityCompleted;

        public int GetNoiseFloorCount()
        {
            return 0;
        }
    }
}
