using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace DM.Library.Domain
{
    /// <summary>A script: its kind, text, version and JSON configuration.</summary>
    public class DispatchMessageType
    {
        public long Id { get; set; }
        public string Name { get; set; }
        /// <summary>The kind, a MessageTypeEnum name.</summary>
        public string MessageType { get; set; }
        public string Script { get; set; }
        public int Version { get; set; }
        public string Configuration { get; set; }
        public int Active { get; set; }
        public int IsSyncMessage { get; set; }
        public long DispatchMessageScriptId { get; set; }
        public string CompileErrors { get; set; }
        public bool IsPaused { get; set; }
        public ScriptStatistic Statistic { get; set; }

        /// <summary>The key of the compiled assembly in ScriptEngine.Compiled.</summary>
        public string AssemblyName { get { return Name; } }

        /// <summary>The configuration as a dynamic JSON object; a missing member reads as null.</summary>
        public dynamic GetConfiguration()
        {
            if (string.IsNullOrWhiteSpace(Configuration))
                return new JObject();
            return JsonConvert.DeserializeObject<JObject>(Configuration);
        }
    }

    /// <summary>One stored version of a script's text.</summary>
    public class DispatchMessageScript
    {
        public long Id { get; set; }
        public long DispatchMessageTypeId { get; set; }
        public string Script { get; set; }
        public int Version { get; set; }
        public int IsActive { get; set; }
        public DateTime CreateTime { get; set; }
    }

    /// <summary>The configuration members read by the message processor.</summary>
    public class DispatchMessageProperties
    {
        public string TargetSyncQueue { get; set; }
        public long? AutoExpireInSeconds { get; set; }
        public long? RetryFailedInSecs { get; set; }
        public int? RetryFailedMessages { get; set; }
    }

    /// <summary>The configuration members of event and task scripts.</summary>
    public class EventProperties
    {
        public System.Collections.Generic.List<string> AdditionalReferences { get; set; }
        public bool SupressSMSNotify { get; set; }
        public string SMSNotifyOnFailure { get; set; }
        public bool SupressEmailNotify { get; set; }
        public string NotifyOnFailure { get; set; }
    }

    /// <summary>The configuration members of endpoint scripts.</summary>
    public class EndpointProperties
    {
        public bool SupressEmailNotify { get; set; }
        public string NotifyOnFailure { get; set; }
        public long CacheLifeInSeconds { get; set; }
    }

    /// <summary>The configuration members of task scripts.</summary>
    public class TaskScriptProperties
    {
        public int IntervalInSeconds { get; set; }
        public bool RunTaskAtIntervalOnly { get; set; }
        public bool ExecuteOnStartup { get; set; }
    }

    public class ScriptDefinitions
    {
        public System.Collections.Generic.List<string> Status { get; set; }
        public System.Collections.Generic.List<Definition> EventNames { get; set; }
        public System.Collections.Generic.List<Definition> TaskNames { get; set; }
        public System.Collections.Generic.List<Definition> EndPoints { get; set; }
    }

    public class Definition
    {
        public long Id { get; set; }
        public string Name { get; set; }
        public int Version { get; set; }
    }
}
