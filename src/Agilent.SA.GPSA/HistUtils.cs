using Agilent.SA.Utils;

namespace Agilent.SA.GPSA
{
    /// <summary>
    /// A static class with utility methods that improve the performance of operations used by 
    /// sweeping Level 1 providers.
    /// </summary>
    public class HistUtils
    {
        /// <summary>
        /// A static array clear methods that uses parallel processing to speed up the operation.
        /// </summary>
        /// <param name="array">The array to be cleared.</param>
        /// <param name="size">The number of points to clear.</param>
        /// <param name="startIndex">Optional start index of the first element to be cleared. Default is 0.</param>
        public static void Clear(int[] array, int size, int startIndex = 0)
        {
            // Clears elements startIndex through startIndex + size - 1. The array must hold at
            // least that many elements.
            ParallelBatch.For(startIndex, size + startIndex,
                (start, end) =>
                {
                    for (var j = start; j < end; j++)
                        array[j] = 0;
                });
        }

        /// <summary>
        /// A static array copyt methods that uses parallel processing to speed up the operation.
        /// </summary>
        /// <param name="srcArray">The source array from where data is copied.</param>
        /// <param name="destArray">The destination array where the data is copied to.</param>
        /// <param name="size">The number of points to clear.</param>
        /// <param name="srcStart">Optional start index of the first element to be copied from source array.  Default is 0.</param>
        /// <param name="destStart">Optional start index of the first element where data is copied to in the destination array. Default is 0.</param>
        public static void Copy(int[] srcArray, int[] destArray, int size, int srcStart = 0, int destStart = 0)
        {
            ParallelBatch.For(srcStart, size + srcStart,
                (start, end) =>
                {
                    // Maps the batch's source start to its destination index, so batches can copy
                    // independently. Example: srcStart 2, destStart 10, batch start 5 gives k =
                    // 13.
                    var k = start - srcStart + destStart;
                    // Each batch copies its own disjoint source range into the matching
                    // destination range, so batches never share an index.
                    for (var j = start; j < end; j++)
                    {
                        destArray[k] = srcArray[j];
                        k++;
                    }
                });
        }
    }
}
