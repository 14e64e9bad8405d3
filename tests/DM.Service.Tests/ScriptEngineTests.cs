/*
 * Tests ScriptEngine directly and through MessageEventProcessor.CompileProduction. C# and VB event
 * scripts compile or keep their errors, and the _OnStartup script runs after a production compile.
 * A recompile replaces the running instance while a failed one keeps the old, endpoints return
 * results and also run as messages, and Task runs overlap where TaskSinglton runs do not. Scripts
 * report back through message fields or AppDomain data.
 */
using System;
using System.Linq;
using System.Threading;
using DM.Library.Domain;
using DM.Library.Scripting;
using Xunit;

namespace DM.Service.Tests
{
    public class ScriptEngineTests
    {
        /// <summary>
        /// Parses Data as JSON, replaces it with "cs:" plus its v field and reports Complete; for
        /// {"v":"x"} Data becomes "cs:x".
        /// </summary>
        const string CsEvent = @"using DM.Library.Domain; using DM.Library.Scripting; using Newtonsoft.Json.Linq;
public class Ev : IEventScript {
  public ScriptStatusEnum Execute(DispatchMessage m) { dynamic d = JObject.Parse(m.Data); m.Data = ""cs:"" + (string)d.v; return ScriptStatusEnum.Complete; }
}";
        /// <summary>
        /// Replaces Data with "vb:" and the old Data's length, and reports Failed.
        /// </summary>
        const string VbEvent = @"Imports DM.Library.Domain
Imports DM.Library.Scripting
Public Class Ev
  Implements IEventScript
  Public Function Execute(m As DispatchMessage) As ScriptStatusEnum Implements IEventScript.Execute
    m.Data = ""vb:"" & m.Data.Length
    Return ScriptStatusEnum.Failed
  End Function
End Class";

        static DispatchMessageType Type(string name, string kind, string script, string config = "{}")
        {
            return new DispatchMessageType { Name = name, MessageType = kind, Script = script, Configuration = config };
        }

        /// <summary>
        /// Picks the C# or VB compiler by the language GetScript reads from the type, compiling
        /// under the type's AssemblyName.
        /// </summary>
        static System.Collections.Generic.List<System.CodeDom.Compiler.CompilerError> Compile(DispatchMessageType t)
        {
            var s = ScriptEngine.GetScript(t);
            return s.Language == ScriptLanguageEnum.CSharp
                ? ScriptEngine.Compile(t.AssemblyName, s.Text, false, null)
                : ScriptEngine.CompileVB(t.AssemblyName, s.Text, false);
        }

        /// <summary>
        /// Runs the action on a second thread and on the calling one at once, returning when both
        /// are done.
        /// </summary>
        static void Twice(Action run)
        {
            var other = new Thread(() => run());
            other.Start();
            run();
            other.Join();
        }

