/*
 * Exercises the data-access adapters against a test database: dispatch messages, message types
 * with their script versions, and named state values. Each test first clears the database through
 * TestDatabase.Clear, so rows never carry over between tests. Rows are made through the adapters
 * themselves, except one raw insert that relies on the column defaults. Results are read back
 * through the same adapters to check round trips, status changes and which rows each query
 * selects.
 */
using System;
using System.Linq;
using DM.Library.DataAccess.Adapter;
using DM.Library.Domain;
using Xunit;

namespace DM.Service.Tests
{
    public class AdapterTests
    {
        /// <summary>
        /// Saves a not-processed message with a fixed name and data. The optional user key and hold
        /// time let tests target rows for Cancel and GetNewMessages. The returned object carries
        /// the id that Save assigned.
        /// </summary>
        private static DispatchMessage NewMessage(string key = null, DateTime? until = null)
        {
            var m = new DispatchMessage { Name = "Topic", Status = DispatchMessage.StatusNotProcessed, Data = "d", UserDefinedKey = key, DoNotProcessUntil = until };
            DispatchMessageAdapter.Save(m);
            return m;
        }

        [Fact]
        public void MessageSavedAndReadBackWithAllFields()
        {
            TestDatabase.Clear();
            // A fixed UTC time, passed to Save as the create time, so the read-back CreateTime can
            // be compared exactly.
            var created = new DateTime(2026, 1, 2, 3, 4, 5, DateTimeKind.Utc);
            // ProcessedTime is given as local time and DoNotProcessUntil as UTC. The expected
            // values below are UTC, so each must come back as the same instant in UTC.
            var m = new DispatchMessage
            {
                Name = "Topic", Status = DispatchMessage.StatusFailed, Errors = "e", Data = "data", Source = "src",
                Arguments = "{\"TargetQueueName\":\"q\"}", UserDefinedKey = "k",
                ProcessedTime = created.AddHours(1).ToLocalTime(), DoNotProcessUntil = created.AddHours(2)
            };
            // The insert writes a positive id back onto m.
            DispatchMessageAdapter.Save(m, created);
            Assert.True(m.Id > 0);

            var read = DispatchMessageAdapter.Get(m.Id);
            // DateTime equality compares ticks and ignores Kind, so the array comparison checks
            // the instants of all eleven fields in one assertion.
            Assert.Equal(new object[] { m.Id, "Topic", "Failed", "e", "data", "src", m.Arguments, "k", created, created.AddHours(1), created.AddHours(2) },
                new object[] { read.Id, read.Name, read.Status, read.Errors, read.Data, read.Source, read.Arguments, read.UserDefinedKey,
                    read.CreateTime, read.ProcessedTime, read.DoNotProcessUntil });
            // Kind is checked on its own because the comparison above cannot see it.
            Assert.Equal(DateTimeKind.Utc, read.CreateTime.Kind);

            // A second save updates the row; an id with no row gets a new one.
            read.Status = DispatchMessage.StatusComplete;
            // Saving an object whose Id has a row updates that row instead of inserting.
            DispatchMessageAdapter.Save(read);
            Assert.Equal("Complete", DispatchMessageAdapter.Get(m.Id).Status);
            // Id 999 has no row, so Save inserts and replaces Id with the new key. Get on a list
            // of ids then finds both rows, and Get(999) returns null.
            var orphan = new DispatchMessage { Id = 999, Name = "Topic" };
            DispatchMessageAdapter.Save(orphan);
            Assert.NotEqual(999, orphan.Id);
            Assert.Equal(2, DispatchMessageAdapter.Get(new[] { m.Id, orphan.Id }).Count);
            Assert.Null(DispatchMessageAdapter.Get(999));
        }

        [Fact]
        public void GetNewMessagesClaimsDueMessagesOnce()
        {
            TestDatabase.Clear();
            // due is held until a minute ago and later until an hour ahead. redo and done are
            // saved a second time to change their status after the insert.
            var due = NewMessage(until: DateTime.UtcNow.AddMinutes(-1));
            var later = NewMessage(until: DateTime.UtcNow.AddHours(1));
            var redo = NewMessage();
            redo.Status = DispatchMessage.StatusRedo;
            DispatchMessageAdapter.Save(redo);
            var done = NewMessage();
            done.Status = DispatchMessage.StatusComplete;
            DispatchMessageAdapter.Save(done);
            // A row as a user inserts it, with the column defaults.
            var plain = (long)TestDatabase.Execute("INSERT INTO dispatch_message (name, data) VALUES ('Topic', 'x') RETURNING id");

            // The expected ids are in insertion order. Rows picked: a not-processed row whose hold
            // has passed, a Redo row, and a row with the column-default status. The future-held
            // row and the Complete row are left.
            var claimed = DispatchMessageAdapter.GetNewMessages(true);
            Assert.Equal(new[] { due.Id, redo.Id, plain }, claimed.Select(a => a.Id));
            // Claiming sets Processing both on the returned objects and in the table.
            Assert.All(claimed, a => Assert.Equal(DispatchMessage.StatusProcessing, a.Status));
            Assert.Equal(DispatchMessage.StatusProcessing, DispatchMessageAdapter.Get(plain).Status);
            // A second call finds nothing, since every due row is now Processing.
            Assert.Empty(DispatchMessageAdapter.GetNewMessages(false));
            // The row held for an hour keeps its status.
            Assert.Equal(DispatchMessage.StatusNotProcessed, DispatchMessageAdapter.Get(later.Id).Status);
        }

