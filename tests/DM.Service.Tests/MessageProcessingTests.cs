/*
 * Runs the message service end to end. xUnit builds a new instance per test, so each test gets a
 * cleared database, four script types made from two script sources, and a started service; Dispose
 * stops it. Tests insert messages by type name and data, with optional arguments, then wait until
 * the processor brings them to the expected status. Cases covered: failure and expiry, deletion, a
 * delayed retry, and the order of a named queue.
 */
using System;
using System.Linq;
using DM.Library;
using DM.Library.DataAccess.Adapter;
using Xunit;

namespace DM.Service.Tests
{
    /// <summary>Messages inserted into the table are run by MessageEventProcessor, started as Program starts it.</summary>
    public class MessageProcessingTests : IDisposable
    {
        // Returns the status named by the message data; "throw" fails, "flaky" fails on its first run.
        const string StatusScript = @"using System; using DM.Library.Domain; using DM.Library.Scripting;
public class StatusScript : IEventScript {
  static int runs;
  public ScriptStatusEnum Execute(DispatchMessage m) {
    if (m.Data == ""throw"" || (m.Data == ""flaky"" && runs++ == 0)) throw new ApplicationException(""script failed"");
    return m.Data == ""flaky"" ? ScriptStatusEnum.Complete : (ScriptStatusEnum)Enum.Parse(typeof(ScriptStatusEnum), m.Data);
  }
}";

        // Records the order of its runs as states; "block" blocks on its first run.
        const string QueueScript = @"using DM.Library.Domain; using DM.Library.Scripting; using DM.Library.DataAccess.Adapter;
public class QueueScript : IEventScript {
  static bool blocked;
  public ScriptStatusEnum Execute(DispatchMessage m) {
    DispatchMessageStateAdapter.AddState(""order"", m.Data);
    if (m.Data == ""block"" && !blocked) { blocked = true; return ScriptStatusEnum.Blocking; }
    return m.Data == ""ack"" ? ScriptStatusEnum.PendingAck : ScriptStatusEnum.Complete;
  }
}";

        public MessageProcessingTests()
        {
            TestDatabase.Clear();
            // Status and Bare share StatusScript. Expiring adds a 60-second auto-expire setting,
            // and Bare an empty configuration string.
            ServiceHarness.AddScript("Status", "Event", StatusScript);
            ServiceHarness.AddScript("Expiring", "Event", StatusScript, "{\"AutoExpireInSeconds\": 60}");
            ServiceHarness.AddScript("Queue", "Event", QueueScript);
            ServiceHarness.AddScript("Bare", "Event", StatusScript, "");
            ServiceHarness.Start();
        }

        public void Dispose()
        {
            ServiceHarness.Stop();
        }

        [Fact]
        public void PoolMessagesEndWithTheScriptsStatusOrFail()
        {
            var complete = ServiceHarness.AddMessage("Status", "Complete");
            var delete = ServiceHarness.AddMessage("Status", "Delete");
            var failing = ServiceHarness.AddMessage("Status", "throw");
            var undefined = ServiceHarness.AddMessage("Missing", "x");
            // The extra 3600 argument, against Expiring's 60-second limit, makes this message end
            // Expired instead of Complete.
            var expired = ServiceHarness.AddMessage("Expiring", "Complete", null, 3600);

            // The Delete result removes the row, so its status reads null.
            Assert.True(ServiceHarness.WaitFor(() => ServiceHarness.Status(complete) == "Complete"));
            Assert.True(ServiceHarness.WaitFor(() => ServiceHarness.Status(failing) == "Failed"));
            Assert.True(ServiceHarness.WaitFor(() => ServiceHarness.Status(expired) == "Expired"));
            Assert.True(ServiceHarness.WaitFor(() => ServiceHarness.Status(delete) == null));
            Assert.Equal("script failed", DispatchMessageAdapter.Get(failing).Errors);
            // The message of the unregistered type Missing is failed with a fixed error text. It
            // is read here without waiting.
            Assert.Equal("Failed", ServiceHarness.Status(undefined));
            Assert.Equal("Message Missing is undefined", DispatchMessageAdapter.Get(undefined).Errors);
            // Only the throwing Status message counts as a Status failure; the Missing failure is
            // not charged to Status.
            Assert.Equal(1, Program.MessageEventInstance.MessageStatistics["Status"].FailureCount);
        }

        [Fact]
        public void AScriptWithAnEmptyConfigurationCompilesAndRuns()
        {
            var id = ServiceHarness.AddMessage("Bare", "Complete");

            Assert.True(ServiceHarness.WaitFor(() => ServiceHarness.Status(id) == "Complete"));
            // ActiveMessages is back to 0 once the message finishes.
            Assert.Equal(0, Program.MessageEventInstance.ActiveMessages);
        }

        [Fact]
        public void AFailedMessageWithRetriesIsRedoneWhenDue()
        {
            // flaky throws on its first run and completes afterwards. The arguments allow 3
            // retries, 2 seconds apart.
            var id = ServiceHarness.AddMessage("Status", "flaky", "{\"RetryFailedMessages\": 3, \"RetryFailedInSecs\": 2}");

            Assert.True(ServiceHarness.WaitFor(() => ServiceHarness.Status(id) == "Redo"));
            var redo = DispatchMessageAdapter.Get(id);
            // After the first failure the row is Redo, with a hold time set from the retry
            // interval, and the retry count has dropped from 3 to 2.
            Assert.True(redo.DoNotProcessUntil > DateTime.UtcNow.AddSeconds(-1));
            Assert.Equal(2, redo.GetArguments().RetryFailedMessages);

            // Once the hold passes, the row is run again and completes.
            Assert.True(ServiceHarness.WaitFor(() => ServiceHarness.Status(id) == "Complete"));
        }

        [Fact]
        public void ANamedQueueKeepsOrderThroughABlockingRetryAndAPendingAck()
        {
            // All three messages go to queue orders with 1-second retries, added in the order
            // block, ack, last.
            const string queue = "{\"TargetQueueName\": \"orders\", \"RetryFailedInSecs\": 1}";
            var block = ServiceHarness.AddMessage("Queue", "block", queue);
            var ack = ServiceHarness.AddMessage("Queue", "ack", queue);
            var last = ServiceHarness.AddMessage("Queue", "last", queue);

            // block returns Blocking on its first run and completes on the retry. ack then stops
            // at PendingAck, and last waits in Processing behind it.
            Assert.True(ServiceHarness.WaitFor(() => ServiceHarness.Status(ack) == "PendingAck", 60));
            Assert.Equal("Complete", ServiceHarness.Status(block));
            Assert.Equal("Processing", ServiceHarness.Status(last));

            // The acknowledgement is given both in the table and through AckManager.Set, after
            // which last can run.
            TestDatabase.Execute("UPDATE dispatch_message SET status = 'CompleteAck' WHERE id = @p0", ack);
            AckManager.Set(ack, "CompleteAck");

            Assert.True(ServiceHarness.WaitFor(() => ServiceHarness.Status(last) == "Complete", 60));
            Assert.Equal("CompleteAck", ServiceHarness.Status(ack));
            var order = DispatchMessageStateAdapter.Find("order", null).Select(a => a.StateValue);
            // The recorded order shows block twice, once blocked and once retried, then ack and
            // last. No later message ran ahead of an earlier one.
            Assert.Equal(new[] { "block", "block", "ack", "last" }, order);
        }
    }
}
