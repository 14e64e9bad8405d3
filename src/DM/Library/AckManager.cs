using System.Collections.Concurrent;

namespace DM.Library
{
    /// <summary>
    /// Acknowledgement states of messages held in PendingAck. A script, or the REST route
    /// messages/state, reports CompleteAck or FailedAck with Set; the named queue polls State.
    /// </summary>
    public static class AckManager
    {
        private static readonly ConcurrentDictionary<long, string> _states = new ConcurrentDictionary<long, string>();

        public static void Set(long id, string status)
        {
            _states[id] = status;
        }

        /// <summary>The state last set for the message, or "None".</summary>
        public static string State(long id)
        {
            string status;
            return _states.TryGetValue(id, out status) ? status : "None";
        }

        public static void Remove(long id)
        {
            string status;
            _states.TryRemove(id, out status);
        }
    }
}
