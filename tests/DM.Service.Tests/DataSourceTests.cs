/*
 * Checks that a data-source plug-in named in the tests' config is loaded, initialized, started,
 * served through its host and stopped at shutdown. It also checks that a message whose save fails
 * is kept as a file and saved on a later pass once mended. TestDataSource puts itself in a static
 * when initialized, which hands the tests its host. StartService records the mail log's size
 * before starting, and Tail then reads only what was written after that mark.
 */
using System;
using System.Configuration;
using System.IO;
using System.Linq;
using BitFactory.Logging;
using DM.Library.Domain;
using DM.Library.Domain.Interfaces;
using DM.Library.Scripting;
using Newtonsoft.Json.Linq;
using Xunit;

namespace DM.Service.Tests
{
    /// <summary>
    /// A user's data-source plug-in. The tests' copy of App.config names it, and a misnamed one
    /// beside it (see RegisterTestDataSources in the csproj).
    /// </summary>
    public class TestDataSource : IScriptingDataSource
    {
        /// <summary>
        /// Static so the tests can reach the instance the processor created; it holds the last one
        /// initialized.
        /// </summary>
        public static TestDataSource Current;
        public IScriptingManagerHost Host;
        private string _state = "Created";

        public void Initialize(IScriptingManagerHost host) { Host = host; _state = "Initialized"; Current = this; }
        public void Start() { _state = "Started"; }
        public void Stop() { _state = "Stopped"; }
        public DataSourceState GetState() { return new DataSourceState { Name = "TestSource", State = _state }; }
    }

    /// <summary>Data-source plug-ins loaded, run and served by ScriptingDataSourceProcessor and its host, started as Program starts them.</summary>
    public class DataSourceTests
    {
        const string SmtpLog = "/tmp/smtp.log";

        /// <summary>
        /// Starts the service with SMS alerts on (mail alerts of one name go out once per 30 minutes
        /// per process; SMS ones each time) and returns the size of the mail log before.
        /// </summary>
        static long StartService()
        {
            NotificationConfigurationService.Write(new NotificationConfig { SmsSettings = new SmsSettings { Enable = true, PhoneNumbers = { "5550199" }, GatewayDomain = "sms.localhost" } });
            // Taken before the start, so every alert sent during startup lies past this mark.
            var mailMark = Size(SmtpLog);
            ServiceHarness.Start();
            return mailMark;
        }

        static void StopService()
        {
            ServiceHarness.Stop();
            // Removes the written notification config so that SMS alerts stay off for whatever
            // runs next.
            File.Delete(NotificationConfigurationService.FileName);
        }

        static long Count(string where)
        {
            // The condition is pasted into the SQL as text, so callers pass only literal
            // conditions; count(*) comes back as a bigint, which unboxes to long.
            return (long)TestDatabase.Execute("SELECT count(*) FROM dispatch_message WHERE " + where);
        }

