using System.Diagnostics;
using System.Threading;
using Agilent.Physics;

namespace Agilent.SA.MAC
{
    /// <summary>
    /// Diagnostic helpers of the acquisition layer.
    /// </summary>
    public static class Diagnostics
    {
        /// <summary>
        /// Starts at 0, so the first id handed out is 1.
        /// </summary>
        private static int _lastId;

        /// <summary>
        /// A new id for an acquisition buffer or bucket provider instance.
        /// </summary>
        public static int NextID
        {
            // Interlocked.Increment keeps ids unique across threads. After Int32.MaxValue the
            // value wraps to Int32.MinValue.
            get { return Interlocked.Increment(ref _lastId); }
        }

        /// <summary>
        /// Writes the physics messages of a result to the trace output.
        /// </summary>
        public static void ReportPhysicsErrors(PhysicsInformation[] information, string context)
        {
            // An empty array writes nothing. A null array throws NullReferenceException.
            foreach (PhysicsInformation info in information)
            {
                Trace.WriteLine(string.Format("{0}: physics {1} {2}: {3}", context, info.Severity, info.Number, info.Text));
            }
        }
    }
}
