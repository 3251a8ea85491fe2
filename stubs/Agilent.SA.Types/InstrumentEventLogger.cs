// Stand-in for the instrument event (x-ray) logger: while x-ray recording is on, the engine sends it named events
// with their parameters. Here recording is on when Switch is at Info or above, and each event is written to
// System.Diagnostics.Trace.
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;

namespace Agilent.SA.Types
{
    public static class InstrumentEventLogger
    {
        public static readonly TraceSwitch Switch = new TraceSwitch("InstrumentEventLogger", "X-ray event recording");

        public static bool IsRecording
        {
            get { return Switch.TraceInfo; }
        }

        public static void SendXRayInformation(string eventName, IDictionary<string, object> information)
        {
            if (IsRecording)
            {
                Write(eventName, information.Select(p => p.Key + "=" + Format(p.Value)));
            }
        }

        /// <summary>Sends the public properties of obj as one event.</summary>
        public static void SendObjToXRayIfLogging(object obj, string eventName)
        {
            if (!IsRecording)
            {
                return;
            }
            var values = new List<string>();
            foreach (PropertyInfo property in obj.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance))
            {
                if (!property.CanRead || property.GetIndexParameters().Length > 0)
                {
                    continue;
                }
                object value;
                try
                {
                    value = property.GetValue(obj, null);
                }
                catch (TargetInvocationException e)
                {
                    value = e.InnerException.GetType().Name;
                }
                values.Add(property.Name + "=" + Format(value));
            }
            Write(eventName, values);
        }

        private static string Format(object value)
        {
            var list = value as System.Collections.IEnumerable;
            if (list != null && !(value is string))
            {
                return "[" + string.Join(" ", list.Cast<object>()) + "]";
            }
            return value == null ? "null" : value.ToString();
        }

        private static void Write(string eventName, IEnumerable<string> values)
        {
            Trace.WriteLine(eventName + ": " + string.Join(", ", values), "XRay");
        }
    }
}