        [Fact]
        public void PluginIsLoadedStartedServedAndStoppedAtShutdown()
        {
            TestDatabase.Clear();
            // Marked before the start so that Tail sees only this run's log lines.
            var logMark = Size(ConfigLogger.Instance.FileName);
            var mailMark = StartService();
            var sdsp = Program.ScriptingDataSourceInstance;
            try
            {
                var source = TestDataSource.Current;
                // Single also fails if more than one state is listed, so the misnamed plug-in must
                // be absent.
                Assert.True(ServiceHarness.WaitFor(() => sdsp.GetStates().Single().State == "Started", 10));
                Assert.Equal("TestSource", new DispatchManagementControlProcessor().GetAllDatasources().Single().Name);

                // The misnamed plug-in is left out, logged and alerted.
                Assert.Contains("NoSuchDataSource", Tail(ConfigLogger.Instance.FileName, logMark));
                Assert.Contains("Subject: InitDataSource:MisnamedSource", Tail(SmtpLog, mailMark));

                const string args = "{\"SentTime\":\"2026-01-02T03:04:05Z\"}";
                source.Host.SendMessage("TestSource", "DsSent", "queued", args);
                source.Host.CreateMessage("TestSource", "DsCreated", "saved", args);
                // CreateMessage is checked at once, while the sent message is waited for below,
                // since it arrives later.
                Assert.Equal(1, Count("name = 'DsCreated' AND data = 'saved'"));
                Assert.True(ServiceHarness.WaitFor(() => Count("name = 'DsSent' AND data = 'queued'") == 1, 10));
                // Both messages take their create_time from the SentTime argument rather than from
                // the clock.
                Assert.Equal(2, Count("source = 'TestSource' AND create_time = '2026-01-02 03:04:05+00'"));

                // The file is named by the UTC weekday abbreviation, such as tx-Mon.json, and may
                // already hold lines, so they are counted first.
                var txFile = Path.Combine(ConfigurationManager.AppSettings["TransactionLogFolder"], "tx-" + DateTime.UtcNow.ToString("ddd") + ".json");
                var lines = File.Exists(txFile) ? File.ReadAllLines(txFile).Length : 0;
                source.Host.CreateTransactionEntry(new TransactionEntry { Name = "first", Source = "TestSource" });
                source.Host.CreateTransactionEntry(new TransactionEntry { Name = "second", Source = "TestSource" });
                var written = File.ReadAllLines(txFile);
                Assert.Equal(lines + 2, written.Length);
                // Entries are appended one JSON object per line, in call order.
                Assert.Equal("second", (string)JObject.Parse(written.Last())["Name"]);
            }
            finally
            {
                StopService();
            }
            // Checked after StopService, so the state shows that shutdown stopped the plug-in.
            Assert.Equal("Stopped", sdsp.GetStates().Single().State);
        }

        [Fact]
        public void MessageWhoseSaveFailsIsKeptOnDiskAndSavedLater()
        {
            TestDatabase.Clear();
            var folder = ConfigurationManager.AppSettings["FailedMessageFolder"];
            // Removed so that only this test's files are counted.
            if (Directory.Exists(folder))
                Directory.Delete(folder, true);
            StartService();
            try
            {
                // The message table requires a name, so these saves fail, within a second: each is kept in its own file.
                TestDataSource.Current.Host.SendMessage("TestSource", null, "kept on disk");
                TestDataSource.Current.Host.SendMessage("TestSource", null, "kept too");
                string[] files = null;
                // Sorting by name puts the first message's file first; the length check waits
                // until both files are written.
                Assert.True(ServiceHarness.WaitFor(() => Directory.Exists(folder) && (files = Directory.GetFiles(folder, "*.json").OrderBy(a => a).ToArray()).Length == 2 && files.All(f => new FileInfo(f).Length > 0), 10));
                var file = files[0];
                Assert.Contains("kept too", File.ReadAllText(files[1]));
                Assert.Equal(0, Count("data = 'kept on disk'"));

                // Mended, it is saved by the next pass over the folder (every 20 seconds).
                var json = JObject.Parse(File.ReadAllText(file));
                // Giving the kept message a name lets its next save succeed.
                json["Name"] = "DsRecovered";
                File.WriteAllText(file, json.ToString());
                Assert.True(ServiceHarness.WaitFor(() => Count("name = 'DsRecovered' AND data = 'kept on disk'") == 1, 30));
                // The file is removed once its message has been saved.
                Assert.False(File.Exists(file));
            }
            finally
            {
                StopService();
            }
        }

        static long Size(string path)
        {
            // A missing file counts as size 0, so Tail later reads it from the start.
            return File.Exists(path) ? new FileInfo(path).Length : 0;
        }

        static string Tail(string path, long from)
        {
            // ReadWrite sharing lets the file be read while its writer still holds it open.
            using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                stream.Seek(from, SeekOrigin.Begin);
                return new StreamReader(stream).ReadToEnd();
            }
        }
    }
}
