/*
 * Builds one recipient list from the caller's addresses and the configured MailTo list, then sends
 * a single mail with any file attachments. Problems with the list are reported in the returned
 * text rather than thrown.
 */
using System.Linq;
using System.Net.Mail;
using DM.Library.Domain.Interfaces;

namespace DM.Library.Scripting
{
    /// <summary>
    /// Sends mail through System.Net.Mail; the server and sender come from system.net/mailSettings.
    /// Every mail also goes to the configured EmailSettings.MailTo, each address once.
    /// </summary>
    public class ScriptingEmailLibrary : IEmailService
    {
        public string SendMessage(string[] to, string subject, string body, string[] attachments = null)
        {
            // Caller addresses come first, then MailTo. Trimming before Distinct merges entries
            // that differ only in spaces, and blank entries are dropped. Example: to {"a@x", "
            // a@x"} with MailTo {"b@x"} gives "a@x;b@x".
            var recipients = (to ?? new string[0])
                .Concat(NotificationConfigurationService.Read().EmailSettings.MailTo)
                .Select(a => a.Trim())
                .Where(a => a.Length > 0)
                .Distinct()
                .ToList();
            // Returns before any client is made, so nothing is sent when every entry was blank.
            if (recipients.Count == 0)
                return "No recipients: mail not sent";

            using (var mail = new MailMessage())
            using (var client = new SmtpClient())
            {
                foreach (var address in recipients)
                    mail.To.Add(address);
                mail.Subject = subject;
                mail.Body = body;
                // Each path becomes an Attachment; the using blocks dispose the message, its
                // attachments and the client after Send.
                foreach (var file in attachments ?? new string[0])
                    mail.Attachments.Add(new Attachment(file));
                client.Send(mail);
            }
            return "Mail sent to " + string.Join(";", recipients);
        }
    }
}
