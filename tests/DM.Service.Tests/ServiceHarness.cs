using System;
using System.Diagnostics;
using System.Threading;
using DM.Library.Collections.Threaded;
using DM.Library.Domain;

namespace DM.Service.Tests
{
    /// <summary>Starts and stops the processors as Program.StartApplication joins them, without the window and listener.</summary>
    internal static class ServiceHarness
    {
        public static void Start()
        {
            FormMainWindow.Messages = new TQueue<DispatchMessage>();
            Program.ServerContext = new DispatchMessageContext();
            Program.MessageEventInstance = new MessageEventProcessor();
            Program.TaskProcessor = new TaskScriptExecutionProcessor();
            Program.ScriptingDataSourceInstance = new ScriptingDataSourceProcessor(Program.ServerContext);
            MessageEventProcessor.NotifyNewMessage();
        }

        public static void Stop()
        {
            Program.MessageEventInstance.ThreadRunning.Set();
            Program.ScriptingDataSourceInstance.ThreadRunning.Set();
            Program.MessageEventInstance.ThreadHandle.Join();
            Program.ScriptingDataSourceInstance.ThreadHandle.Join();
            Program.TaskProcessor.Stop();
        }

        /// <summary>Polls the condition until it holds or the seconds pass; returns whether it held.</summary>
        public static bool WaitFor(Func<bool> condition, int seconds = 30)
        {
            var clock = Stopwatch.StartNew();
            while (!condition())
            {
                if (clock.Elapsed.TotalSeconds > seconds)
                    return false;
                MessageEventProcessor.NotifyNewMessage();
                Thread.Sleep(200);
            }
            return true;
        }

        /// <summary>Stores a production script as a user would, with SQL.</summary>
        public static void AddScript(string name, string kind, string script, string configuration = "{}")
        {
            TestDatabase.Execute(
                "INSERT INTO dispatch_message_type (name, message_type, script, configuration) VALUES (@p0, @p1, @p2, @p3)",
                name, kind, script, configuration);
        }

        /// <summary>Inserts a message as a user would, with SQL, and returns its id.</summary>
        public static long AddMessage(string name, string data, string arguments = null, int ageInSeconds = 0)
        {
            return (long)TestDatabase.Execute(
                "INSERT INTO dispatch_message (name, data, arguments, create_time) VALUES (@p0, @p1, @p2, now() - make_interval(secs => @p3)) RETURNING id",
                name, data, arguments, ageInSeconds);
        }

        public static string Status(long id)
        {
            return (string)TestDatabase.Execute("SELECT status FROM dispatch_message WHERE id = @p0", id);
        }
    }
}
