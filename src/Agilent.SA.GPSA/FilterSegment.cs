using System;
using System.Collections.Generic;
using System.Linq;

namespace Agilent.SA.GPSA
{
    /// <summary>
    /// Hardware filter segment.
    /// </summary>
    [Serializable]
    public class FilterSegment
    {
        public Double Start;
        public Double Stop;
        public Double MaxWidth;

        public FilterSegment()
        {
        }

        /// <summary>
        /// Construct segment with specified maximum width
        /// </summary>
        public FilterSegment(Double start, Double stop, Double width)
        {
            Start = start;
            Stop = stop;
            MaxWidth = width;
        }

        /// <summary>
        /// Build from input list
        /// </summary>
        /// <param name="hwList">List of (start, stop, width) tuples</param>
        /// <returns>List of FilterSegments</returns>
        public static List<FilterSegment> BuildList(List<Tuple<Double, Double, Double>> hwList)
        {
            // MaxWidth is capped at the segment's span, so (100, 150, 80) gives 50 while (100,
            // 150, 30) keeps 30. A null list yields an empty list, not null.
            return hwList != null
                ? hwList.Select(t => new FilterSegment(t.Item1, t.Item2, Math.Min(t.Item2 - t.Item1, t.Item3))).ToList()
                : new List<FilterSegment>();
        }

        public override string ToString()
        {
            return string.Format("({0},{1}): {2}", Start, Stop, MaxWidth);
        }

        public double CenterFreq { get { return (Start + Stop) / 2; } }
        public double Span { get { return Stop - Start; } }

        /// <summary>
        /// Find if this segment contains given frequency
        /// </summary>
        public bool Contains(Double testFreq)
        {
            return (testFreq >= Start && testFreq <= Stop);
        }

        /// <summary>
        /// Find segment containing a frequency.
        /// </summary>
        public static FilterSegment FindOwner(double testFreq, IEnumerable<FilterSegment> collection)
        {
            // Both ends are inclusive, so a frequency on a shared boundary goes to the earlier
            // segment in the collection. Returns null when no segment matches.
            return collection.FirstOrDefault(seg => seg.Contains(testFreq));
        }
    }
}
