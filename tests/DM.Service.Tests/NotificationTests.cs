/*
 * Checks failure notification: failing event scripts in a running service must mail their
 * recipients once within the throttle and not at all when suppressed. The control processor must
 * store notification settings, read them back and send a test mail. The first test swaps in a
 * recording mail service after ServiceHarness.Start, and the second deletes the stored settings
 * file afterwards.
 */
using System.Collections.Generic;
using System.IO;
using DM.Library.Domain;
using DM.Library.Domain.Interfaces;
using DM.Library.Scripting;
using Xunit;

namespace DM.Service.Tests
{
    public class NotificationTests
    {
        /// <summary>Keeps the mails the processors send.</summary>
        class RecordingEmailService : IEmailService
        {
            public readonly List<string[]> Recipients = new List<string[]>();

            public string SendMessage(string[] to, string subject, string body, string[] attachments = null)
            {
                // Sends may come from processor threads rather than the test's, hence the lock
                // around the shared list.
                lock (Recipients) Recipients.Add(to);
                return "";
            }
        }

        /// <summary>
        /// Throws on every message, so each message it handles ends Failed.
        /// </summary>
        const string FailingScript = @"using System; using DM.Library.Domain; using DM.Library.Scripting;
public class Failing : IEventScript { public ScriptStatusEnum Execute(DispatchMessage m) { throw new ApplicationException(""boom""); } }";

        [Fact]
        public void AFailingScriptMailsItsRecipientsOnceWithinTheThrottleAndNotWhenSuppressed()
        {
            TestDatabase.Clear();
            ServiceHarness.AddScript("Loud", "Event", FailingScript, "{\"NotifyOnFailure\": \"ops@example.org;dev@example.org\"}");
            ServiceHarness.AddScript("Quiet", "Event", FailingScript, "{\"SupressEmailNotify\": true}");
            ServiceHarness.Start();
            var mails = new RecordingEmailService();
            // Set after Start, which creates a new MessageEventInstance, and before any message is
            // added.
            Program.MessageEventInstance.EmailService = mails;
            try
            {
                var first = ServiceHarness.AddMessage("Loud", "1");
                var quiet = ServiceHarness.AddMessage("Quiet", "1");
                Assert.True(ServiceHarness.WaitFor(() => ServiceHarness.Status(first) == "Failed" && ServiceHarness.Status(quiet) == "Failed"));
                var second = ServiceHarness.AddMessage("Loud", "2");
                Assert.True(ServiceHarness.WaitFor(() => ServiceHarness.Status(second) == "Failed"));
                // The condition is always false, so this just waits about seven seconds for any
                // late second mail.
                ServiceHarness.WaitFor(() => false, 7);

                // Three failures, two from Loud and one from Quiet, must give exactly one mail.
                var sent = Assert.Single(mails.Recipients);
                Assert.Equal(new[] { "ops@example.org", "dev@example.org" }, sent);
            }
            finally
            {
                ServiceHarness.Stop();
            }
        }

        [Fact]
        public void NotificationSettingsAreStoredAndATestMailIsSent()
        {
            DispatchManagementControlProcessor.EMailService = new ScriptingEmailLibrary();
            var control = new DispatchManagementControlProcessor();
            try
            {
                // Recipients go in comma-separated; the answer rejoins them with semicolons and
                // the stored MailTo splits them.
                var result = control.SetNotification(new NotificationConfigEx
                {
                    MailToEntry = "ops@example.org, dev@example.org",
                    SmsToEntry = "5550100",
                    TestEmail = true
                });

                Assert.Equal("Mail sent to ops@example.org;dev@example.org", result.ResultMessage);
                var stored = control.GetNotification();
                Assert.Equal(new[] { "ops@example.org", "dev@example.org" }, stored.EmailSettings.MailTo);
                Assert.Equal("5550100", stored.SmsToEntry);
            }
            finally
            {
                // Removes the stored settings so later tests start without them.
                File.Delete(NotificationConfigurationService.FileName);
            }
        }
    }
}
