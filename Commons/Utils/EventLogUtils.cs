using System;
using System.Diagnostics;
using IXVEVO.TouchpointAnalyticsClient.Commons.Objects;
using log4net;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.Utils
{
    /// <summary>
    /// Writes the client's entries to the system event log. It is called from catch blocks, so it
    /// never throws: a failure to write is only logged.
    /// </summary>
    public static class EventLogUtils
    {
        private static readonly ILog LOG = LogManager.GetLogger(typeof(EventLogUtils));

        /// <summary>
        /// Event source of the client's own entries.
        /// </summary>
        public const string DEFAULT_SOURCE = "Touchpoint Analytics Client";

        /// <summary>
        /// Log that receives entries when no other log is named.
        /// </summary>
        public const string DEFAULT_LOG = "Application";

        /// <summary>
        /// Writes <paramref name="message"/> with <paramref name="type"/> under the client's source.
        /// When a component (<paramref name="source"/>, e.g. a provider) is named, a second entry is
        /// written for it with <paramref name="sourceType"/>, under <paramref name="eventSource"/>
        /// (the component name by default) in <paramref name="logName"/> (the Application log by default).
        /// </summary>
        public static void WriteEntryInEvents(string message, EventLogEntryType type, WindowsEventCodes code,
            string source = null, EventLogEntryType sourceType = EventLogEntryType.Information,
            string eventSource = null, string logName = null)
        {
            Write(DEFAULT_SOURCE, DEFAULT_LOG, message, type, code);
            if (!string.IsNullOrEmpty(source))
            {
                Write(eventSource ?? source, logName ?? DEFAULT_LOG, string.Format("[{0}] {1}", source, message), sourceType, code);
            }
        }

        private static void Write(string source, string logName, string message, EventLogEntryType type, WindowsEventCodes code)
        {
            try
            {
                if (!EventLog.SourceExists(source))
                {
                    EventLog.CreateEventSource(source, logName);
                }
                EventLog.WriteEntry(source, message, type, (int)code);
            }
            catch (Exception e)
            {
                LOG.WarnFormat("Unable to write event {0} ({1}) to the event log: {2}", (int)code, message, e.Message);
            }
        }
    }
}
