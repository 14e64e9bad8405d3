/*
 * Drives task scripts through TaskScriptExecutionProcessor. The tests cover a continuous task that
 * runs, pauses, resumes and stops, and interval tasks whose next run time is read from and written
 * to TaskState.json beside the executable. They also cover failure counting, with mail and SMS
 * notifications counted in the SMTP log, a task with an unreadable interval, and a task both
 * started by name and reloaded. Each test stores its tasks, starts the harness and waits for the
 * production compile through StartTasks, then stops the harness in finally.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using DM.Library.Domain;
using DM.Library.Scripting;
using Newtonsoft.Json;
using Xunit;

namespace DM.Service.Tests
{
    /// <summary>Task scripts run by TaskScriptExecutionProcessor, started as the window starts them after the production compile.</summary>
    public class TaskTests
    {
        /// <summary>
        /// Returns at once, so each run succeeds without delay.
        /// </summary>
        const string Quick = "using System.Threading; using DM.Library.Scripting; " +
            "public class Quick : ITaskScript { public void Execute(EventWaitHandle taskAlive) { } }";
        /// <summary>
        /// Throws on every run, feeding the failure count and notifications.
        /// </summary>
        const string Failing = "using System.Threading; using DM.Library.Scripting; " +
            "public class Failing : ITaskScript { public void Execute(EventWaitHandle taskAlive) { throw new System.Exception(\"task failed on purpose\"); } }";

        /// <summary>Stores the tasks, starts the service and, once its compile is done, hands the tasks over as FormMainWindow's RecompileComplete handler does.</summary>
        static TaskScriptExecutionProcessor StartTasks(params (string Name, string Script, string Configuration)[] tasks)
        {
            TestDatabase.Clear();
            foreach (var t in tasks)
                ServiceHarness.AddScript(t.Name, "Task", t.Script, t.Configuration);
            ServiceHarness.Start();
            var mep = Program.MessageEventInstance;
            Assert.True(ServiceHarness.WaitFor(() => mep.productionReady));
            // Both Task and TaskSinglton kinds start with "Task"; inactive types are left out.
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
            var tasks = StartTasks(("TaskLoop", Quick, "{\"IntervalInSeconds\": 1, \"ExecuteOnStartup\": true}"));
            try
            {
                var stat = Stat("TaskLoop");
                // Two runs and a recorded success show the loop is running on its one-second
                // interval.
                Assert.True(ServiceHarness.WaitFor(() => stat.ExecutionCount >= 2 && stat.LastSuccessfulExecutionTime > DateTime.MinValue));
                var control = new DispatchManagementControlProcessor();

                Assert.Equal("Paused", control.ExecuteScriptAction("pause", "TaskLoop").State);
                // A run under way at the pause is given time to end before the count is sampled;
                // the next 2.5 s, over two intervals, must add none.
                Thread.Sleep(1500);
                var count = stat.ExecutionCount;
                Thread.Sleep(2500);
                Assert.Equal(count, stat.ExecutionCount);
                Assert.Equal("Paused", stat.State);

                control.ExecuteScriptAction("resume", "TaskLoop");
                Assert.True(ServiceHarness.WaitFor(() => stat.ExecutionCount > count, 10));

                // Taken before stop, since GetTask answers null once the task is stopped.
                var container = tasks.GetTask("TaskLoop");
                control.ExecuteScriptAction("stop", "TaskLoop");
                // The task's thread has ended by the time stop returns, and stop also sets active
                // to 0 in the database.
                Assert.False(container.ActiveThread.IsAlive);
                Assert.Null(tasks.GetTask("TaskLoop"));
                Assert.Equal(0, TestDatabase.Execute("SELECT active FROM dispatch_message_type WHERE name = 'TaskLoop'"));
            }
            finally
            {
                ServiceHarness.Stop();
            }
        }

        [Fact]
        public void IntervalTaskRunsWhenDueAndItsNextTimeIsKeptInTheStateFile()
        {
            // The processor's own expression: beside the exe, where BaseDirectory ends with a separator.
            var stateFile = AppDomain.CurrentDomain.BaseDirectory + "TaskState.json";
            // An hour ahead, so TaskLater is not due by its saved time.
            var saved = DateTimeOffset.Now.AddHours(1);
            File.WriteAllText(stateFile, JsonConvert.SerializeObject(new Dictionary<string, DateTimeOffset> { { "TaskLater", saved } }));
            // TaskDue has no saved time, so it is due at today's local midnight plus its interval.
            var tasks = StartTasks(("TaskDue", Quick, "{\"IntervalInSeconds\": 1, \"RunTaskAtIntervalOnly\": true}"),
                ("TaskLater", Quick, "{\"IntervalInSeconds\": 1, \"RunTaskAtIntervalOnly\": true, \"ExecuteOnStartup\": true}"));
            try
            {
                // TaskLater still runs once at startup through ExecuteOnStartup, while TaskDue,
                // without it, has not run before the idle check.
                Assert.True(ServiceHarness.WaitFor(() => Stat("TaskLater").LastSuccessfulExecutionTime > DateTime.MinValue, 10));
                Assert.Equal(0, Stat("TaskDue").ExecutionCount);

                tasks.CheckForIdleTasks();
                Assert.True(ServiceHarness.WaitFor(() => Stat("TaskDue").LastSuccessfulExecutionTime > DateTime.MinValue, 10));
                var state = JsonConvert.DeserializeObject<Dictionary<string, DateTimeOffset>>(File.ReadAllText(stateFile));
                // With an interval of 1 s, TaskDue's next time after its run is tomorrow's local
                // midnight plus one second.
                Assert.Equal(new DateTimeOffset(DateTime.Today.AddDays(1).AddSeconds(1)), state["TaskDue"]);
                // The startup run leaves TaskLater's saved time as it was.
                Assert.Equal(saved, state["TaskLater"]);

                // A second check starts neither task: TaskDue's next time is tomorrow and
                // TaskLater's an hour away, so both counts stay at 1.
                tasks.CheckForIdleTasks();
                Thread.Sleep(500);
                Assert.Equal(1, Stat("TaskDue").ExecutionCount);
                Assert.Equal(1, Stat("TaskLater").ExecutionCount);
            }
            finally
            {
                ServiceHarness.Stop();
            }
        }

        [Fact]
        public void FailingTaskIsCountedAndNotifiedOncePerDelay()
        {
            // Counts failure mails by subject in the SMTP log, which keeps earlier runs' mails,
            // hence the baseline taken first.
            Func<int> mails = () => Regex.Matches(File.ReadAllText("/tmp/smtp.log"), "Subject: AiL: TaskFails TASK experienced a failure").Count;
            var before = mails();
            var tasks = StartTasks(("TaskFails", Failing,
                "{\"IntervalInSeconds\": 1, \"ExecuteOnStartup\": true, \"NotifyOnFailure\": \"tasks@localhost\", \"SMSNotifyOnFailure\": \"\"}"));
            try
            {
                var stat = Stat("TaskFails");
                // The message processor's loop hands the failures to ProcessFailedMessageQueue.
                Assert.True(ServiceHarness.WaitFor(() => stat.FailureCount >= 3 && mails() == before + 1, 15));
                // Processing the queue again by hand must not send another.
                tasks.ProcessFailedMessageQueue();
                Assert.Equal(before + 1, mails());
                Assert.Equal("task failed on purpose", stat.LastErrorString);
            }
            finally
            {
                ServiceHarness.Stop();
            }
        }

        [Fact]
        public void FailureSmsGoesToTheGlobalNumbersWithoutAJobListAndWhenTheMailIsRefused()
        {
            // Global SMS settings with one number, used for tasks that fall back to them.
            NotificationConfigurationService.Write(new NotificationConfig { SmsSettings = new SmsSettings { Enable = true, PhoneNumbers = { "5550177" }, GatewayDomain = "sms.localhost" } });
            Func<string, string, int> sms = (number, task) => Regex.Matches(File.ReadAllText("/tmp/smtp.log"), "To: " + number + "@sms.localhost\\s+Subject: " + task + "\\s").Count;
            // Baselines for the global number for both tasks and for TaskBadMail's own number.
            var before = new[] { sms("5550177", "TaskNoList"), sms("5550177", "TaskBadMail"), sms("5550178", "TaskBadMail") };
            try
            {
                // TaskNoList names no SMS numbers; TaskBadMail names a mail recipient without a domain, which the mail library refuses.
                StartTasks(("TaskNoList", Failing, "{\"IntervalInSeconds\": 60, \"ExecuteOnStartup\": true}"),
                    ("TaskBadMail", Failing, "{\"IntervalInSeconds\": 60, \"ExecuteOnStartup\": true, \"NotifyOnFailure\": \"ops\", \"SMSNotifyOnFailure\": \"5550178\"}"));
                // TaskNoList's SMS goes to the global number; TaskBadMail's goes to the global
                // number and to its own, after its mail is refused.
                Assert.True(ServiceHarness.WaitFor(() => sms("5550177", "TaskNoList") == before[0] + 1
                    && sms("5550177", "TaskBadMail") == before[1] + 1 && sms("5550178", "TaskBadMail") == before[2] + 1, 15));
            }
            finally
            {
                ServiceHarness.Stop();
                // Removes the global settings so later tests run without SMS.
                File.Delete(NotificationConfigurationService.FileName);
            }
        }

        [Fact]
        public void ATaskWithAnUnreadableIntervalLeavesTheOthersToStart()
        {
            try
            {
                // 1.5 is no whole number of seconds, so TaskHalf cannot start.
                var tasks = StartTasks(("TaskHalf", Quick, "{\"IntervalInSeconds\": 1.5}"),
                    ("TaskNext", Quick, "{\"IntervalInSeconds\": 1, \"ExecuteOnStartup\": true}"));
                // TaskNext starting at all shows that TaskHalf's failure did not stop the rest
                // from loading.
                Assert.True(ServiceHarness.WaitFor(() => Stat("TaskNext").ExecutionCount >= 1, 10));
                Assert.Null(tasks.GetTask("TaskHalf"));
            }
            finally
            {
                ServiceHarness.Stop();
            }
        }

        [Fact]
        public void IntervalTaskStartedByNameAndReloadedStaysOnceOnItsSchedule()
        {
            // An hour in the past, so TaskDaily is overdue on the first check.
            File.WriteAllText(AppDomain.CurrentDomain.BaseDirectory + "TaskState.json",
                JsonConvert.SerializeObject(new Dictionary<string, DateTimeOffset> { { "TaskDaily", DateTimeOffset.Now.AddHours(-1) } }));
            try
            {
                var tasks = StartTasks(("TaskDaily", Quick, "{\"IntervalInSeconds\": 60, \"RunTaskAtIntervalOnly\": true}"));
                // The routes action/start and scripts/{name}/reload.
                new DispatchManagementControlProcessor().ExecuteScriptAction("start", "TaskDaily");
                Program.MessageEventInstance.ReloadScript("TaskDaily");

                tasks.CheckForIdleTasks();
                Assert.True(ServiceHarness.WaitFor(() => Stat("TaskDaily").ExecutionCount >= 1, 10));
                Thread.Sleep(1000);
                // Starting by name and reloading could each schedule the task again; a single run
                // after another second shows it is held once.
                Assert.Equal(1, Stat("TaskDaily").ExecutionCount);
                Assert.Equal(1, TestDatabase.Execute("SELECT active FROM dispatch_message_type WHERE name = 'TaskDaily'"));
            }
            finally
            {
                ServiceHarness.Stop();
            }
        }
    }
}
