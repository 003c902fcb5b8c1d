using System;
using System.Diagnostics;
using IXVEVO.TouchpointAnalyticsClient.Commons.Configuration;
using log4net;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.Utils
{
    /// <summary>
    /// Writes entries to the Windows event log; a failure is logged, never thrown.
    /// </summary>
    public static class EventLogUtils
    {
        private static readonly ILog LOG = LogManager.GetLogger(typeof (EventLogUtils));

        /// <summary>
        /// Writes under the application's name in the Application log.
        /// </summary>
        public static void WriteEntryInEvents(string message, EventLogEntryType entryType, WindowsEventCodes eventCode)
        {
            WriteEntryInEvents(message, entryType, eventCode, null, entryType,
                TouchpointAnalyticsClientConstants.ApplicationName, "Application");
        }

        /// <summary>
        /// Writes the message, prefixed with the class name, as an entry of the given type whose id
        /// is the event code, creating the source in the log when needed. sourceEntryType is the
        /// type the callers give for the source; every caller passes entryType again.
        /// </summary>
        public static void WriteEntryInEvents(string message, EventLogEntryType entryType, WindowsEventCodes eventCode,
            string className, EventLogEntryType sourceEntryType, string source, string logName)
        {
            try
            {
                if (!EventLog.SourceExists(source))
                {
                    EventLog.CreateEventSource(source, logName);
                }

                var text = className == null ? message : className + ": " + message;
                EventLog.WriteEntry(source, text, entryType, (int)eventCode);
            }
            catch (Exception ex)
            {
                LOG.Warn("Unable to write to the event log: " + ex.Message);
            }
        }
    }
}
