// Stand-in for the BitFactory.Logging package, which no registry serves. It holds only what the
// service calls: ConfigLogger.Instance with its Log* overloads, writing one timestamped line per
// entry (severity, category, text) to the console and to a log file.
using System;
using System.Configuration;
using System.IO;

namespace BitFactory.Logging
{
    /// <summary>Severities in rising order, so they can be compared.</summary>
    public enum LogSeverity
    {
        Debug,
        Info,
        Status,
        Warning,
        Error,
        Critical,
        Fatal
    }

    public class ConfigLogger
    {
        private static readonly ConfigLogger _instance = new ConfigLogger();
        private readonly object _lock = new object();

        public static ConfigLogger Instance { get { return _instance; } }

        /// <summary>The log file: the LogFile setting, or DM.Service.log beside the exe.</summary>
        public string FileName { get; set; }

        private ConfigLogger()
        {
            FileName = ConfigurationManager.AppSettings["LogFile"];
            if (string.IsNullOrEmpty(FileName))
                FileName = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "DM.Service.log");
        }

        public void Log(LogSeverity severity, string category, object message)
        {
            var line = string.Format("{0:yyyy-MM-dd HH:mm:ss.fff} [{1}] {2}: {3}", DateTime.Now, severity, category, message);
            lock (_lock)
            {
                Console.WriteLine(line);
                try
                {
                    File.AppendAllText(FileName, line + Environment.NewLine);
                }
                catch (IOException)
                {
                    // The console line stands when the file cannot be written.
                }
            }
        }

        public void LogDebug(string category, string message) { Log(LogSeverity.Debug, category, message); }
        public void LogInfo(string message) { Log(LogSeverity.Info, "", message); }
        public void LogInfo(string category, string message) { Log(LogSeverity.Info, category, message); }
        public void LogInfo(string category, Exception ex) { Log(LogSeverity.Info, category, ex); }
        public void LogStatus(string category, string message) { Log(LogSeverity.Status, category, message); }
        public void LogWarning(string category, string message) { Log(LogSeverity.Warning, category, message); }
        public void LogError(string category, string message) { Log(LogSeverity.Error, category, message); }
        public void LogError(string category, Exception ex) { Log(LogSeverity.Error, category, ex); }
        public void LogCritical(string category, string message) { Log(LogSeverity.Critical, category, message); }
        public void LogCritical(string category, Exception ex) { Log(LogSeverity.Critical, category, ex); }
        public void LogFatal(string category, string message) { Log(LogSeverity.Fatal, category, message); }
    }
}
