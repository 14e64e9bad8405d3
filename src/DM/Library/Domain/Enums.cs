namespace DM.Library.Domain
{
    /// <summary>The outcome an event script returns; the names are the message status strings.</summary>
    public enum ScriptStatusEnum
    {
        NotProcessed,
        Processing,
        Executing,
        Complete,
        CompleteAck,
        PendingAck,
        Failed,
        FailedAck,
        Redo,
        Blocking,
        ReDoBlocking,
        Cancelled,
        Expired,
        Aborted,
        Delete
    }

    /// <summary>The kinds of script, stored by name in DispatchMessageType.MessageType.</summary>
    public enum MessageTypeEnum
    {
        Event,
        EventSinglton,
        Task,
        TaskSinglton,
        TaskScript,
        ScheduledTask,
        Endpoint,
        EndpointSinglton,
        SynchronousEndpoint,
        DirectExecution,
        Script
    }

    public enum ScriptLanguageEnum
    {
        CSharp,
        VB
    }

    /// <summary>Levels of the script log, in rising order. Info and Information are one level.</summary>
    public enum ScriptLogSeverityEnum
    {
        Trace,
        Information,
        Info = Information,
        Warning,
        Error,
        Critical,
        Fatal
    }
}
