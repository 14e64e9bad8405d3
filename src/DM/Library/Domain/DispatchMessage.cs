/*
 * Holds a stored message, the text values its Status can take, and the per-message options it
 * carries as JSON. The status constants have the same text as the ScriptStatusEnum names, so
 * ScriptEngine.Execute can write a script's returned enum into Status with ToString. GetArguments
 * and SetArguments convert between the Arguments text and DispatchMessageArguments through
 * Newtonsoft.Json. The remaining classes are small bodies and results of the REST operations.
 */
using System;
using Newtonsoft.Json;

namespace DM.Library.Domain
{
    /// <summary>A message stored in the message table and run by the event script of its Name.</summary>
    public class DispatchMessage
    {
        /// <summary>
        /// Status is plain text, and nothing here limits it to these values.
        /// </summary>
        public const string StatusNotProcessed = "NotProcessed";
        public const string StatusProcessing = "Processing";
        public const string StatusExecuting = "Executing";
        public const string StatusComplete = "Complete";
        public const string StatusCompleteAck = "CompleteAck";
        public const string StatusPendingAck = "PendingAck";
        public const string StatusFailed = "Failed";
        public const string StatusFailedAck = "FailedAck";
        public const string StatusRedo = "Redo";
        public const string StatusBlocking = "Blocking";
        public const string StatusReDoBlocking = "ReDoBlocking";
        public const string StatusCancelled = "Cancelled";
        public const string StatusExpired = "Expired";
        public const string StatusAborted = "Aborted";
        public const string StatusDelete = "Delete";

        public long Id { get; set; }
        public string Name { get; set; }
        public string Status { get; set; }
        public string Errors { get; set; }
        public string Data { get; set; }
        public string Source { get; set; }
        public string Arguments { get; set; }
        public string UserDefinedKey { get; set; }
        public DateTime CreateTime { get; set; }
        public DateTime? ProcessedTime { get; set; }
        public DateTime? DoNotProcessUntil { get; set; }

        public DateTime? DoNotProcessUntilLocal
        {
            // Null stays null. A value whose Kind is Unspecified is treated as UTC by ToLocalTime.
            get { return DoNotProcessUntil?.ToLocalTime(); }
        }

        /// <summary>The parsed Arguments; empty arguments when there are none or they are not JSON.</summary>
        public DispatchMessageArguments GetArguments()
        {
            // Blank or whitespace text gives default arguments: the nullable options are null and
            // AutoQueueTimeout is 0.
            if (string.IsNullOrWhiteSpace(Arguments))
                return new DispatchMessageArguments();
            try
            {
                // Newtonsoft returns null for the JSON text "null", so the fallback still gives an
                // object.
                return JsonConvert.DeserializeObject<DispatchMessageArguments>(Arguments) ?? new DispatchMessageArguments();
            }
            catch (JsonException)
            {
                // Malformed text yields defaults instead of an exception, so a bad Arguments value
                // never stops a caller that reads its options.
                return new DispatchMessageArguments();
            }
        }

        public void SetArguments(DispatchMessageArguments args)
        {
            // Every member is written, nulls included, and any earlier text is replaced.
            // SetArguments(null) writes "null", which GetArguments reads back as default
            // arguments.
            Arguments = JsonConvert.SerializeObject(args);
        }
    }

    /// <summary>The per-message options carried as JSON in DispatchMessage.Arguments.</summary>
    public class DispatchMessageArguments
    {
        public long? RetryFailedInSecs { get; set; }
        public int? RetryFailedMessages { get; set; }
        public string TargetQueueName { get; set; }
        /// <summary>
        /// This field is not nullable, so a missing value reads as 0.
        /// </summary>
        public long AutoQueueTimeout { get; set; }
    }

    /// <summary>A message and the script type it runs on.</summary>
    public class ScriptExecutionArgs
    {
        public DispatchMessageType MessageType { get; set; }
        public DispatchMessage Message { get; set; }
    }

    public class CancelMessage
    {
        public long Id { get; set; }
    }

    public class CancelQueueMessage
    {
        public string QueueName { get; set; }
        public string CancelledBy { get; set; }
    }

    /// <summary>Search fields of messages/find; each one left empty is not used.</summary>
    public class SearchArguments
    {
        public string Name { get; set; }
        public string Status { get; set; }
        public string UserDefinedKey { get; set; }
        public string Source { get; set; }
        public string Data { get; set; }
        public DateTime? FromTime { get; set; }
        public DateTime? ToTime { get; set; }
        public int MaxRows { get; set; }
    }

    public class StateEntry
    {
        public DateTime CreateTime { get; set; }
        public string Item { get; set; }
        public string StateValue { get; set; }
    }
}
