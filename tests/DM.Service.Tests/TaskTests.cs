using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using DM.Library.Collections.Threaded;
using DM.Library.DataAccess.Adapter;
using DM.Library.Domain;
using Newtonsoft.Json;
using Xunit;

namespace DM.Service.Tests
{
    public class TaskTests
    {
        const string Quick = "using System.Threading; using DM.Library.Scripting; " +
            "public class Quick : ITaskScript { public void Execute(EventWaitHandle taskAlive) { } }";
        const string Failing = "using System.Threading; using DM.Library.Scripting; " +
            "public class Failing : ITaskScript { public void Execute(EventWaitHandle taskAlive) { throw new System.Exception(\"task failed on purpose\"); } }";

        internal static void Wait(Func<bool> condition, int seconds = 10)
        {
            var end = DateTime.UtcNow.AddSeconds(seconds);
            while (!condition())
            {
                Assert.True(DateTime.UtcNow < end, "timed out");
                Thread.Sleep(100);
            }
        }

        static DispatchMessageType Task(string name, string script, string configuration)
        {
            return new DispatchMessageType { Name = name, MessageType = "Task", Script = script, Version = 1, Configuration = configuration, Active = 1 };
        }

        /// <summary>Stores the tasks, compiles production and starts the tasks as the window's RecompileComplete handler does.</summary>
        static TaskScriptExecutionProcessor StartTasks(params DispatchMessageType[] tasks)
        {
            TestDatabase.Clear();
            foreach (var t in tasks)
                DispatchMessageTypeAdapter.Save(t);
            if (Program.ServerContext == null)
                Program.ServerContext = new DispatchMessageContext();
            if (FormMainWindow.Messages == null)
                FormMainWindow.Messages = new TQueue<DispatchMessage>();
            if (Program.MessageEventInstance == null)
                Program.MessageEventInstance = new MessageEventProcessor();
            if (Program.TaskProcessor == null)
                Program.TaskProcessor = new TaskScriptExecutionProcessor();
            var mep = Program.MessageEventInstance;
            Wait(() => mep.productionReady, 30);
            Assert.True(mep.CompileProduction());
            Program.TaskProcessor.InitializeScripts(mep.MessageTypes.Values.Where(a => a.MessageType.StartsWith("Task") && a.Active == 1).ToList());
            return Program.TaskProcessor;
        }

        static ScriptStatistic Stat(string name)
        {
            return Program.MessageEventInstance.MessageStatistics[name];
        }

        [Fact]
        public void ContinuousTaskRunsPausesResumesAndStops()
        {
            var tasks = StartTasks(Task("TaskLoop", Quick, "{\"IntervalInSeconds\": 1, \"ExecuteOnStartup\": true}"));
            var stat = Stat("TaskLoop");
            Wait(() => stat.ExecutionCount >= 2 && stat.LastSuccessfulExecutionTime > DateTime.MinValue);
            var control = new DispatchManagementControlProcessor();

            Assert.Equal("Paused", control.ExecuteScriptAction("pause", "TaskLoop").State);
            Thread.Sleep(1500);
            var count = stat.ExecutionCount;
            Thread.Sleep(2500);
            Assert.Equal(count, stat.ExecutionCount);
            Assert.Equal("Paused", stat.State);

            control.ExecuteScriptAction("resume", "TaskLoop");
            Wait(() => stat.ExecutionCount > count);

            var container = tasks.GetTask("TaskLoop");
            control.ExecuteScriptAction("stop", "TaskLoop");
            Assert.False(container.ActiveThread.IsAlive);
            Assert.Null(tasks.GetTask("TaskLoop"));
            Assert.Equal(0, TestDatabase.Execute("SELECT active FROM dispatch_message_type WHERE name = 'TaskLoop'"));
        }

        [Fact]
        public void IntervalTaskRunsWhenDueAndItsNextTimeIsKeptInTheStateFile()
        {
            // The processor's own expression: beside the exe, where BaseDirectory ends with a separator.
            var stateFile = AppDomain.CurrentDomain.BaseDirectory + "TaskState.json";
            var saved = DateTimeOffset.Now.AddHours(1);
            File.WriteAllText(stateFile, JsonConvert.SerializeObject(new Dictionary<string, DateTimeOffset> { { "TaskLater", saved } }));
            // TaskDue has no saved time: it is due at today's midnight (UTC) plus its interval.
            var tasks = StartTasks(Task("TaskDue", Quick, "{\"IntervalInSeconds\": 1, \"RunTaskAtIntervalOnly\": true}"),
                Task("TaskLater", Quick, "{\"IntervalInSeconds\": 1, \"RunTaskAtIntervalOnly\": true, \"ExecuteOnStartup\": true}"));

            Wait(() => Stat("TaskLater").LastSuccessfulExecutionTime > DateTime.MinValue);
            Assert.Equal(0, Stat("TaskDue").ExecutionCount);

            tasks.CheckForIdleTasks();
            Wait(() => Stat("TaskDue").LastSuccessfulExecutionTime > DateTime.MinValue);
            var state = JsonConvert.DeserializeObject<Dictionary<string, DateTimeOffset>>(File.ReadAllText(stateFile));
            Assert.Equal(new DateTimeOffset(DateTime.Today.AddDays(1).AddSeconds(1)), state["TaskDue"]);
            Assert.Equal(saved, state["TaskLater"]);

            tasks.CheckForIdleTasks();
            Thread.Sleep(500);
            Assert.Equal(1, Stat("TaskDue").ExecutionCount);
            Assert.Equal(1, Stat("TaskLater").ExecutionCount);
            tasks.Stop();
        }

        [Fact]
        public void FailingTaskIsCountedAndNotifiedOncePerDelay()
        {
            var tasks = StartTasks(Task("TaskFails", Failing,
                "{\"IntervalInSeconds\": 1, \"ExecuteOnStartup\": true, \"NotifyOnFailure\": \"tasks@localhost\", \"SMSNotifyOnFailure\": \"\"}"));
            var stat = Stat("TaskFails");
            Func<int> mails = () => Regex.Matches(File.ReadAllText("/tmp/smtp.log"), "Subject: AiL: TaskFails TASK experienced a failure").Count;
            var before = mails();

            Wait(() => stat.FailureCount >= 1);
            tasks.ProcessFailedMessageQueue();
            Wait(() => stat.FailureCount >= 3);
            tasks.ProcessFailedMessageQueue();
            tasks.Stop();

            Assert.Equal("task failed on purpose", stat.LastErrorString);
            Assert.Equal(before + 1, mails());
        }
    }
}
