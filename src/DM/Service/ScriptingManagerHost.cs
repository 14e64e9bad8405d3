/*
 * Hosts scripts: it runs or rejects named scripts by the type recorded in
 * Program.MessageEventInstance, puts messages on ServerContext's in-memory queue or saves them
 * through DispatchMessageAdapter, and forwards log entries. It also appends JSON transaction
 * entries to per-weekday files, keeps keyed collector statistics in ServerContext, caches data
 * source states for a minute, and sends failure notices by email and SMS. The constructor sets
 * only the SMS configuration and the email service. ServerContext must therefore be assigned
 * before any method that uses its queues or statistics is called.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.Threading;
using DM.Library;
using DM.Library.Collections.Threaded;
using DM.Library.Domain;
using DM.Library.Domain.Interfaces;
using DM.Library.Scripting;
using System.ServiceModel;

namespace DM.Service
{
    public class ScriptingManagerHost : IScriptingManagerHost
    {
        private const string LogCategory = "ScriptingManagerHost";
        /// <summary>
        /// SMS sender used by SendSMS; the phone list comes from SmsService.
        /// </summary>
        ScriptingSMSLibrary smsLib = new ScriptingSMSLibrary();
        public ScriptingManagerHost()
        {
            // The notification configuration is read once per instance, so SendSMS sees later
            // changes only if SmsService is reassigned.
            SmsService = NotificationConfigurationService.Read();
            EMailService = new ScriptingEmailLibrary();
        }

        public DispatchMessageContext ServerContext { get; set; }


        /// <summary>
        /// Serialises CreateTransactionEntry calls on this instance so appended lines don't
        /// interleave; each instance has its own lock.
        /// </summary>
        ReaderWriterLockSlim _LockTransactionLog = new ReaderWriterLockSlim();

        /// <summary>
        /// Cached result of GetDataSourceStates. It starts empty and the clock starts at
        /// construction, so calls in the first 60 seconds return the empty list.
        /// </summary>
        TList<DataSourceState> _dataSourceStats = new TList<DataSourceState>();
        DateTime _lastUpdate = DateTime.UtcNow;
        
        public bool ScriptExists(string name)
        {
            return Program.MessageEventInstance.MessageTypes.ContainsKey(name);
        }

        public IEmailService EMailService { get; set; }

        public NotificationConfig SmsService { get; set; }  

        /// <summary>
        /// Looks the script up by name and dispatches on its MessageType parsed into
        /// MessageTypeEnum. Synchronous kinds return the endpoint result, queued kinds build a
        /// direct message and run it without returning its outcome, and task kinds throw. If the
        /// type string doesn't parse, TryParse leaves the enum's default value, and any value
        /// without a case falls through to the empty object.
        /// </summary>
        public object ExecuteScript(string name, string context, dynamic arguments)
        {
            if (!Program.MessageEventInstance.MessageTypes.ContainsKey(name))
                throw new ApplicationException(String.Format("Script {0} is undefined or not active", name));

            var type = Program.MessageEventInstance.MessageTypes[name];

            MessageTypeEnum messageTypeEnum;
            Enum.TryParse<MessageTypeEnum>(type.MessageType, out messageTypeEnum);
            switch (messageTypeEnum)
            {
                case MessageTypeEnum.DirectExecution:
                case MessageTypeEnum.SynchronousEndpoint:
                    return ScriptEngine.ExecuteEndpoint(type, context, Environment.UserName, false);
                case MessageTypeEnum.Endpoint:
                case MessageTypeEnum.Script:
                    // The message is built in memory and run at once; it is neither enqueued nor
                    // saved.
                    var message = new DispatchMessage()
                    {
                        Name = name,
                        Arguments = arguments,
                        CreateTime = DateTime.UtcNow,
                        Data = context,
                        Source = "Direct",
                        Id = 0,
                        Status = ScriptStatusEnum.NotProcessed.ToString(),
                        UserDefinedKey = String.Empty,

                    };
                    ScriptEngine.Execute(type, message, false);
                    break;
                case MessageTypeEnum.Task:
                case MessageTypeEnum.TaskScript:
                    throw new ApplicationException("Script is task script...cannot be executed from a data source");
            }
            return new { };
        }


        /// <summary>
        /// Puts the message on ServerContext's in-memory queue; unlike CreateMessage, nothing is
        /// saved and no create time is read from args.
        /// </summary>
        public void SendMessage(string source, string name, string message, string args = "")
        {
            var msg = new DispatchMessage()
            {
                Name = name,
                Source = source,
                Data = message,
                CreateTime = DateTime.UtcNow,
                Arguments = args,
                Status = ScriptStatusEnum.NotProcessed.ToString()
            };

            ServerContext.Queue.Enqueue(msg);

        }

        public void CreateMessage(string source, string name, string message, string args = "")
        {
            var msg = new DispatchMessage()
            {
                Name = name,
                Source = source,
                Data = message,
                CreateTime = DateTime.UtcNow,
                Arguments = args,
                Status = ScriptStatusEnum.NotProcessed.ToString()
            };
            // Stays null unless args holds a parsable SentTime, which is then passed to Save
            // alongside the message.
            DateTime? createTime = null;


            if (!string.IsNullOrEmpty(args)) //probably a JSON string
            {
                createTime = GetCreateTimeFromArgs(args);
            }

            DM.Library.DataAccess.Adapter.DispatchMessageAdapter.Save(msg, createTime);
            // MessageEventProcessor is signalled only after Save has returned.
            MessageEventProcessor.NotifyNewMessage();
        }

        /// <summary>
        /// A missing SentTime gives null. Any exception, such as malformed JSON, a non-object value
        /// or an unparsable date, is logged at info level and also gives null.
        /// </summary>
        private DateTime? GetCreateTimeFromArgs(string args)
        {
            try
            {

                dynamic json = Newtonsoft.Json.JsonConvert.DeserializeObject(args);         
                if ((string)json.SentTime != null)
                {
                    return DateTime.Parse((string)json.SentTime);
                }
            }
            catch (Exception ex)
            {
                BitFactory.Logging.ConfigLogger.Instance.LogInfo(LogCategory,ex);
            }
            return null;
        }

        public void LogMessage(ScriptLogMessageArgs msg)
        {
            ServerContext.LoggingQueue.Enqueue(msg);
        }

        /// <summary>
        /// Adds an entry to the JSON transaction log if a transaction log folder is configured
        /// </summary>
        public void CreateTransactionEntry(TransactionEntry entry)
        {
            // The lock is taken before the folder setting is read, and the early return still
            // passes through finally, which releases it.
            _LockTransactionLog.EnterWriteLock();
            try
            {
                var js = Newtonsoft.Json.JsonConvert.SerializeObject(entry);

                var path = ConfigurationManager.AppSettings["TransactionLogFolder"];
                if (String.IsNullOrEmpty(path)) return;
                System.IO.Directory.CreateDirectory(path);
                // The "ddd" format gives the current culture's abbreviated weekday name, so at
                // most seven files exist and each name comes round again a week later.
                var fileName = System.IO.Path.Combine(path, string.Format("tx-{0}.json", DateTime.UtcNow.ToString("ddd")));
                var fileInfo = new System.IO.FileInfo(fileName);
                // A file older than five days belongs to that weekday's previous week and is
                // deleted, so today's entries start a fresh file. A missing file reports a
                // creation time centuries back, so the delete runs, and File.Delete ignores the
                // absent file.
                if (DateTime.UtcNow.Subtract(fileInfo.CreationTime).TotalDays > 5)
                    System.IO.File.Delete(fileName);

                // AppendText creates the file when it is absent; each entry is one JSON line.
                using (System.IO.StreamWriter file = System.IO.File.AppendText(fileName))
                {
                    file.WriteLine(js);
                    file.Close(); 
                }
            }
            catch
            {

            }
            finally
            {
                _LockTransactionLog.ExitWriteLock();
            }
        }

        public void DeleteInformationStats(string key)
        {
            if (ServerContext.DataCollectorStats.ContainsKey(key))
            {
                ServerContext.DataCollectorStats.Remove(key);
            }
        }

        /// <summary>
        /// Indexer assignment adds or replaces, so a repeated key keeps only the latest value.
        /// </summary>
        public void SetInformationStatistics(string key, object stats)
        {
            ServerContext.DataCollectorStats[key] = stats;
        }


        public List<object> GetAllInformationStatistics()
        {
            return ServerContext.DataCollectorStats.Values.ToList();
        }

        public TList<DataSourceState> GetDataSourceStates()
        {
            // Refreshes at most once per 60 seconds; callers in between share the same cached list
            // object.
            if ((DateTime.UtcNow - _lastUpdate).TotalSeconds > 60)
            {
                _dataSourceStats = Program.ScriptingDataSourceInstance.GetStates();
                _lastUpdate = DateTime.UtcNow;
            }
            return _dataSourceStats;
        }


        /// <summary>
        /// Static, so the 30-minute throttle spans every host instance; keyed by FailureEvent.Name.
        /// </summary>
        static TDictionary<string, DateTime> _LastNotification = new TDictionary<string, DateTime>();
        /// <summary>
        /// Returns false only when the same name was notified less than 30 minutes ago; otherwise
        /// it returns true, even when sending throws, because the error is logged and swallowed.
        /// The time is recorded before sending, so a failed send also starts the window. Example: a
        /// notice at 10:00 is sent, one at 10:20 returns false, and one at 10:31 is sent.
        /// </summary>
        public bool SendEmail(FailureEvent args)
        {
            try
            {
                if (_LastNotification.ContainsKey(args.Name))
                {
                    if ((DateTime.UtcNow - _LastNotification[args.Name]).TotalMinutes < 30)
                        return false;
                }
                _LastNotification[args.Name] = DateTime.UtcNow;
                BitFactory.Logging.ConfigLogger.Instance.LogDebug(LogCategory, "Email Message has been started");

                var subject = String.Format("DispatchManager FailureEvent: {0}", args.Subject);
                var message = args.Message;
                EMailService.SendMessage(null, subject, message);
            }
            catch (Exception ex)
            {
                BitFactory.Logging.ConfigLogger.Instance.LogError(LogCategory, ex);
            }
            return true;
        }


        public void SendSMS(FailureEvent fe)
        {
            // The count check keeps the trailing-comma trim below from running on an empty string.
            if (SmsService.SmsSettings.Enable && SmsService.SmsSettings.PhoneNumbers.Count > 0)
            {
                string phoneNumbers = string.Empty;
                // Each number is followed by a comma: 111 and 222 give "111,222,", and the next
                // line trims this to "111,222".
                SmsService.SmsSettings.PhoneNumbers.ForEach(number => phoneNumbers += number + ",");
                smsLib.SendMessage(phoneNumbers.Substring(0, phoneNumbers.Length - 1), fe.Name, fe.Subject, true);
            }
        }

        public bool IsSystemReady()
        {
            return Program.MessageEventInstance.productionReady;
        }
    }


}
