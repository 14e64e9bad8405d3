/*
 * Data returned by the monitoring routes: run counters per script, the details of a script failure
 * to report, and the service summary. ExecutionTime is a running total, so an average needs the
 * count. For example, 4 runs totalling 1000 ms average 250 ms. The DateTime members that are not
 * nullable read as DateTime.MinValue until they are set.
 */
using System;

namespace DM.Library.Domain
{
    /// <summary>Run counters of one script.</summary>
    public class ScriptStatistic
    {
        /// <summary>
        /// Leaves Name null.
        /// </summary>
        public ScriptStatistic()
        {
        }

        public ScriptStatistic(string name)
        {
            Name = name;
        }

        public string Name { get; set; }
        public string State { get; set; }
        public long ExecutionCount { get; set; }
        /// <summary>Total milliseconds over all runs.</summary>
        public long ExecutionTime { get; set; }
        public long FailureCount { get; set; }
        /// <summary>
        /// DateTime.MinValue here means no failure has been recorded.
        /// </summary>
        public DateTime FailureTime { get; set; }
        public DateTime LastExecutionTime { get; set; }
        public DateTime LastSuccessfulExecutionTime { get; set; }
        /// <summary>
        /// Nullable, unlike the other times, so the absence of a value can be shown.
        /// </summary>
        public DateTime? NextExecutionTime { get; set; }
        public string LastErrorString { get; set; }
    }

    /// <summary>A script failure waiting to be reported by mail and SMS.</summary>
    public class FailureNotificationArgs
    {
        public ScriptStatistic Statistics { get; set; }
        public string ErrorMessage { get; set; }
        public string StackTrace { get; set; }
        public DispatchMessageType MessageType { get; set; }
        /// <summary>
        /// The id of the message whose run failed.
        /// </summary>
        public long DispatchMessageId { get; set; }
        public string Data { get; set; }
    }

    public class ServiceStatus
    {
        public long ActiveMessages { get; set; }
        public long PendingAckCount { get; set; }
        public long TodayErrorCount { get; set; }
        public long TodayMessageCount { get; set; }
        /// <summary>
        /// Held as a whole number of megabytes.
        /// </summary>
        public long MBUsed { get; set; }
        public string Version { get; set; }
    }
}
