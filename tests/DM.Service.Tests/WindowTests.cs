/*
 * Drives FormMainWindow's private handlers by reflection on a form that is built but never shown.
 * The tests cover the message list's display, selection and clearing, the update timer's recovery
 * from a failed pass, and the compile button with the log list filtered by MemoryLogLevel. NewForm
 * stops the form's own timer so the tests alone drain the shared static queues. Native handles are
 * created by reading Handle where selection or Invoke needs them.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using BitFactory.Logging;
using DM.Library.Collections.Threaded;
using DM.Library.Domain;
using Xunit;

namespace DM.Service.Tests
{
    /// <summary>
    /// The main window's handlers, driven directly on a form that is created but not shown
    /// (DISPLAY must name an X server, Xvfb here).
    /// </summary>
    public class WindowTests
    {
        private static T Field<T>(FormMainWindow form, string name)
        {
            // GetField answers null for a wrong name, which then fails here with a
            // NullReferenceException.
            return (T)typeof(FormMainWindow).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
        }

        private static void Call(FormMainWindow form, string name, params object[] args)
        {
            // Invoke wraps an exception thrown by the handler in a TargetInvocationException,
            // which the timer test expects.
            typeof(FormMainWindow).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(form, args);
        }

        private static FormMainWindow NewForm()
        {
            var form = new FormMainWindow();
            // The form's own one-second timer would race the test for the queues.
            Field<System.Timers.Timer>(form, "_UIUpdateTimer").Stop();
            return form;
        }

        [Fact]
        public void MessageListShowsSelectsAndClearsMessages()
        {
            using (var form = NewForm())
            {
                var list = Field<ListView>(form, "listViewMessageList");
                var now = DateTime.UtcNow;
                // 150 characters, longer than the list shows.
                FormMainWindow.Messages.Enqueue(new DispatchMessage { Id = 1, Name = "Orders", Status = "Processing", Data = new string('x', 150), CreateTime = now });
                FormMainWindow.Messages.Enqueue(new DispatchMessage { Id = 2, Name = "Orders", Status = "Executing", Data = "short", CreateTime = now });
                Call(form, "DisplayMessagesInQueue");
                // The same message again, now failed: its row is updated, not added.
                FormMainWindow.Messages.Enqueue(new DispatchMessage { Id = 1, Name = "Orders", Status = "Failed", Errors = "boom", Data = new string('x', 150), CreateTime = now, ProcessedTime = now });
                Call(form, "DisplayMessagesInQueue");

                // Two rows only: the second entry for id 1 updated its row in place.
                Assert.Equal(new[] { "2", "1" }, list.Items.Cast<ListViewItem>().Select(i => i.Text));
                var failed = list.Items[1];
                // The list shows the first 100 characters followed by "...".
                Assert.Equal(new string('x', 100) + "...", failed.SubItems[4].Text);
                Assert.Equal("$TP", failed.SubItems[3].Text);
                Assert.Equal("Failed", failed.SubItems[5].Text);
                // Failed rows are red, the Executing row green.
                Assert.Equal(Color.Red, failed.ForeColor);
                Assert.Equal(Color.Green, list.Items[0].ForeColor);

                // Creating the native handle first lets Selected take effect.
                list.Handle.ToString(); // selection is kept by the native control
                failed.Selected = true;
                Call(form, "listViewMessageList_ItemSelectionChanged", list, new ListViewItemSelectionChangedEventArgs(failed, 1, true));
                // Selecting shows the full data, not the shortened list text, along with the
                // errors.
                Assert.Equal(new string('x', 150), Field<TextBox>(form, "textBoxFeedback").Text);
                Assert.Equal("boom", Field<TextBox>(form, "tbErrors").Text);

                // Finished more than ten minutes ago: cleared; finished just now: kept.
                ((DispatchMessage)failed.Tag).ProcessedTime = now.AddMinutes(-11);
                FormMainWindow.Messages.Enqueue(new DispatchMessage { Id = 3, Name = "Orders", Status = "Complete", Data = "", CreateTime = now, ProcessedTime = now.AddMinutes(-1) });
                Call(form, "DisplayMessagesInQueue");
                // Only id 1 is past ten minutes, so only its row goes; MasterMessageList is left
                // with id 2 alone.
                Call(form, "buttonClearCompleted_Click", null, EventArgs.Empty);
                Assert.Equal(new[] { "3", "2" }, list.Items.Cast<ListViewItem>().Select(i => i.Text));
                Assert.Equal(new long[] { 2 }, FormMainWindow.MasterMessageList.Select(m => m.Id));
            }
        }

        [Fact]
        public void UpdateTimerRunsOnAfterAFailedPass()
        {
            Program.ServerContext = new DispatchMessageContext();
            FormMainWindow.ScriptLibraryIsDirty = false;
            using (var form = NewForm())
            {
                var timer = Field<System.Timers.Timer>(form, "_UIUpdateTimer");
                // The timer starts in the constructor: a pass before the window has its handle
                // fails in Invoke, and the timer must still run on.
                Program.ServerContext.LoggingQueue.Enqueue(ScriptLogMessageArgs.Create(ScriptLogSeverityEnum.Error, "early", "Test"));
                // With no handle yet, the pass fails in Invoke, surfacing here as a
                // TargetInvocationException.
                Assert.Throws<TargetInvocationException>(() => Call(form, "_UIUpdateTimer_Elapsed", timer, null));
                // The failed pass still leaves the timer enabled.
                Assert.True(timer.Enabled);
                timer.Stop();

                form.Handle.ToString();
                Call(form, "_UIUpdateTimer_Elapsed", timer, null);
                // The pass leaves the timer running; it is stopped again so it does not race the
                // check below.
                timer.Stop();
                // The entry queued before the failure is shown once the handle exists.
                Assert.Equal("early", Field<ListView>(form, "listViewLogMessages").Items[0].SubItems[2].Text);
            }
        }

        [Fact]
        public void CompileButtonListsScriptsAndLogsAtMemoryLevel()
        {
            TestDatabase.Clear();
            ServiceHarness.AddScript("Good", "Event", "using DM.Library.Domain; using DM.Library.Scripting; public class Good : IEventScript { public ScriptStatusEnum Execute(DispatchMessage m) { return ScriptStatusEnum.Complete; } }");
            ServiceHarness.AddScript("Bad", "Event", "public class Bad : { }");
            FormMainWindow.Messages = new TQueue<DispatchMessage>();
            Program.ServerContext = new DispatchMessageContext();
            Program.MessageEventInstance = new MessageEventProcessor();
            try
            {
                using (var form = NewForm())
                {
                    // Loads and compiles the production scripts, filling the script list.
                    Call(form, "btnLoadProduction_Click", null, EventArgs.Empty);
                    var scriptList = Field<ListView>(form, "listViewScriptList");
                    scriptList.Handle.ToString();
                    var scripts = scriptList.Items.Cast<ListViewItem>().ToDictionary(i => i.Text);
                    // A script that failed to compile is shown DarkRed.
                    Assert.Equal(Color.DarkRed, scripts["Bad"].BackColor);
                    Assert.NotEqual(Color.DarkRed, scripts["Good"].BackColor);
                    Assert.Equal("", scripts["Good"].SubItems[5].Text);

                    scripts["Good"].Selected = true;
                    // The handler reads the selection itself, so sender and args can be null.
                    Call(form, "listViewScriptList_ItemSelectionChanged", null, null);
                    Assert.Contains("class Good", Field<TextBox>(form, "textBoxScriptView").Text);

                    // Only entries at or above MemoryLogLevel (Info) reach the log list, newest first.
                    Program.ServerContext.LoggingQueue.Enqueue(ScriptLogMessageArgs.Create(ScriptLogSeverityEnum.Trace, "hidden", "Test"));
                    Program.ServerContext.LoggingQueue.Enqueue(ScriptLogMessageArgs.Create(ScriptLogSeverityEnum.Error, "failed", "Test"));
                    // Info lets the Error entry through and holds back the Trace one.
                    FormMainWindow.MemoryLogLevel = LogSeverity.Info;
                    Call(form, "DumpToGraphicalDisplay");
                    var logs = Field<ListView>(form, "listViewLogMessages").Items.Cast<ListViewItem>().ToList();
                    Assert.Equal("failed", logs[0].SubItems[2].Text);
                    // Error entries take image 2; the recompile message logged by the button takes
                    // image 0.
                    Assert.Equal(2, logs[0].ImageIndex);
                    Assert.DoesNotContain(logs, i => i.SubItems[2].Text == "hidden");
                    Assert.Contains(logs, i => i.SubItems[2].Text == "Recompiled dispatch manager production scripts" && i.ImageIndex == 0);
                }
            }
            finally
            {
                // Stops the thread of the processor made here without ServiceHarness.
                Program.MessageEventInstance.ThreadRunning.Set();
                Program.MessageEventInstance.ThreadHandle.Join();
            }
        }
    }
}
