/*
 * Hosts a REST control service over WCF that lets remote clients compile and inspect dispatch
 * scripts, query and cancel messages, read logs and statistics, manage shared state and run
 * endpoint scripts. StartListener must run first: it fills the static email service and status
 * fields and opens a WebServiceHost whose instances of this class handle each call. Every
 * operation holds no state of its own and delegates to the static Program members
 * (MessageEventInstance, TaskProcessor, ScriptingDataSourceInstance, ServerContext) or to the data
 * adapters. The endpoint runners share one path: read the request, compile and run a fresh
 * development build for names prefixed "__debug__", otherwise look the script up, consult the
 * endpoint cache, run it, cache the result and update per-script statistics. Most failures come
 * back to the client as anonymous objects carrying IsError or Authorized plus ErrorMessage rather
 * than as faults, and failed non-debug endpoint runs also trigger a notification email.
 */
namespace DM.Service
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.IO;
    using System.Linq;
    using System.Net;
    using System.ServiceModel;
    using System.ServiceModel.Channels;
    using System.ServiceModel.Description;
    using System.ServiceModel.Dispatcher;
    using System.ServiceModel.Web;
    using System.Threading.Tasks;
    using System.Web;
    using BitFactory.Logging;
    using DM.Library;
    using DM.Library.Auth;
    using DM.Library.Collections.Threaded;
    using DM.Library.DataAccess.Adapter;
    using DM.Library.Domain;
    using DM.Library.Domain.Configuration;
    using DM.Library.Domain.DispatchMessages;
    using DM.Library.Domain.Interfaces;
    using DM.Library.Scripting;
    using Newtonsoft.Json;

    /// <summary>
    /// Implements the control contract for the host created in StartListener; instance members keep
    /// no data, so every instance the host creates sees the same static properties and Program
    /// state.
    /// </summary>
    public class DispatchManagementControlProcessor : IDispatchManagementControl
    {
        #region Constructors And Destructors

        /// <summary>
        /// WebServiceHost is given this type rather than an object, so it needs a public
        /// parameterless constructor to create service instances.
        /// </summary>
        public DispatchManagementControlProcessor()
        {
        }

        #endregion

        /// <summary>
        /// Category tag passed to every ConfigLogger call in this class, so its entries can be
        /// filtered together.
        /// </summary>
        private const string LogCategory = "DispatchManagementControlProcessor";

        #region Public Properties

        /// <summary>
        /// Becomes true only after service.Open succeeds in StartListener and is set false when any
        /// step there throws.
        /// </summary>
        public static bool Running { get; set; }

        #endregion

        #region Properties

        /// <summary>
        /// Stamped with the UTC time at which StartListener began.
        /// </summary>
        internal static DateTime AgeOfStatus { get; set; }

        /// <summary>
        /// Replaced with a fresh ServiceStatus each time StartListener runs.
        /// </summary>
        internal static ServiceStatus CurrentStatus { get; set; }
        /// <summary>
        /// Shared mail sender used by SendEmail and SetNotification; it stays null until
        /// StartListener has run, so those paths depend on the listener having been started.
        /// </summary>
        internal static IEmailService EMailService { get; set; }

        #endregion

        #region Methods

        /// <summary>
        /// Static fields are filled before the host opens so that a request arriving right after
        /// Open already finds the email service and status. Any exception, including a failed cast
        /// or a port already in use, is logged as critical and leaves Running false; nothing is
        /// rethrown, so the caller must check Running to know whether the service is up.
        /// </summary>
        internal static void StartListener()
        {
            try
            {
                EMailService = new ScriptingEmailLibrary();
                AgeOfStatus = DateTime.UtcNow;
                CurrentStatus = new ServiceStatus();
                // No base address is passed, so the endpoints come from the application
                // configuration; the next line assumes the first configured endpoint uses a
                // WebHttpBinding and an InvalidCastException would otherwise end in the catch
                // block.
                var service = new WebServiceHost(typeof(DispatchManagementControlProcessor));
                // Mono does not know the contentTypeMapper config attribute, so the mapper is set here.
                ((WebHttpBinding)service.Description.Endpoints[0].Binding).ContentTypeMapper = new WCFExtensions.RestRawContentTypeMapper();

                // The content type mapper has to be assigned before Open, because the binding is
                // used to build the channel stack when the host opens.
                service.Open();
                Running = true;
                ConfigLogger.Instance.LogInfo(LogCategory, "DispatchManagementControlProcessor is active and ready");
            }
            catch (Exception exception)
            {
                ConfigLogger.Instance.LogCritical(LogCategory, exception);
                Running = false;
            }
        }
       
        /// <summary>
        /// Recompiles all production scripts on request. Success and failure are both written to
        /// the server logging queue with "Info" or "Error" as category; the method returns nothing,
        /// so a remote caller learns the outcome only from those log entries.
        /// </summary>
        public void Compile()
        {
            ConfigLogger.Instance.LogInfo(LogCategory, "Compile invoked from remote connection");
            try
            {
                Program.MessageEventInstance.CompileProduction();
                Program.ServerContext.LoggingQueue.Enqueue(ScriptLogMessageArgs.Create("Info", "Recompiled dispatch manager scripts"));
            }
            catch (Exception ex)
            {
                ConfigLogger.Instance.LogCritical(LogCategory, ex);
                Program.ServerContext.LoggingQueue.Enqueue(ScriptLogMessageArgs.Create("Error", ex.Message));
            }
        }
        
        /// <summary>
        /// Returns the running configuration together with the loaded assemblies. On any exception
        /// the shape changes to IsError plus ErrorMessage, so clients must test for IsError before
        /// reading Configuration.
        /// </summary>
        public object GetConfiguration()
        {
            try
            {
                Program.ServerContext.LoggingQueue.Enqueue(ScriptLogMessageArgs.Create("GetConfiguration", "Received call to fetch configuration from server"));
                var assemblies = Program.GetAssemblies();
                return new
                {
                    Configuration = Program.GetRunningConfiguration(), 
                    Assemblies = assemblies
                };
            }
            catch (Exception ex)
            {
                ConfigLogger.Instance.LogCritical(LogCategory, ex);
                return new
                {
                    IsError = true,
                    ErrorMessage = ex.Message
                };
            }
        }

        /// <summary>
        /// Compiles one script supplied as a DispatchMessageType object. CompileProduction's return
        /// value is treated as compiler error text: an empty string means success. For example a
        /// 40-character return gives IsError true with those 40 characters as ErrorMessage, while
        /// an empty return gives IsError false and an empty ErrorMessage.
        /// </summary>
        public object CompileScript2(string name, DispatchMessageType theScript)
        {
            try
            {
                Program.ServerContext.LoggingQueue.Enqueue(ScriptLogMessageArgs.Create("Info", $"Recompiled script: {name}"));
                // The object is serialised to JSON text first, so this path and CompileScript both
                // end in the same CompileProduction(name, text) overload.
                var ret = Program.MessageEventInstance.CompileProduction(name, JsonConvert.SerializeObject(theScript));
                if (ret.Length == 0)
                {
                    Program.ServerContext.LoggingQueue.Enqueue(ScriptLogMessageArgs.Create("Info", $"Successful compile of script: {name}"));
                }
                else
                {
                    Program.ServerContext.LoggingQueue.Enqueue(ScriptLogMessageArgs.Create("Error", $"Compile Error script: {name}:{ret}"));
                }

                return new
                {
                    IsError = ret.Length > 0,
                    ErrorMessage = ret
                };

            }
            catch (Exception ex)
            {
                Program.ServerContext.LoggingQueue.Enqueue(ScriptLogMessageArgs.Create("Error", ex.Message));
                ConfigLogger.Instance.LogCritical(LogCategory, ex);
                return new
                {
                    IsError = true,
                    ErrorMessage = string.Format("{0}:\r\n{1}", ex.Message, ex.StackTrace)
                };
            }
        }

        /// <summary>
        /// Passes through whatever MessageEventInstance.ReloadScript returns; only an exception
        /// switches the result to the IsError and ErrorMessage shape.
        /// </summary>
        public object ReloadScript(string name)
        {
            try
            {
                Program.ServerContext.LoggingQueue.Enqueue(ScriptLogMessageArgs.Create("ReloadScript", $"Received call to reload script: {name}"));
                return Program.MessageEventInstance.ReloadScript(name);
            }
            catch (Exception ex)
            {
                Program.ServerContext.LoggingQueue.Enqueue(ScriptLogMessageArgs.Create("Error", ex.Message));
                ConfigLogger.Instance.LogCritical(LogCategory, ex);
                return new
                {
                    IsError = true,
                    ErrorMessage = string.Format("{0}:\r\n{1}", ex.Message, ex.StackTrace)
                };
            }
        }


        /// <summary>
        /// Same flow as CompileScript2, but the script text is the raw request body, read
        /// completely as text and handed to CompileProduction unchanged; the
        /// empty-string-means-success rule is the same.
        /// </summary>
        public object CompileScript(string name, Stream streamdata)
        {
            try
            {
                Program.ServerContext.LoggingQueue.Enqueue(ScriptLogMessageArgs.Create("Info", $"Recompiled script: {name}"));
                // StreamReader's default UTF-8 decoding is used, so a body in another encoding
                // without a byte order mark would be misread.
                var reader = new StreamReader(streamdata);
                var data = reader.ReadToEnd();
                reader.Close();
                reader.Dispose();
                var ret = Program.MessageEventInstance.CompileProduction(name, data);
                if (ret.Length == 0)
                {
                    Program.ServerContext.LoggingQueue.Enqueue(ScriptLogMessageArgs.Create("Info", $"Successful compile of script: {name}"));
                }
                else
                {
                    Program.ServerContext.LoggingQueue.Enqueue(ScriptLogMessageArgs.Create("Error", $"Compile Error script: {name}:{ret}"));
                }
                
                return new
                {
                   IsError = ret.Length > 0,
                   ErrorMessage = ret
                };

            }
            catch (Exception ex)
            {
                Program.ServerContext.LoggingQueue.Enqueue(ScriptLogMessageArgs.Create("Error", ex.Message));
                ConfigLogger.Instance.LogCritical(LogCategory, ex);
                return new
                {
                    IsError = true,
                    ErrorMessage = string.Format("{0}:\r\n{1}", ex.Message, ex.StackTrace)
                };
            }
        }

        /// <summary>
        /// Lists production scripts whose MessageType starts with kind, or all of them for an empty
        /// kind or "All". The prefix test is case-sensitive and anchored at the start, so kind
        /// "Task" matches "Task" but not "ScheduledTask".
        /// </summary>
        public List<DispatchMessageType> ProductionScripts(string kind)
        {
            List<DispatchMessageType> list;
            if (string.IsNullOrEmpty(kind) || kind == "All")
            {
                list = Program.MessageEventInstance.MessageTypes.Values.ToList();
            }
            else
            {
                list = Program.MessageEventInstance.MessageTypes.Values.Where(a => a.MessageType.StartsWith(kind)).ToList();
            }

            // The list holds the same DispatchMessageType objects stored in MessageTypes (it is a
            // reference type), so setting IsPaused and Statistic here updates the shared instances
            // too. Items with no task or no statistic keep whatever values they already carried.
            foreach (var item in list)
            {
                var currentTask = Program.TaskProcessor.GetTask(item.Name);
                if (currentTask != null)
                {
                    item.IsPaused = currentTask.IsPaused;
                }

                if (Program.MessageEventInstance.MessageStatistics.ContainsKey(item.Name))
                {
                    item.Statistic = Program.MessageEventInstance.MessageStatistics[item.Name];
                }
            }

            return list;
        }

        /// <summary>
        /// The topic "active", in any letter case, returns a snapshot of the in-memory master list
        /// and ignores cutoffDate. Any other topic searches stored messages newer than the cutoff;
        /// a null topic throws on ToLower and is logged and rethrown.
        /// </summary>
        public List<DispatchMessage> FindActive(string topic, string cutoffDate)
        {
            try
            {
                if (topic.ToLower() == "active")
                {
                    return FormMainWindow.MasterMessageList.ToList();
                }
                DateTime tmp;
                // A missing or unparsable cutoff falls back to 30 days before now in UTC.
                if (!DateTime.TryParse(cutoffDate, out tmp))
                {
                    tmp = DateTime.UtcNow.AddDays(-30);
                }
                else
                {
                    // A parsed value without an offset has unspecified kind, which ToUniversalTime
                    // treats as server local time before converting.
                    tmp = tmp.ToUniversalTime();
                }
                return DispatchMessageAdapter.FindActiveMessages(topic, tmp);
            }
            catch (Exception ex)
            {
                ConfigLogger.Instance.LogCritical(LogCategory, ex);
                throw ex;
            }
        }

        /// <summary>
        /// Fetches message history
        /// </summary>
        /// <param name="name">Name of script</param>
        public List<DispatchMessage> GetMessageHistory(string name)
        {
            // Delegates to the adapter with a fixed count of 100.
            return DispatchMessageAdapter.GetPreviousMessageTypes(name, 100);
        }

        public DispatchMessage GetMessage(string id)
        {
            // long.Parse is not guarded here, so a null or non-numeric id throws to the caller.
            return DispatchMessageAdapter.Get(long.Parse(id));
        }

        public bool CancelQueue(CancelQueueMessage msg)
        {
            // Cancels through the running message engine, while the string overload below goes
            // straight to the data adapter by telegram number.
            return Program.MessageEventInstance.CancelDynamicQueue(msg);
        }

        public bool CancelMessage(CancelMessage msg)
        {
            return Program.MessageEventInstance.CancelMessage(msg);
        }


        public bool CancelMessage(string telegramNo)
        {

            // Cancellation by telegram number is handled in the data layer and returns the
            // adapter's result unchanged.
            return DispatchMessageAdapter.Cancel(telegramNo);
        }

        public bool ResendMessage(long id)
        {

            // Resending is handled by the data adapter for the given stored message id.
            return DispatchMessageAdapter.Resend(id);
        }

        public List<DispatchMessage> FindMessages(SearchArguments args)
        {
            return DispatchMessageAdapter.FindMessages(args);
        }

        /// <summary>
        /// Builds a fresh status from the live engine counters on every call instead of returning a
        /// cached snapshot.
        /// </summary>
        public ServiceStatus GetSummary()
        {
            return new ServiceStatus
            {
                ActiveMessages = Program.MessageEventInstance.ActiveMessages,
                PendingAckCount = Program.MessageEventInstance.PendingMessages,
                TodayErrorCount = Program.MessageEventInstance.ErrorMessages,
                TodayMessageCount = Program.MessageEventInstance.TotalMessages,
                MBUsed = Program.MBUsed,
                Version = Program.GetProductVersion()
            };
        }
        /// <summary>
        /// Returns null for an empty or non-numeric id and also when no running script has that id.
        /// SingleOrDefault throws if two running scripts share the same id.
        /// </summary>
        public DispatchMessageType GetScript(string id)
        {
            if (string.IsNullOrEmpty(id))
            {
                return null;
            }

            long scriptId = 0;

            if (!long.TryParse(id, out scriptId))
            {
                return null;
            }

            return DispatchMessageTypeAdapter.GetRunningScripts().SingleOrDefault(a => a.Id == scriptId);
        }

        /// <summary>
        /// Sorts the running scripts into Event, Task and Endpoint lists by MessageType prefix,
        /// keeping only Id, Name and Version for each.
        /// </summary>
        public ScriptDefinitions GetScriptDefinitions()
        {
            var ret = new ScriptDefinitions();
            try
            {
                var data = DispatchMessageTypeAdapter.GetRunningScripts();
                ret.Status = DispatchMessageAdapter.GetUniqueStatusList();

                // Prefix tests are case-sensitive, so "ScheduledTask" entries fall into none of
                // the three lists.
                ret.EventNames = data.Where(a => a.MessageType.StartsWith("Event")).Select(a => new Definition
                {
                    Id = a.Id,
                    Name = a.Name,
                    Version = a.Version
                }).ToList();

                ret.TaskNames = data.Where(a => a.MessageType.StartsWith("Task")).Select(a => new Definition
                {
                    Id = a.Id,
                    Name = a.Name,
                    Version = a.Version
                }).ToList();

                ret.EndPoints = data.Where(a => a.MessageType.StartsWith("Endpoint")).Select(a => new Definition
                {
                    Id = a.Id,
                    Name = a.Name,
                    Version = a.Version
                }).ToList();

            }
            catch (Exception exception)
            {
                // On failure Status is replaced by the exception message and stack trace; lists
                // not filled before the exception keep the values new ScriptDefinitions gave them,
                // and the error is returned rather than thrown.
                ret.Status = new List<string>();
                ret.Status.Add(exception.Message);
                ret.Status.Add(exception.StackTrace);
            }
            return ret;
        }
        public List<DataSourceState> GetAllDatasources()
        {
            // Copies the data source states into a new list each call.
            return Program.ScriptingDataSourceInstance.GetStates().ToList();
        }
        public List<ScriptStatistic> GetAllStats()
        {
            // Returns a copy of the statistics collection, though the ScriptStatistic objects
            // inside are the live ones.
            return Program.MessageEventInstance.MessageStatistics.Values.ToList();
        }

        /// <summary>
        /// Returns null when no statistic exists for the name.
        /// </summary>
        public ScriptStatistic GetStats(string name)
        {
            if (Program.MessageEventInstance.MessageStatistics.ContainsKey(name))
            {
                return Program.MessageEventInstance.MessageStatistics[name];
            }
            return null;
        }
        public void SetMessageListState(ResetMessageList msg)
        {
            // The caller's IP address is taken from WCF's remote endpoint property and passed to
            // the adapter with the message.
            var address = ((RemoteEndpointMessageProperty)OperationContext.Current.IncomingMessageProperties[RemoteEndpointMessageProperty.Name]).Address;
            DispatchMessageAdapter.SetMessageList(msg, address);
        }

        /// <summary>
        /// Stores a new message with status "NotProcessed" and the current UTC time; nothing is
        /// executed here. An empty Source is replaced by the caller's IP address, and each creation
        /// is logged at warning level with id, script name and address.
        /// </summary>
        public void CreateMessage(ExecuteScriptMessage msg)
        {
            var address = ((RemoteEndpointMessageProperty)OperationContext.Current.IncomingMessageProperties[RemoteEndpointMessageProperty.Name]).Address;
            ConfigLogger.Instance.LogWarning(LogCategory, $"New message: {msg.Id} for script: {msg.Name} created from {address}");
            if (string.IsNullOrEmpty(msg.Source))
            {
                msg.Source = address;
            }
            DispatchMessageAdapter.Save(new DispatchMessage
            {
                Status = "NotProcessed",
                Id = msg.Id,
                Name = msg.Name,
                Data = msg.Context,
                Source = msg.Source,
                UserDefinedKey = msg.UserDefinedKey,
                Arguments = msg.Arguments,
                CreateTime = DateTime.UtcNow
            });
        }
        public void Options()
        {
            // Answers an OPTIONS request by listing the supported HTTP verbs in a Public header.
            WebOperationContext.Current.OutgoingResponse.Headers.Add("Public", "OPTIONS, GET, POST, PUT, DELETE");
        }

        /// <summary>
        /// severityLevel is a comma-separated list of ScriptLogSeverityEnum names; unrecognised
        /// names are skipped, so "Error,Bogus" shows only Error entries while "Bogus" alone shows
        /// nothing. Empty severityLevel or category disables that filter, category must match
        /// exactly, and at most the 1000 newest entries are returned.
        /// </summary>
        public List<ScriptLogMessage> GetLogMessages(string severityLevel, string category)
        {
            var logs = FormMainWindow.CurrentLogs;
            var logLevelToView = new List<ScriptLogSeverityEnum>();

            if (!string.IsNullOrEmpty(severityLevel))
            {
                foreach (var level in severityLevel.Split(new []{','}))
                {
                    ScriptLogSeverityEnum tmp;
                    // Enum.TryParse without an ignore-case flag is case-sensitive and also accepts
                    // numeric strings as enum values.
                    if (Enum.TryParse<ScriptLogSeverityEnum>(level, out tmp))
                    {
                        logLevelToView.Add(tmp);
                    }
                }
            }

            return
                logs.Where(a => logLevelToView.Contains(a.LogLevel) || string.IsNullOrEmpty(severityLevel))
                    .Where(a => a.Category == category || string.IsNullOrEmpty(category))
                    .OrderByDescending(a => a.Timestamp)
                    .Take(1000)
                    .ToList();
        }

        /// <summary>
        /// Removes the state entry recorded for the queue under the "$_DYNAMIC_QUEUE" key and, when
        /// Reset is set, also asks the adapter to reset locked messages for that queue.
        /// </summary>
        public void ClearQueueLock(ClearQueueLockMessage msg)
        {
            ConfigLogger.Instance.LogInfo(LogCategory, string.Format("ClearQueueLock Called: Queue:{0} Reset:{1}", msg.QueueName, msg.Reset));
            DispatchMessageStateAdapter.Delete("$_DYNAMIC_QUEUE", msg.QueueName);
            if (msg.Reset)
            {
                DispatchMessageAdapter.ResetLocked(msg.QueueName);
            }
        }

        public object GetExpiredQueues()
        {
            // Reads all state entries under the "$_DYNAMIC_QUEUE" key, the same key ClearQueueLock
            // deletes from.
            return DispatchMessageStateAdapter.Get("$_DYNAMIC_QUEUE");
        }

        public object GetQueues()
        {
            // Queue information comes from the static data source host rather than from Program.
            return ScriptingDataSourceProcessor.Host.GetAllInformationStatistics();
        }

        /// <summary>
        /// Passes both search terms to the state adapter unchanged.
        /// </summary>
        public List<StateEntry> FindStates(string searchname, string searchvalue)
        {
            return DispatchMessageStateAdapter.Find(searchname, searchvalue);
        }

        /// <summary>
        /// Runs a lower-cased command against a script and returns its statistic afterwards, or
        /// null. Except for "start", a script with no statistic is rejected before the switch, so
        /// an unknown command for such a script returns null instead of throwing. Task and
        /// ScheduledTask scripts are routed to TaskProcessor and all other kinds to the data source
        /// processor.
        /// </summary>
        public ScriptStatistic ExecuteScriptAction(string cmd, string scriptName)
        {
            ConfigLogger.Instance.LogDebug(LogCategory, $"ExecuteScriptAction: {cmd} {scriptName}");
            if (!Program.MessageEventInstance.MessageStatistics.ContainsKey(scriptName) && cmd.ToLower() != "start")
            {
                ConfigLogger.Instance.LogError(LogCategory, "Message statistic not found;");
                return null;
            }

            switch (cmd.ToLower())
            {
                // Pause and resume always go to TaskProcessor, whatever the script's message type.
                case "pause":
                    Program.TaskProcessor.Pause(scriptName);
                    break;

                case "resume":
                    Program.TaskProcessor.Resume(scriptName);
                    break;

                // Start does nothing for a name that is not among the known message types.
                case "start":
                    if (Program.MessageEventInstance.MessageTypes.ContainsKey(scriptName))
                    {
                        var msgType = Program.MessageEventInstance.MessageTypes[scriptName];
                        if (msgType.MessageType == MessageTypeEnum.Task.ToString() ||
                            msgType.MessageType == MessageTypeEnum.ScheduledTask.ToString())
                        {
                            Program.TaskProcessor.Start(scriptName);
                        }
                        else
                        {
                            Program.ScriptingDataSourceInstance.Start(scriptName);
                        }
                    }

                    break;
                case "stop":
                    if (Program.MessageEventInstance.MessageTypes.ContainsKey(scriptName))
                    {
                        var msgType = Program.MessageEventInstance.MessageTypes[scriptName];
                        if (msgType.MessageType == MessageTypeEnum.Task.ToString() ||
                            msgType.MessageType == MessageTypeEnum.ScheduledTask.ToString())
                        {
                            Program.TaskProcessor.Stop(scriptName);
                        }
                        else
                        {
                            Program.ScriptingDataSourceInstance.Stop(scriptName);
                        }
                    }
                    break;

                // A name not among the known message types is started directly on TaskProcessor;
                // the membership test is then made again after that call before routing by message
                // type.
                case "enable":
                    if (!Program.MessageEventInstance.MessageTypes.ContainsKey(scriptName))
                    {
                        Program.TaskProcessor.Start(scriptName);
                    }
                    if (Program.MessageEventInstance.MessageTypes.ContainsKey(scriptName))
                    {
                        var msgType = Program.MessageEventInstance.MessageTypes[scriptName];
                        if (msgType.MessageType == MessageTypeEnum.Task.ToString() ||
                            msgType.MessageType == MessageTypeEnum.ScheduledTask.ToString())
                        {
                            Program.TaskProcessor.Start(scriptName);
                        }
                        else
                        {
                            Program.ScriptingDataSourceInstance.Start(scriptName);
                        }
                    }
                    break;

                // Mirrors "enable": unknown names are stopped on TaskProcessor, then known names
                // are routed by message type.
                case "disable":
                    if (!Program.MessageEventInstance.MessageTypes.ContainsKey(scriptName))
                    {
                        Program.TaskProcessor.Stop(scriptName);
                    }
                    if (Program.MessageEventInstance.MessageTypes.ContainsKey(scriptName))
                    {
                        var msgType = Program.MessageEventInstance.MessageTypes[scriptName];
                        if (msgType.MessageType == MessageTypeEnum.Task.ToString() ||
                            msgType.MessageType == MessageTypeEnum.ScheduledTask.ToString())
                        {
                            Program.TaskProcessor.Stop(scriptName);
                        }
                        else
                        {
                            Program.ScriptingDataSourceInstance.Stop(scriptName);
                        }
                    }                 
                    break;

                default:
                    // Reached only when the script already has a statistic, because the guard
                    // above returns null first otherwise.
                    throw new ApplicationException($"Invalid cmd {cmd} passed to script action");
            }

            // A fresh lookup is used because a start may have run against a script that had no
            // statistic beforehand.
            if (Program.MessageEventInstance.MessageStatistics.ContainsKey(scriptName))
            {
                return Program.MessageEventInstance.MessageStatistics[scriptName];
            }

            return null;
        }
        /// <summary>
        /// Looks up the account named in the User-Name request header and returns its
        /// comma-separated permissions as an array. A user with no account still gets Authorized
        /// true with an empty permission list, an account with null Permissions yields a null
        /// array, and only an exception produces Authorized false.
        /// </summary>
        public object UserInfo()
        {
            try
            {
                var userName = WebOperationContext.Current.IncomingRequest.Headers.Get("User-Name");
                var userAccount = new SimpleFile().GetUser(userName);
                if (userAccount != null)
                {
                    return new
                    {
                        Authorized = true,
                        Permissions = userAccount.Permissions?.Split(new[] { ',' })
                    };
                }
                return new {Authorized = true, Permissions = new string[] { } };
            }
            catch (Exception ex)
            {
                return new
                {
                    Authorized = false,
                    ErrorMessage = ex.Message
                };
            }
        }

        /// <summary>
        /// Runs an endpoint script with the request body as input and the User-Name header passed
        /// as the user. Unlike ExecutePOSTEndPoint it neither rejects HttpBasicAuthEnable endpoints
        /// nor URL-decodes form bodies, and unlike it, it updates the script's statistics on each
        /// run.
        /// </summary>
        public object ExecutePOSTEndPointAuth(string name, Stream streamdata)
        {
            // The "__debug__" prefix selects a development build; Replace strips every occurrence
            // of the marker, so "__debug__Orders" compiles the development source of "Orders".
            var isDebug = name.StartsWith("__debug__");
            DispatchMessageType scriptContext = null;
            try
            {
                var userName = WebOperationContext.Current.IncomingRequest.Headers.Get("User-Name");
                var reader = new StreamReader(streamdata);
                var data = reader.ReadToEnd();
                reader.Close();
                reader.Dispose();

                if (isDebug)
                {
                    // Any compiled entry under the debug name is removed before CompileDevelopment
                    // runs again for this request; debug runs skip the cache and statistics.
                    ScriptEngine.Compiled.Remove(name);
                    var selectedType = Program.MessageEventInstance.CompileDevelopment(name,name.Replace("__debug__", ""));
                    var retdat1 = ScriptEngine.ExecuteEndpoint(selectedType, data, userName);
                    ConfigLogger.Instance.LogInfo(LogCategory, $"Running debug script: {selectedType.Name} <== {name}");
                    return new
                    {
                        Authorized = true,
                        IsError = false,
                        Result = retdat1
                    };
                }
                var messageTypes = Program.MessageEventInstance.MessageTypes;
                if (messageTypes.ContainsKey(name))
                {
                    scriptContext = messageTypes[name];
                    if (!Program.MessageEventInstance.MessageStatistics.ContainsKey(name))
                    {
                        // A statistic is created on first use so the counters below always have an
                        // entry to update.
                        Program.MessageEventInstance.MessageStatistics[name] = new ScriptStatistic(name);
                    }
                    var stat = Program.MessageEventInstance.MessageStatistics[name];
                    stat.ExecutionCount++;
                    stat.LastExecutionTime = DateTime.UtcNow;
                    Program.MessageEventInstance.MessageStatistics[name].LastExecutionTime = DateTime.UtcNow;

                    
                    // A cache hit returns the stored Result without running the script; the
                    // execution count has already risen, but LastSuccessfulExecutionTime is not
                    // touched.
                    var temp = EndpointCacheManager.CheckEndPointCache(messageTypes[name], name, data);
                    if (temp != null)
                    {
                        return new
                        {
                            Authorized = true,
                            IsError = false,
                            Result = temp.Result
                        };
                    }

                    var retdat = ScriptEngine.ExecuteEndpoint(messageTypes[name], data, userName);
                    // Successful results are cached under the script name and the exact request
                    // body, so only an identical body can hit this entry.
                    EndpointCacheManager.AddCacheItem(
                        name,
                        data,
                        retdat);

                    stat.LastSuccessfulExecutionTime = DateTime.UtcNow;
                    return new
                    {
                        Authorized = true,
                        IsError = false,
                        Result = retdat
                    };
                }

                return new
                {
                    Authorized = false,
                    ErrorMessage = $"Script:{name} is undefined"
                };
            }
            catch (Exception exception)
            {
                
                // Debug runs skip failure counting and mail. scriptContext is still null when the
                // failure happened before lookup, and SendEmail then sends with no recipients from
                // the script configuration.
                if (!isDebug)
                {
                    if (Program.MessageEventInstance.MessageStatistics.ContainsKey(name))
                    {
                        Program.MessageEventInstance.MessageStatistics[name].FailureCount++;
                        Program.MessageEventInstance.MessageStatistics[name].FailureTime = DateTime.UtcNow;
                    }
                    SendEmail(scriptContext, exception);
                }
                return new
                {
                    Authorized = false,
                    ErrorMessage = exception.Message
                };
            }          
        }

        /// <summary>
        /// GET variant of the endpoint runner: the input is the context value from the request and
        /// the user is always empty. Endpoints whose configuration enables HttpBasicAuth are
        /// refused by throwing, so that refusal counts as a failure and triggers a notification
        /// mail like any other error.
        /// </summary>
        public object ExecuteGETEndPoint(string name, string context)
        {
            var isDebug = name.StartsWith("__debug__");
            DispatchMessageType scriptContext = null;
            try
            {
                ConfigLogger.Instance.LogDebug(LogCategory,$"HTTP-GET: name: {name}, content:{context}");

                if (isDebug)
                {
                    ScriptEngine.Compiled.Remove(name);
                    // Debug GETs also drop the name from ScriptEngine.EndpointScriptCache, which
                    // the POST debug paths leave as is.
                    ScriptEngine.EndpointScriptCache.Remove(name);
                    var selectedType = Program.MessageEventInstance.CompileDevelopment(name,name.Replace("__debug__", ""));
                    var retdat1 = ScriptEngine.ExecuteEndpoint(selectedType, context, "");
                    ConfigLogger.Instance.LogInfo(LogCategory, $"Running debug script: {selectedType.Name} <== {name}");
                    return new
                    {
                        Authorized = true,
                        IsError = false,
                        Result = retdat1
                    };
                }
                var messageTypes = Program.MessageEventInstance.MessageTypes;
                if (messageTypes.ContainsKey(name))
                {
                    scriptContext = messageTypes[name];
                    // The setting goes through Convert.ToBoolean, so a null value counts as false
                    // and lets the call through.
                    if (Convert.ToBoolean(messageTypes[name].GetConfiguration().HttpBasicAuthEnable))
                    {
                        throw new UnauthorizedAccessException("Endpoint marked for HttpBasicAuthorization; Use EndpointPOSTAuth method");
                    }

                    ScriptStatistic stat = null;
                    if (Program.MessageEventInstance.MessageStatistics.ContainsKey(name))
                    {
                        stat = Program.MessageEventInstance.MessageStatistics[name];
                    }
                    else
                    {
                        // The new statistic is stored before counting so later lookups by name
                        // find the same object.
                        stat = new ScriptStatistic(name);
                        Program.MessageEventInstance.MessageStatistics[name] = stat;
                    }
                    stat.ExecutionCount++;
                    stat.LastExecutionTime = DateTime.UtcNow;
                    Program.MessageEventInstance.MessageStatistics[name].LastExecutionTime = DateTime.UtcNow;

                    var temp = EndpointCacheManager.CheckEndPointCache(messageTypes[name], name, context);
                    if (temp != null)
                    {
                        return new
                        {
                            Authorized = true,
                            IsError = false,
                            Result = temp.Result
                        };
                    }

                    var retdat = ScriptEngine.ExecuteEndpoint(messageTypes[name], context, "");
                    EndpointCacheManager.AddCacheItem(
                        name,
                        context,
                        retdat);

                    stat.LastSuccessfulExecutionTime = DateTime.UtcNow;
                    return new
                    {
                        Authorized = true,
                        IsError = false,
                        Result = retdat
                    };
                }
                return new
                {
                    Authorized = false,
                    ErrorMessage = $"Script is undefined"
                };
            }
            catch (Exception exception)
            {
                if (!isDebug)
                {
                    if (Program.MessageEventInstance.MessageStatistics.ContainsKey(name))
                    {
                        Program.MessageEventInstance.MessageStatistics[name].FailureCount++;
                        Program.MessageEventInstance.MessageStatistics[name].FailureTime = DateTime.UtcNow;
                    }
                    SendEmail(scriptContext, exception);
                }
                return new
                {
                    Authorized = false,
                    ErrorMessage = exception.Message
                };
            }
        }

        /// <summary>
        /// Runs a script as a message rather than as an endpoint: the body becomes the Data of an
        /// in-memory DispatchMessage and the script's own output is not returned, only success or
        /// the exception message. An unknown name throws and goes through the same failure path as
        /// a script error.
        /// </summary>
        public object ExecutePOSTScript(string name, Stream streamdata)
        {
            var isDebug = name.StartsWith("__debug__");
            DispatchMessageType scriptContext = null;
            try
            {
                var contentType = WebOperationContext.Current.IncomingRequest.Headers.Get("Content-Type");
                var reader = new StreamReader(streamdata);
                var strdata = reader.ReadToEnd();
                reader.Close();
                reader.Dispose();
                // Form-encoded bodies lose a leading "ctx=" and are URL-decoded, so "ctx=a%20b"
                // becomes "a b". A request with no Content-Type header makes contentType null and
                // throws here, ending in the catch block.
                if (contentType.Contains("application/x-www-form-urlencoded"))
                {
                    if (strdata.StartsWith("ctx="))
                        strdata = HttpUtility.UrlDecode(strdata.Substring(4));
                    else
                        strdata = HttpUtility.UrlDecode(strdata);
                }
                // The message is built only in memory with Id -1, source "Internal" and status
                // "NotProcessed"; it is not saved by this method.
                var context = new DispatchMessage
                {
                    Id = -1,
                        Name = name,
                        Data = strdata,
                        CreateTime = DateTime.UtcNow,
                        Source = "Internal",
                        Status = "NotProcessed",
                };
                if (isDebug)
                {
                    ScriptEngine.Compiled.Remove(name);
                    scriptContext = Program.MessageEventInstance.CompileDevelopment(name, name.Replace("__debug__", ""));
                    ScriptEngine.Execute(scriptContext, context);
                    ConfigLogger.Instance.LogInfo(LogCategory,
                        $"Running debug script: {scriptContext.Name} <== {name}");
                    return (new
                    {
                        Authorized = true,
                        ErrorMessage = string.Empty
                    });
                }
                var messageTypes = Program.MessageEventInstance.MessageTypes;
                if (!messageTypes.ContainsKey(name))
                {
                    throw new ApplicationException("Script " + name + " does not exist");
                }
                scriptContext = messageTypes[name];
                ScriptEngine.Execute(scriptContext, context);
                return (new
                {
                    Authorized = true,
                    ErrorMessage = string.Empty
                });
            }
            catch (Exception exception)
            {

                if (!isDebug)
                {
                    if (Program.MessageEventInstance.MessageStatistics.ContainsKey(name))
                    {
                        Program.MessageEventInstance.MessageStatistics[name].FailureCount++;
                        Program.MessageEventInstance.MessageStatistics[name].FailureTime = DateTime.UtcNow;
                    }
                    SendEmail(scriptContext, exception);
                }
                return (new
                {
                    Authorized = false,
                    ErrorMessage = exception.Message
                });
            }
        }
        /// <summary>
        /// Unauthenticated POST variant of the endpoint runner: it decodes form bodies like
        /// ExecutePOSTScript, refuses HttpBasicAuth endpoints, uses the cache and passes an empty
        /// user. Successful runs here do not update statistics, while failures still raise
        /// FailureCount when a statistic exists.
        /// </summary>
        public object ExecutePOSTEndPoint(string name, Stream streamdata)
        {
            var isDebug = name.StartsWith("__debug__");
            DispatchMessageType scriptContext = null;
            
            try
            {

                var contentType = WebOperationContext.Current.IncomingRequest.Headers.Get("Content-Type");
                var reader = new StreamReader(streamdata);
                var data = reader.ReadToEnd();
                reader.Close();
                reader.Dispose();
                ConfigLogger.Instance.LogDebug(LogCategory, $"HTTP-POST: [{contentType}] name: [{name}] data: [{data}]");
                // Decoding is skipped for an empty body, which also avoids dereferencing a missing
                // Content-Type when no data was sent.
                if (!string.IsNullOrEmpty(data) && contentType.Contains("application/x-www-form-urlencoded"))
                { 
                    if (data.StartsWith("ctx="))
                        data = HttpUtility.UrlDecode(data.Substring(4));
                    else
                        data = HttpUtility.UrlDecode(data);
                }
                if (isDebug)
                {
                    isDebug = true;
                    ScriptEngine.Compiled.Remove(name);
                    var selectedType = Program.MessageEventInstance.CompileDevelopment(name, name.Replace("__debug__", ""));
                    var retdat1 = ScriptEngine.ExecuteEndpoint(selectedType, data, "");
                    ConfigLogger.Instance.LogInfo(LogCategory, $"Running debug script: {selectedType.Name} <== {name}");
                    return new
                    {
                        Authorized = true,
                        IsError = false,
                        Result = retdat1
                    };
                }
                var messageTypes = Program.MessageEventInstance.MessageTypes;
                if (messageTypes.ContainsKey(name))
                {
                    scriptContext = messageTypes[name];
                    if (Convert.ToBoolean(messageTypes[name].GetConfiguration().HttpBasicAuthEnable))
                    {
                        throw new UnauthorizedAccessException("Endpoint marked for HttpBasicAuthorization; Use EndpointPOSTAuth method");
                    }

                    // The cache key is built from the decoded data, so encoded and plain forms of
                    // the same value share one entry.
                    var tempResult = EndpointCacheManager.CheckEndPointCache(
                        messageTypes[name],
                        name,
                        data);
                    if (tempResult != null)
                    {
                        return new
                        {
                            Authorized = true,
                            IsError = false,
                            Result = tempResult.Result
                        };
                    }

                    var retdat = ScriptEngine.ExecuteEndpoint(messageTypes[name], data, "");
                    EndpointCacheManager.AddCacheItem(
                        name,
                        data,
                        retdat);

                    return new
                    {
                        Authorized = true,
                        IsError = false,
                        Result = retdat
                    };
                }
                return new
                {
                    Authorized = false,
                    ErrorMessage = $"Script is undefined"
                };
            }
            catch (Exception exception)
            {
                if (!isDebug)
                {
                    if (Program.MessageEventInstance.MessageStatistics.ContainsKey(name))
                    {
                        Program.MessageEventInstance.MessageStatistics[name].FailureCount++;
                        Program.MessageEventInstance.MessageStatistics[name].FailureTime = DateTime.UtcNow;
                    }
                    SendEmail(scriptContext, exception);
                }
                return new
                {
                    Authorized = false,
                    ErrorMessage = exception.Message
                };
            }
        }

        public void StateDelete(string itemKey, string value)
        {
            // Deletes the state entry identified by item key and value through the adapter.
            DispatchMessageStateAdapter.Delete(itemKey, value);
        }
        /// <summary>
        /// Always writes the value and then echoes it back with the current UTC time; the stored
        /// entry is not read, so any value the adapter held before is not returned.
        /// </summary>
        public StateEntry StateGetOrSet(string itemKey, string value)
        {
            DispatchMessageStateAdapter.Set(itemKey, value);
            return new StateEntry
            {
                CreateTime = DateTime.UtcNow,
                Item = itemKey,
                StateValue = value
            };
        }
        /// <summary>
        /// Mails a failure report for an endpoint run. Recipients come from the script's JSON
        /// Configuration parsed as EndpointProperties: NotifyOnFailure is split on commas, colons
        /// and semicolons, so "x,y:z" gives three entries and "x,,y" includes an empty one, and
        /// SupressEmailNotify cancels the mail. All exceptions, including a null or invalid
        /// Configuration, are swallowed so the caller's error response is unaffected.
        /// </summary>
        private void SendEmail(DispatchMessageType selectedType, Exception ex)
        {
            try
            {
                var mailTo = new List<string>();
                if (selectedType != null)
                {
                    var properties = JsonConvert.DeserializeObject<EndpointProperties>(selectedType.Configuration);
                    if (properties.SupressEmailNotify)
                    {
                        return;
                    }
                    if (!string.IsNullOrEmpty(properties.NotifyOnFailure))
                    {
                        mailTo.AddRange(properties.NotifyOnFailure.Split(new[] { ',', ':', ';' }));
                    }
                }
                // With a null script the name part of the subject is empty and the recipient list
                // is empty.
                var subject = "Endpoint call: " + selectedType?.Name + " execution failed";
                var msgBody = "Endpoint Execution Failed " + Environment.NewLine + "Error: " + ex.Message + Environment.NewLine + "Full Trace: " + ex.ReadAllExceptions();
                EMailService.SendMessage(mailTo.ToArray(), subject, msgBody);
            }
            catch
            {

            }
        }
        public NotificationConfigEx GetNotification()
        {
            // Wraps the stored notification configuration for the client.
            return new NotificationConfigEx(NotificationConfigurationService.Read());
        }
        /// <summary>
        /// Saves the submitted notification settings first, then optionally sends a test email and
        /// a test SMS, and returns the configuration read back from storage with the test outcome
        /// in ResultMessage. The returned object has both test flags cleared, so submitting it
        /// again unchanged does not send another test.
        /// </summary>
        public NotificationConfigEx SetNotification(NotificationConfigEx msg)
        {
            var subject = "AiL Test Message";
            var body = "AiL test message from host " + Environment.MachineName;
            // Cleared up front so the result holds only the outcome of the tests requested in this
            // call.
            msg.ResultMessage = string.Empty;
            msg.WriteList(msg.MailToEntry, msg.SmsToEntry);
            NotificationConfigurationService.Write(msg);
            if (msg.TestEmail)
            {
                // The email test goes to EmailSettings.MailTo, while the SMS test below uses
                // SmsToEntry directly.
                msg.ResultMessage = EMailService.SendMessage(msg.EmailSettings.MailTo.ToArray(), subject, body);
            }

            if (msg.TestSms)
            {
                var client = new ScriptingSMSLibrary();
                // When both tests run, the SMS result is appended after a newline to the email
                // result.
                msg.ResultMessage += (msg.TestEmail ? Environment.NewLine : string.Empty) + client.SendMessage(msg.SmsToEntry, subject, body, true);
            }


            // Re-reading storage makes the returned settings reflect exactly what Write persisted
            // rather than the submitted object.
            var result = new NotificationConfigEx(NotificationConfigurationService.Read())
            {
                ResultMessage = msg.ResultMessage
            };
            result.TestSms = false;
            result.TestEmail = false;
            return result;
        }
        #endregion
    }
}
