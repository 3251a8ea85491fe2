// Stand-in for the platform's time reader: absolute UTC time from DateTime.UtcNow (ticks), and a monotonic count
// time in seconds from the Stopwatch counter; the synchronized read takes both within a tolerance of each other.
using System;
using System.Diagnostics;

namespace Agilent.SA.Utils
{
    public static class TimeReader
    {
        /// <summary>Now, in UTC ticks (100 ns since 0001-01-01).</summary>
        public static long AbsoluteUTCTimeAsLongInt
        {
            get { return DateTime.UtcNow.Ticks; }
        }

        /// <summary>The monotonic counter, in seconds.</summary>
        public static double CurrentCountTime
        {
            get { return Stopwatch.GetTimestamp() / (double)Stopwatch.Frequency; }
        }

        /// <summary>
        /// Reads the absolute UTC time (returned, in ticks) and the count time (in countTime, seconds) so that both
        /// were taken within tolerance seconds of each other.
        /// </summary>
        public static long GetSynchronizedAbsoluteTime(ref double countTime, double tolerance)
        {
            while (true)
            {
                double before = CurrentCountTime;
                long utcTicks = DateTime.UtcNow.Ticks;
                double after = CurrentCountTime;
                if (after - before <= tolerance)
                {
                    countTime = (before + after) / 2.0;
                    return utcTicks;
                }
            }
        }
    }
}