        [Fact]
        public void RecoverAbortsOrRequeuesExecutingMessages()
        {
            TestDatabase.Clear();
            // Both modes run in one cleared database. Each pass checks only the rows it created.
            foreach (var abort in new[] { true, false })
            {
                var processing = NewMessage();
                processing.Status = DispatchMessage.StatusProcessing;
                DispatchMessageAdapter.Save(processing);
                var executing = NewMessage();
                executing.Status = DispatchMessage.StatusExecuting;
                DispatchMessageAdapter.Save(executing);

                // Processing rows return to NotProcessed in both modes. Executing rows become
                // Aborted when abort is true and NotProcessed otherwise.
                DispatchMessageAdapter.Recover(abort);
                Assert.Equal(DispatchMessage.StatusNotProcessed, DispatchMessageAdapter.Get(processing.Id).Status);
                Assert.Equal(abort ? DispatchMessage.StatusAborted : DispatchMessage.StatusNotProcessed, DispatchMessageAdapter.Get(executing.Id).Status);
            }
        }

        [Fact]
        public void CancelByKeyAndResend()
        {
            TestDatabase.Clear();
            var waiting = NewMessage("T1");
            var finished = NewMessage("T1");
            finished.Status = DispatchMessage.StatusFailed;
            finished.Errors = "boom";
            DispatchMessageAdapter.Save(finished);
            var other = NewMessage("T2");

            // Cancel by user key returns false for a key with no rows. For T1, only the waiting
            // row is cancelled: the Failed T1 row and the T2 row keep their status.
            Assert.True(DispatchMessageAdapter.Cancel("T1"));
            Assert.False(DispatchMessageAdapter.Cancel("T9"));
            Assert.Equal(DispatchMessage.StatusCancelled, DispatchMessageAdapter.Get(waiting.Id).Status);
            Assert.Equal(DispatchMessage.StatusFailed, DispatchMessageAdapter.Get(finished.Id).Status);
            Assert.Equal(DispatchMessage.StatusNotProcessed, DispatchMessageAdapter.Get(other.Id).Status);

            // Resend sets a finished message back to NotProcessed and clears its Errors. It
            // returns false for an id with no row.
            Assert.True(DispatchMessageAdapter.Resend(finished.Id));
            Assert.False(DispatchMessageAdapter.Resend(999));
            var resent = DispatchMessageAdapter.Get(finished.Id);
            Assert.Equal(DispatchMessage.StatusNotProcessed, resent.Status);
            Assert.Null(resent.Errors);
        }

        [Fact]
        public void DevelopmentScriptMadeProductionIsRunning()
        {
            TestDatabase.Clear();
            // With two active rows of one name, the running query returns the version-1 row and
            // the development query the version-2 row.
            var first = new DispatchMessageType { Name = "S", MessageType = "Event", Script = "v1", Version = 1, Active = 1 };
            DispatchMessageTypeAdapter.Save(first);
            var dev = new DispatchMessageType { Name = "S", MessageType = "Event", Script = "v2", Version = 2, Active = 1 };
            DispatchMessageTypeAdapter.Save(dev);
            Assert.Equal(first.Id, DispatchMessageTypeAdapter.GetRunningScripts().Single().Id);
            Assert.Equal(dev.Id, DispatchMessageTypeAdapter.GetDevelopmentScripts().Single().Id);

            // Records v2 as a script-version row, links it to the dev type and saves.
            // MakeProduction then promotes dev, and SetActive(false) clears its Active flag.
            var version = new DispatchMessageScript { DispatchMessageTypeId = dev.Id, Script = "v2", Version = 2, IsActive = 1 };
            DispatchMessageTypeAdapter.SaveNewScriptVersion(version);
            Assert.True(version.Id > 0);
            dev.DispatchMessageScriptId = version.Id;
            DispatchMessageTypeAdapter.Save(dev);
            DispatchMessageTypeAdapter.MakeProduction(dev);
            DispatchMessageTypeAdapter.SetActive(dev.Id, false);

            // After promotion the single running row is dev, with its v2 script, version, script
            // id and Active 0. The version-1 row is no longer running, and no development row is
            // left.
            var running = DispatchMessageTypeAdapter.GetRunningScripts().Single();
            Assert.Equal(new object[] { dev.Id, "v2", 2, version.Id, 0 }, new object[] { running.Id, running.Script, running.Version, running.DispatchMessageScriptId, running.Active });
            Assert.Empty(DispatchMessageTypeAdapter.GetDevelopmentScripts());
        }

        [Fact]
        public void StateSetFoundAndDeleted()
        {
            TestDatabase.Clear();
            // AddState adds values under one name, so Q holds a and b. Find with an empty value
            // returns every value in insertion order; Find with b returns only that one.
            DispatchMessageStateAdapter.AddState("Q", "a");
            DispatchMessageStateAdapter.AddState("Q", "b");
            Assert.Equal(new[] { "a", "b" }, DispatchMessageStateAdapter.Find("Q", "").Select(a => a.StateValue));
            Assert.Single(DispatchMessageStateAdapter.Find("Q", "b"));

            // Set replaces every value of Q with the single value c, and Delete by name and value
            // then leaves Q empty.
            DispatchMessageStateAdapter.Set("Q", "c");
            Assert.Equal("c", DispatchMessageStateAdapter.Get("Q").Single().StateValue);
            DispatchMessageStateAdapter.Delete("Q", "c");
            Assert.Empty(DispatchMessageStateAdapter.Get("Q"));
        }
    }
}
