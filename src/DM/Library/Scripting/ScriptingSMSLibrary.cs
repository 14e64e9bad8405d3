using System;
using System.Linq;
using System.Net.Mail;

namespace DM.Library.Scripting
{
    /// <summary>
    /// Sends SMS as short mails to number@GatewayDomain (SmsSettings), through the mail server of
    /// system.net/mailSettings.
    /// </summary>
    public class ScriptingSMSLibrary
    {
        /// <summary>
        /// Sends the subject and message to each number of the ','- or ';'-separated list;
        /// truncate cuts the text to 160 characters. Returns what was done.
        /// </summary>
        public string SendMessage(string phoneNumbers, string subject, string message, bool truncate)
        {
            var domain = NotificationConfigurationService.Read().SmsSettings.GatewayDomain;
            if (string.IsNullOrEmpty(domain))
                return "No SMS gateway domain configured: SMS not sent";

            var numbers = (phoneNumbers ?? "").Split(',', ';').Select(a => a.Trim()).Where(a => a.Length > 0).Distinct().ToList();
            if (numbers.Count == 0)
                return "No phone numbers: SMS not sent";

            var text = subject + ": " + message;
            if (truncate && text.Length > 160)
                text = text.Substring(0, 160);

            using (var client = new SmtpClient())
            {
                foreach (var number in numbers)
                {
                    using (var mail = new MailMessage())
                    {
                        mail.To.Add(number + "@" + domain);
                        mail.Subject = subject;
                        mail.Body = text;
                        client.Send(mail);
                    }
                }
            }
            return "SMS sent to " + string.Join(";", numbers);
        }
    }
}
