/*
 * Splits the span from cf - span/2 to cf + span/2 into consecutive frequency segments and writes
 * them into a list supplied by the caller. That list is reused: entries are overwritten in place,
 * new ones are appended only when needed, and entries left over from an earlier call are trimmed
 * at the end. A stretch covered by a hardware band gets a maximum width capped at both the band's
 * MaxWidth and the segment's own width. Gaps before, between or after bands get double.MaxValue.
 * Bands are walked in list order, so they are expected in ascending frequency.
 */
using System.Diagnostics;
using System.Collections.Generic;

namespace Agilent.SA.GPSA
{
    public class FftSegmentFactory
    {
        private const string m_name = "FftSegmentFactory";
        private static TraceSwitch m_debug = new TraceSwitch(m_name, "FFT Segment Factory");

        public static void CalculateSegments(
            List<FilterSegment> hwBands,
            double cf,
            double span,
            List<FilterSegment> destList)
        {
                double halfspan = span / 2.0;
                double stc = cf - halfspan;
                double spc = cf + halfspan;

                VerifyValidBandList(hwBands);

                // With no bands, or with a span that starts above the last band's stop, the whole
                // span becomes one unlimited-width segment and the list is cut down to that single
                // entry.
                if (hwBands == null || hwBands.Count == 0 || stc > hwBands[hwBands.Count - 1].Stop)
                {
                    SetEntry(destList, 0, stc, spc, double.MaxValue);
                    CompressList(destList, 0);
                    return;
                }


                double currentEnd;
                int firstIndex = 0;
                int bandIndex = 0;

                // A span that starts below the first band opens with a gap segment. If the span
                // also ends below that band, currentEnd reaches spc and the loop below adds
                // nothing.
                if (stc < hwBands[0].Start)
                {
                    currentEnd = System.Math.Min(hwBands[0].Start, spc);

                    SetEntry(destList, firstIndex, stc, currentEnd, double.MaxValue);

                    ++firstIndex;

                }
                else
                {
                    // we've already got signal at beginning of the span
                    while (bandIndex < hwBands.Count)
                    {
                        if (hwBands[bandIndex].Contains(stc) || hwBands[bandIndex].Start > stc)
                        {
                            break;
                        }
                        ++bandIndex;
                    }
                    currentEnd = stc;
                }

                // Example: cf 100 and span 40 give 80 to 120. Bands [70,90] with width 5 and
                // [100,130] with width 50 then yield [80,90] with width 5, an unlimited gap
                // [90,100], and [100,120] with width 20, because the second band is clipped to the
                // span.
                while (bandIndex < hwBands.Count && currentEnd < spc)
                {
                    FilterSegment entry = hwBands[bandIndex];
                    if (entry.Start > currentEnd)
                    {
                        double gapEnd = System.Math.Min(spc, entry.Start);
                        SetEntry(destList, firstIndex, currentEnd, gapEnd, double.MaxValue);
                        firstIndex++;
                        currentEnd = gapEnd;
                        if (currentEnd >= spc)
                        {
                            break;
                        }
                    }
                    currentEnd = System.Math.Min(spc, entry.Stop);
                    double start = System.Math.Max(stc, entry.Start);
                    double segSpan = currentEnd - start;
                    double actBw = System.Math.Min(entry.MaxWidth, segSpan);
                    SetEntry(destList, firstIndex, start, currentEnd, actBw);
                    firstIndex++;
                    ++bandIndex;
                }


                // A span reaching past the last visited band ends with an unlimited-width gap
                // segment.
                if (currentEnd < spc)
                {
                    SetEntry(destList, firstIndex, currentEnd, spc, double.MaxValue);
                    ++firstIndex;
                }

                // Remove any extra segments left over from a previous calculation.
                CompressList(destList, firstIndex - 1);


        }
        private static void VerifyValidBandList(List<FilterSegment> bands)
        {
        }

        /// <summary>
        /// Appends fresh entries until indexToSet exists, then writes start, stop and width into
        /// that slot.
        /// </summary>
        private static void SetEntry(List<FilterSegment> l, int indexToSet, double start, double stop, double bw)
        {
            while (l.Count <= indexToSet)
            {
                l.Add(new FilterSegment());
            }
            FilterSegment entry = l[indexToSet];
            entry.Start = start;
            entry.Stop = stop;
            entry.MaxWidth = bw;
        }

        private static void CompressList(List<FilterSegment> l, int lastUsedIndex)
        {
            // Number of entries past lastUsedIndex. For example, Count 5 with lastUsedIndex 2
            // removes the two entries at indices 3 and 4.
            int erase = l.Count - lastUsedIndex - 1;
            if (erase <= 0)
            {
                return;
            }
            l.RemoveRange(lastUsedIndex + 1, erase);
        }

    }
}
