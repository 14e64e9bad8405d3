using System.Collections.Generic;
using System.Linq;
using DM.Library.Domain.Interfaces;

namespace DM.Library.Domain
{
    /// <summary>The notification settings, kept as one JSON file beside the exe.</summary>
    public class NotificationConfig
    {
        public NotificationConfig()
        {
            EmailSettings = new EmailSettings();
            SmsSettings = new SmsSettings();
        }

        public EmailSettings EmailSettings { get; set; }
        public SmsSettings SmsSettings { get; set; }
    }

    public class EmailSettings
    {
        public EmailSettings()
        {
            MailTo = new List<string>();
        }

        /// <summary>Recipients of every notice, beside those a script names.</summary>
        public List<string> MailTo { get; set; }
    }

    public class SmsSettings
    {
        public SmsSettings()
        {
            PhoneNumbers = new List<string>();
        }

        public bool Enable { get; set; }
        /// <summary>Numbers that get every SMS notice.</summary>
        public List<string> PhoneNumbers { get; set; }
        /// <summary>The mail domain of the SMS gateway: a number n is sent to n@GatewayDomain.</summary>
        public string GatewayDomain { get; set; }
    }

    /// <summary>
    /// The settings as the REST route notification shows and takes them: the lists also as
    /// ';'-separated text, and flags to send a test mail and SMS.
    /// </summary>
    public class NotificationConfigEx : NotificationConfig
    {
        public NotificationConfigEx()
        {
        }

        public NotificationConfigEx(NotificationConfig config)
        {
            EmailSettings = config.EmailSettings;
            SmsSettings = config.SmsSettings;
            MailToEntry = string.Join(";", EmailSettings.MailTo);
            SmsToEntry = string.Join(";", SmsSettings.PhoneNumbers);
        }

        public string MailToEntry { get; set; }
        public string SmsToEntry { get; set; }
        public bool TestEmail { get; set; }
        public bool TestSms { get; set; }
        public string ResultMessage { get; set; }

        /// <summary>Sets the recipient and phone lists from ','- or ';'-separated text.</summary>
        public void WriteList(string mailTo, string smsTo)
        {
            EmailSettings.MailTo = Split(mailTo);
            SmsSettings.PhoneNumbers = Split(smsTo);
        }

        private static List<string> Split(string entry)
        {
            return (entry ?? "").Split(',', ';').Select(a => a.Trim()).Where(a => a.Length > 0).ToList();
        }
    }

    /// <summary>A failure of the host or a data source, reported by mail and SMS.</summary>
    public class FailureEvent
    {
        private string _message;

        public string Name { get; set; }
        public string Subject { get; set; }

        /// <summary>The mail body: as set, or else the name and subject.</summary>
        public string Message
        {
            get { return _message ?? Name + "\r\n" + Subject; }
            set { _message = value; }
        }
    }

    /// <summary>Sends the alerts of one service through the host's mail and SMS.</summary>
    public class NotificationService
    {
        private readonly IScriptingManagerHost _host;
        private readonly string _name;

        public NotificationService(IScriptingManagerHost host, string name)
        {
            _host = host;
            _name = name;
        }

        public void InvokeNotification(string key, string message)
        {
            var failure = new FailureEvent { Name = _name + ":" + key, Subject = key, Message = message };
            _host.SendEmail(failure);
            _host.SendSMS(failure);
        }
    }
}
