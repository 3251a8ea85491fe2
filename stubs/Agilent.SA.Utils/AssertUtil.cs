// Stand-in for the platform's debug assertion helper. A failed assertion writes its context, message and detail
// (and the exception that caused it, if any) to Trace; it throws only when the caller asks for it with onAssertException_CrashTheProgram_NotifyWatson: true.
using System;
using System.Diagnostics;

namespace Agilent.SA.Utils
{
    public static class AssertUtil
    {
        /// <summary>An assertion that has already failed: reports the message.</summary>
        public static void DebugAssert(string message)
        {
            DebugAssert(message, false);
        }

        public static void DebugAssert(string context, bool condition, string message = null, string detail = null,
            Exception exception = null, bool? onAssertException_CrashTheProgram_NotifyWatson = null)
        {
            if (condition)
            {
                return;
            }
            string text = "Assertion failed: " + context;
            if (!string.IsNullOrEmpty(message))
            {
                text += ": " + message;
            }
            if (!string.IsNullOrEmpty(detail))
            {
                text += " (" + detail + ")";
            }
            if (exception != null)
            {
                text += " " + exception.GetType().Name + ": " + exception.Message;
            }
            Trace.WriteLine(text, "AssertUtil");
            if (onAssertException_CrashTheProgram_NotifyWatson == true)
            {
                throw new InvalidOperationException(text);
            }
        }
    }
}
