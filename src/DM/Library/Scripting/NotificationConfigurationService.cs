using System;
using System.IO;
using DM.Library.Domain;
using Newtonsoft.Json;

namespace DM.Library.Scripting
{
    /// <summary>Reads and writes the notification settings, one JSON file beside the exe.</summary>
    public static class NotificationConfigurationService
    {
        public static string FileName = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "NotificationConfig.json");

        private static readonly object _lock = new object();

        /// <summary>The stored settings, or empty ones when there is no file yet.</summary>
        public static NotificationConfig Read()
        {
            lock (_lock)
            {
                if (!File.Exists(FileName))
                    return new NotificationConfig();
                return JsonConvert.DeserializeObject<NotificationConfig>(File.ReadAllText(FileName)) ?? new NotificationConfig();
            }
        }

        public static void Write(NotificationConfig config)
        {
            var plain = new NotificationConfig { EmailSettings = config.EmailSettings, SmsSettings = config.SmsSettings };
            lock (_lock)
            {
                File.WriteAllText(FileName, JsonConvert.SerializeObject(plain, Formatting.Indented));
            }
        }
    }
}
