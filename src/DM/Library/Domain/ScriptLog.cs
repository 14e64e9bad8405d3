using System;
using DM.Library.Collections.Threaded;

namespace DM.Library.Domain
{
    public class ScriptLogMessage
    {
        public string Category { get; set; }
        public ScriptLogSeverityEnum LogLevel { get; set; }
        public string LogMessage { get; set; }
        public DateTime Timestamp { get; set; }
    }

    /// <summary>A log entry on its way to the window's log list.</summary>
    public class ScriptLogMessageArgs : EventArgs
    {
        public ScriptLogMessage LogEntry { get; set; }
        public DispatchMessage SourceMessage { get; set; }

        public static ScriptLogMessageArgs Create(ScriptLogSeverityEnum level, string message, string category)
        {
            return new ScriptLogMessageArgs
            {
                LogEntry = new ScriptLogMessage
                {
                    Category = category,
                    LogLevel = level,
                    LogMessage = message,
                    Timestamp = DateTime.UtcNow
                }
            };
        }

        /// <summary>
        /// The level is read by name, case aside; a first argument that names no level is taken
        /// as the category of an Information entry.
        /// </summary>
        public static ScriptLogMessageArgs Create(string level, string message, string category = null)
        {
            ScriptLogSeverityEnum severity;
            if (!Enum.TryParse(level, true, out severity) || !Enum.IsDefined(typeof(ScriptLogSeverityEnum), severity))
            {
                severity = ScriptLogSeverityEnum.Information;
                category = category ?? level;
            }
            return Create(severity, message, category);
        }
    }

    /// <summary>The queues and statistics shared by the processors, the data sources and the window.</summary>
    public class DispatchMessageContext
    {
        public DispatchMessageContext()
        {
            LoggingQueue = new TQueue<ScriptLogMessageArgs>();
            Queue = new TQueue<DispatchMessage>();
            DataCollectorStats = new TDictionary<string, object>();
        }

        public TQueue<ScriptLogMessageArgs> LoggingQueue { get; private set; }
        public TQueue<DispatchMessage> Queue { get; private set; }
        public TDictionary<string, object> DataCollectorStats { get; private set; }
    }
}
