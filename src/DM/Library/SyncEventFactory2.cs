using System;
using System.Collections.Generic;
using System.Threading;

namespace DM.Library
{
    /// <summary>
    /// Named wait handles. Each handle made here is kept by name, so a later OpenExisting in this
    /// process finds it even where the runtime (Mono) does not share named events.
    /// </summary>
    public static class SyncEventFactory2
    {
        private static readonly Dictionary<string, EventWaitHandle> _handles = new Dictionary<string, EventWaitHandle>();

        /// <summary>Returns the handle of that name, or null when none exists.</summary>
        public static EventWaitHandle OpenExisting(string name)
        {
            lock (_handles)
            {
                EventWaitHandle handle;
                if (_handles.TryGetValue(name, out handle))
                    return handle;
                try
                {
                    return EventWaitHandle.TryOpenExisting(name, out handle) ? handle : null;
                }
                catch (Exception)
                {
                    return null;
                }
            }
        }

        /// <summary>Opens or creates an unsignalled manual-reset handle.</summary>
        public static EventWaitHandle OpenOrCreate(string name)
        {
            return OpenOrCreate(name, false, EventResetMode.ManualReset);
        }

        public static EventWaitHandle OpenOrCreate(string name, bool initialState, EventResetMode mode)
        {
            lock (_handles)
            {
                var handle = OpenExisting(name);
                if (handle == null)
                {
                    try
                    {
                        handle = new EventWaitHandle(initialState, mode, name);
                    }
                    catch (NotSupportedException)
                    {
                        handle = new EventWaitHandle(initialState, mode);
                    }
                    _handles[name] = handle;
                }
                return handle;
            }
        }
    }
}
