// Stand-in for the platform's diagnostic trace switch: a plain System.Diagnostics.TraceSwitch (level Off unless
// the application configuration or the engine sets it).
using System.Diagnostics;

namespace Agilent.SA.Utils
{
    public class DiagTraceSwitch : TraceSwitch
    {
        public DiagTraceSwitch(string displayName, string description)
            : base(displayName, description)
        {
        }
    }
}
