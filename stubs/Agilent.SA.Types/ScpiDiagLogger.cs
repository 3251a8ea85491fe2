// Stand-in for the SCPI diagnostics logger: acquisition code marks where a timed segment of work starts and stops
// (and single events in between) per owner and category. Here the marks go to System.Diagnostics.Trace when
// StatsDebugSwitch is at Verbose; a stop also reports the time since the owner's matching start.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace Agilent.SA.Types
{
    /// <summary>
    /// Timings are kept per owner and category pair, only while the switch is at Verbose: a
    /// repeated start replaces the earlier timestamp, a stop removes the pair, and a stop without a
    /// matching start is still written but with no elapsed time. The enum overloads pass the
    /// category's name on.
    /// </summary>
    public static class ScpiDiagLogger
    {
        /// <summary>Category names the callers share.</summary>
        public static class Owners
        {
            public const string Sweep = "Sweep";
        }

        public static readonly TraceSwitch StatsDebugSwitch = new TraceSwitch("ScpiDiagStats", "SCPI diagnostics segment timing");

        private static readonly Dictionary<Tuple<object, string>, long> s_segmentStarts = new Dictionary<Tuple<object, string>, long>();

        public static void SegmentStart(object owner, string category, string status = null, string message = null)
        {
            if (!StatsDebugSwitch.TraceVerbose)
            {
                return;
            }
            lock (s_segmentStarts)
            {
                s_segmentStarts[Tuple.Create(owner, category)] = Stopwatch.GetTimestamp();
            }
            Write(owner, category, "start", status, message);
        }

        public static void SegmentStart(object owner, ScpiDiagCategories category, string status = null, string message = null)
        {
            SegmentStart(owner, category.ToString(), status, message);
        }

        public static void SegmentStop(object owner, string category, string status = null, string message = null)
        {
            if (!StatsDebugSwitch.TraceVerbose)
            {
                return;
            }
            long start;
            bool started;
            lock (s_segmentStarts)
            {
                Tuple<object, string> key = Tuple.Create(owner, category);
                started = s_segmentStarts.TryGetValue(key, out start);
                s_segmentStarts.Remove(key);
            }
            string elapsed = started
                ? string.Format("{0:F3} ms", (Stopwatch.GetTimestamp() - start) * 1000.0 / Stopwatch.Frequency)
                : null;
            Write(owner, category, "stop", status, message, elapsed);
        }

        public static void Mark(object owner, string category, string status, string message = null)
        {
            if (StatsDebugSwitch.TraceVerbose)
            {
                Write(owner, category, "mark", status, message);
            }
        }

        public static void Mark(object owner, ScpiDiagCategories category, string status, string message = null)
        {
            Mark(owner, category.ToString(), status, message);
        }

        private static void Write(object owner, string category, string kind, params string[] details)
        {
            string text = string.Join(", ", details.Where(d => !string.IsNullOrEmpty(d)));
            Trace.WriteLine(owner + " " + category + " " + kind + (text.Length > 0 ? ": " + text : ""), "ScpiDiag");
        }
    }
}