        [Fact]
        public void CompileProductionCompilesEachScriptKeepsErrorsAndRunsTheStartupScript()
        {
            TestDatabase.Clear();
            ServiceHarness.AddScript("p_cs", "Event", CsEvent);
            ServiceHarness.AddScript("p_vb", "EventSinglton", VbEvent, @"{""Language"":""VB""}");
            ServiceHarness.AddScript("p_bad_cs", "Event", "public class A {\n  int x = ;\n}");
            ServiceHarness.AddScript("p_bad_vb", "Event", "Public Class A\n  Dim x As Integer =\nEnd Class", @"{""Language"":""VB""}");
            // Stores the message's Source in AppDomain data, so the test can see that it ran and
            // who ran it.
            ServiceHarness.AddScript("_OnStartup", "Event", @"using DM.Library.Domain; using DM.Library.Scripting;
public class S : IEventScript { public ScriptStatusEnum Execute(DispatchMessage m) { System.AppDomain.CurrentDomain.SetData(""startup"", m.Source); return ScriptStatusEnum.Complete; } }");
            Program.ServerContext = new DispatchMessageContext();
            var mep = new MessageEventProcessor();
            // Signals the new processor's thread to end and waits for it, as ServiceHarness.Stop
            // does, so only this test drives the compile.
            mep.ThreadRunning.Set();
            mep.ThreadHandle.Join();
            mep.RecompileComplete += (s, e) => { };

            Assert.True(mep.CompileProduction());

            Assert.Equal("InternalStartup", AppDomain.CurrentDomain.GetData("startup"));
            Assert.Matches(@"^Script: p_bad_cs .+ at 2,\d+\s*$", mep.MessageTypes["p_bad_cs"].CompileErrors);
            Assert.Matches(@"^Script: p_bad_vb .+ at 2,21\s*$", mep.MessageTypes["p_bad_vb"].CompileErrors);
            Assert.Equal("", mep.MessageTypes["p_cs"].CompileErrors + mep.MessageTypes["p_vb"].CompileErrors);
            var m = new DispatchMessage { Data = @"{""v"":""x""}" };
            ScriptEngine.Execute(mep.MessageTypes["p_cs"], m);
            Assert.Equal(("Complete", "cs:x"), (m.Status, m.Data));
            // m still holds "cs:x" from the C# run, four characters, so the VB script sets "vb:4".
            ScriptEngine.Execute(mep.MessageTypes["p_vb"], m);
            Assert.Equal(("Failed", "vb:4"), (m.Status, m.Data));
            Assert.Contains(Program.ServerContext.LoggingQueue.DequeueAll(), e => e.LogEntry.LogMessage == "Compiled script: p_vb");
        }

        [Fact]
        public void RecompileReplacesTheInstanceAndAFailedOneKeepsTheOld()
        {
            ScriptEngine.InitializeFromAppConfig();
            var cs = Type("t_cs", "Event", CsEvent);
            Assert.Empty(ScriptEngine.Compile("t_cs", CsEvent, false, null));
            Func<string> run = () => { var m = new DispatchMessage { Data = @"{""v"":1}" }; ScriptEngine.Execute(cs, m); return m.Status; };
            Assert.Equal("Complete", run());

            // Same assembly name with Complete replaced by Redo: a run now reporting Redo shows
            // the new instance replaced the old.
            Assert.Empty(ScriptEngine.Compile("t_cs", CsEvent.Replace("Complete", "Redo"), false, null));
            Assert.Equal("Redo", run());
            // A failed compile returns its errors and leaves the Redo instance running.
            Assert.NotEmpty(ScriptEngine.Compile("t_cs", "class {", false, null));
            Assert.Equal("Redo", run());

            // A type that was never compiled makes Execute throw an ApplicationException saying
            // so.
            var ex = Assert.Throws<ApplicationException>(() => ScriptEngine.Execute(Type("t_none", "Event", ""), new DispatchMessage()));
            Assert.Contains("not compiled", ex.Message);
        }

        [Fact]
        public void EndpointReturnsItsResultAndRunsAsMessage()
        {
            var ep = Type("t_ep", "Endpoint", @"using DM.Library.Scripting;
public class Ep : IEndpointScript { public object Execute(string data, string user) { if (data == ""boom"") throw new System.InvalidOperationException(""boom""); return data + ""@"" + user; } }");
            Assert.Empty(Compile(ep));

            Assert.Equal("in@bob", ScriptEngine.ExecuteEndpoint(ep, "in", "bob"));
            var m = new DispatchMessage { Data = "in", Status = "NotProcessed" };
            ScriptEngine.Execute(ep, m);
            Assert.Equal("Complete", m.Status);
            // An exception thrown in the script reaches the caller of ExecuteEndpoint with its own
            // type.
            Assert.Throws<InvalidOperationException>(() => ScriptEngine.ExecuteEndpoint(ep, "boom", "bob"));
        }

        [Fact]
        public void TaskRunsOnceAndSingltonRunsNeverOverlap()
        {
            // Static counters track the runs active at once, the most seen and the total, and
            // store "runs,most" after each run; one run alone gives "1,1".
            const string task = @"using System.Threading; using DM.Library.Scripting;
public class Tk : ITaskScript {
  static int active, most, runs;
  public void Execute(EventWaitHandle alive) {
    int now = Interlocked.Increment(ref active); if (now > most) most = now;
    Thread.Sleep(100); Interlocked.Decrement(ref active);
    System.AppDomain.CurrentDomain.SetData(""runs"", ++runs + "","" + most);
  }
}";
            var t = Type("t_task", "Task", task);
            Assert.Empty(Compile(t));
            var alive = new ManualResetEvent(false);
            ScriptEngine.ExecuteTask(t, alive);
            Assert.Equal("1,1", AppDomain.CurrentDomain.GetData("runs"));

            Twice(() => ScriptEngine.ExecuteTask(t, alive));
            // The two runs overlap in their 100 ms sleep, so the most active reaches 2.
            Assert.EndsWith(",2", (string)AppDomain.CurrentDomain.GetData("runs"));

            var single = Type("t_task_s", "TaskSinglton", task);
            Assert.Empty(Compile(single));
            Twice(() => ScriptEngine.ExecuteTask(single, alive));
            // A separate compile has its own static counters, so they restart: two runs, never
            // more than one active, give "2,1".
            Assert.Equal("2,1", AppDomain.CurrentDomain.GetData("runs"));
        }
    }
}
