// Stand-in for the platform's batched parallel loop: splits [from, to) into at most MaxParallelism contiguous
// batches and runs them through System.Threading.Tasks.Parallel. Callers give each batch a resource of its own
// (GpsaSim picks one Random per batch), so the batch count never exceeds MaxParallelism.
using System;
using System.Threading.Tasks;

namespace Agilent.SA.Utils
{
    public static class ParallelBatch
    {
        public static int MaxParallelism
        {
            get { return Environment.ProcessorCount; }
        }

        /// <summary>Calls body(start, end) for consecutive batches covering fromInclusive..toExclusive-1.</summary>
        public static void For(int fromInclusive, int toExclusive, Action<int, int> body)
        {
            int count = toExclusive - fromInclusive;
            if (count <= 0)
            {
                return;
            }
            int batches = Math.Min(MaxParallelism, count);
            int batchSize = (count + batches - 1) / batches;
            ParallelOptions options = new ParallelOptions { MaxDegreeOfParallelism = MaxParallelism };
            Parallel.For(0, batches, options, batch =>
            {
                int start = fromInclusive + batch * batchSize;
                int end = Math.Min(start + batchSize, toExclusive);
                if (start < end)
                {
                    body(start, end);
                }
            });
        }
    }
}
