// Stand-in for the platform's system message log: published messages and exceptions go to Trace, as error,
// warning or information according to their entry type.
using System;
using System.Diagnostics;

namespace Agilent.SA.SystemInternal
{
    public class MessageLogger
    {
        private static readonly MessageLogger _instance = new MessageLogger();

        private MessageLogger()
        {
        }

        public static MessageLogger Instance
        {
            get { return _instance; }
        }

        public void Publish(string message, EventLogEntryType type)
        {
            switch (type)
            {
                case EventLogEntryType.Error:
                case EventLogEntryType.FailureAudit:
                    Trace.TraceError(message);
                    break;
                case EventLogEntryType.Warning:
                    Trace.TraceWarning(message);
                    break;
                default:
                    Trace.TraceInformation(message);
                    break;
            }
        }

        public void PublishException(Exception exception)
        {
            Trace.TraceError(exception.ToString());
        }
    }
}
