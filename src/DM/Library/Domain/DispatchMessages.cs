/*
 * Request bodies for messages/state, messages/create and queues/clearlock. Each one binds to the
 * parameter msg in IDispatchManagementControl, so a client sends its fields nested under "msg",
 * for example {"msg": {"Ids": [1, 2], "Status": "Redo"}}.
 */
using System.Collections.Generic;

namespace DM.Library.Domain.DispatchMessages
{
    /// <summary>Sets the status of the listed messages (messages/state).</summary>
    public class ResetMessageList
    {
        public List<long> Ids { get; set; }
        public string Status { get; set; }
    }

    /// <summary>A message to create (messages/create).</summary>
    public class ExecuteScriptMessage
    {
        public long Id { get; set; }
        public string Name { get; set; }
        public string Source { get; set; }
        public string Context { get; set; }
        public string UserDefinedKey { get; set; }
        public string Arguments { get; set; }
    }

    public class ClearQueueLockMessage
    {
        public string QueueName { get; set; }
        public bool Reset { get; set; }
    }
}
