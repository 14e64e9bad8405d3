/*
 * Polls the message store for dispatch messages and runs each one through a compiled script. A
 * message runs on the .NET thread pool, on one shared sync thread, or on a named sync queue that
 * has its own thread. Initialize, called from the constructor, starts Proc. Proc first recovers
 * messages left mid-run, then retries a full production compile until it succeeds. After that it
 * loops: wait for a new-message signal, apply recovery files, retire idle queues, fetch and route
 * messages, send throttled failure alerts, and purge old rows. ExecuteScript runs one message,
 * keeps the Interlocked counters and per-script statistics, retries through RedoExecution and
 * persists state through UpdateMessageState, which falls back to JSON recovery files. Setting
 * ThreadRunning stops every loop, and setting CompileActive pauses dispatch during a recompile.
 */
namespace DM.Service
{
    using BitFactory.Logging;
    using DM.Library;
    using DM.Library.Collections.Threaded;
    using DM.Library.DataAccess.Adapter;
    using DM.Library.Domain;
    using DM.Library.Domain.Interfaces;
    using DM.Library.Scripting;
    using Newtonsoft.Json;
    using System;
    using System.Collections.Generic;
    using System.Configuration;
    using System.Diagnostics;
    using System.IO;
    using System.Linq;
    using System.Text;
    using System.Threading;
    
    
    /// <summary>
    /// Owns the dispatch loop, the sync queues, the compiled script registry and the failure
    /// notification path. Its counters and collections are read and changed from the Proc thread,
    /// the sync threads and pool threads at the same time.
    /// </summary>
    public class MessageEventProcessor
    {
        /// <summary>
        ///  Minimum # of calls to CheckForMessages that must fail before sending
        ///  a notfication email (required to avoid sending emails on evey transient DB issue)
        /// </summary>
        private const int MIN_FAILURES_BEFORE_SENDING_ALERT = 5;
        /// <summary>
        /// After sending a notification email, wait this many failed calls before sending another warning
        /// of the inability to read messages
        /// </summary>
        private const int FAILURES_BETWEEN_ALERTS = (60 * 2) * 5;

        private const string LogCategory = "MessageEventProcessor";
        /// <summary>
        /// Messages currently inside ExecuteScript. It is incremented on entry and decremented on
        /// every path out of it, including the early returns for missing and expired messages.
        /// </summary>
        private long _ActiveMessages;
        /// <summary>
        /// Messages fetched by Proc but not yet started. It goes up once per fetched message. It
        /// goes down when execution starts, when a message is cancelled or rejected as undefined,
        /// and when a sync queue is drained. Each decrement is skipped when the value read is
        /// already zero.
        /// </summary>
        private long _PendingMessages;
        /// <summary>
        /// Counts undefined, expired and exception-failed messages, and messages whose execution
        /// context is missing. Nothing in this class resets it.
        /// </summary>
        private long _ErrorMessages;
        /// <summary>
        /// Manual-reset event that Proc waits on for up to 5 seconds per pass. NotifyNewMessage
        /// sets it to end that wait early, and Proc resets it after every wait. It is static so the
        /// static NotifyNewMessage can reach it, which means each new instance replaces it.
        /// </summary>
        internal static System.Threading.EventWaitHandle NewMessageWait;
        /// <summary>
        /// Incremented once for every message CheckForMessages returns, including messages that
        /// turn out to be undefined.
        /// </summary>
        private long _TotalMessages;

        /// <summary>
        /// Defaults to 10 and may be overridden by the MaxThreadsForPool app setting in the
        /// constructor. Proc passes it as both the worker and the I/O completion-port maximum to
        /// ThreadPool.SetMaxThreads, which affects the whole process.
        /// </summary>
        public int MaxThreadsForPool = 10;

        /// <summary>
        /// Named sync queues keyed by queue name. AutoStartQueue adds an entry, and
        /// LookForIdleQueues or definition_Shutdown removes it. Each definition has its own thread
        /// running NamedSyncProc, which works through its messages strictly in order.
        /// </summary>
        public TDictionary<string, SyncQueueDefinition> SyncMessageNamedQueues;

        /// <summary>
        /// Single unnamed in-order queue drained by SyncProc. It is created at the start of Proc,
        /// so it stays null until that thread runs.
        /// </summary>
        internal TQueue<ScriptExecutionArgs> SyncMessageQueue;

        /// <summary>
        /// Each constructor call replaces it. ExecuteScript, the cancel paths and the shutdown
        /// handler record message start, completion and cancellation here.
        /// </summary>
        public static AnalyticsModel AnalyticDataModel { get; set; }

        /// <summary>
        /// Stores messages related to failed scripts
        /// </summary>
        public TQueue<FailureNotificationArgs> FailedScriptEvents { get; set; }

        /// <summary>
        /// Maps script names to last notification time
        /// </summary>
        public TDictionary<string, DateTime> FailedScriptEventMap { get; set; }

        /// <summary>
        /// Resource that provides access to Sms notification settings and services
        /// </summary>
        protected NotificationConfig SmsService { get; set; }

        /// <summary>
        /// Email service utility
        /// </summary>
        internal IEmailService EmailService { get; set; }

        /// <summary>
        /// Indicates whether or not the server can process messages successfully
        /// </summary>
        public bool productionReady { get; set; }

        /// <summary>
        ///  Number of calls to CheckForMessages that have failed so far
        /// </summary>
        internal int getMessageFailureCounter = MIN_FAILURES_BEFORE_SENDING_ALERT;

        /// <summary>
        /// Set when the alert on failed calls to CheckForMessages is sent; only then does the next
        /// successful call send the recovery email
        /// </summary>
        private bool _ReadFailureAlertSent;

        /// <summary>
        /// Sets a default retry time for a message if there is no existing value
        /// </summary>
        internal long Default_Retry_Time = 30L;

        /// <summary>
        /// Milliseconds NamedSyncProc waits before re-running a blocking message whose arguments
        /// carry no RetryFailedInSecs.
        /// </summary>
        internal int DefaultWaitTimeMs = 60000;

        /// <summary>
        /// Collections and settings must be ready before Initialize, because Initialize starts the
        /// Proc thread, which reads them straight away.
        /// </summary>
        public MessageEventProcessor()
        {
            productionReady = false;
            // The event name is a new GUID, so every instance gets its own named system event. It
            // starts unset and stays set until Proc resets it.
            NewMessageWait = new System.Threading.EventWaitHandle(false, System.Threading.EventResetMode.ManualReset, Guid.NewGuid().ToString());
            EmailService = new ScriptingEmailLibrary(); 
            FailedScriptEventMap = new TDictionary<string, DateTime>();
            FailedScriptEvents = new TQueue<FailureNotificationArgs>();
            MessageTypes = new TDictionary<string, DispatchMessageType>();
            MessageStatistics = new TDictionary<string, ScriptStatistic>();
            AnalyticDataModel = new AnalyticsModel();
            MessageStatistics = new TDictionary<string, ScriptStatistic>();
            SyncMessageNamedQueues = new TDictionary<string, SyncQueueDefinition>();

            // Read before Initialize, whose Proc thread passes it to ThreadPool.SetMaxThreads.
            var sMaxThreadsForPool = ConfigurationManager.AppSettings["MaxThreadsForPool"];
            // Int32.Parse throws on a non-numeric setting, and that exception leaves the
            // constructor.
            if (!String.IsNullOrEmpty(sMaxThreadsForPool))
            {
                this.MaxThreadsForPool = Int32.Parse(sMaxThreadsForPool);
            }

            // From here on the Proc thread runs alongside the rest of this constructor.
            Initialize();

            SmsService = NotificationConfigurationService.Read();
        }

        /// <summary>
        /// CompileProduction() raises this at the end of a full recompile, but only when it has a
        /// subscriber. The startup script is fired under the same condition.
        /// </summary>
        public event EventHandler RecompileComplete;
        /// <summary>
        /// Every loop in this class (Proc, SyncProc, NamedSyncProc) keeps running while a WaitOne
        /// on this event returns false. Setting it stops all of them.
        /// </summary>
        public EventWaitHandle ThreadRunning { get; set; }
        /// <summary>
        /// Set for the whole of CompileProduction() and reset in its finally block. While it is
        /// set, Proc logs and skips dispatch.
        /// </summary>
        public EventWaitHandle CompileActive { get; set; }
        public Thread ThreadHandle { get; set; }

        public Thread SyncThreadHandle { get; set; }

        /// <summary>
        /// Compiled scripts by message name, which Proc uses to decide whether a fetched message is
        /// defined. CompileProduction() replaces the whole dictionary. ReloadScript and
        /// CompileProduction(name, context) change single entries.
        /// </summary>
        public TDictionary<string, DispatchMessageType> MessageTypes { get; set; }

        /// <summary>
        /// Per-script run and failure statistics. Each ScriptStatistic also serves as the lock for
        /// updating its own counters.
        /// </summary>
        public TDictionary<string, ScriptStatistic> MessageStatistics { get; set; }

        /// <summary>
        /// Interlocked.Read keeps the 64-bit read atomic even in a 32-bit process.
        /// </summary>
        public long ActiveMessages 
        {
            get { return Interlocked.Read(ref _ActiveMessages); }
        }

        public long PendingMessages
        {
            get { return Interlocked.Read(ref _PendingMessages); }
        }

        /// <summary>
        /// Static so code without an instance can wake Proc. It does nothing until an instance has
        /// created the event.
        /// </summary>
        internal static void NotifyNewMessage()
        {
            if (NewMessageWait == null) return;
            NewMessageWait.Set();
        }

        public long ErrorMessages 
        {
            get { return Interlocked.Read(ref _ErrorMessages); }
            
        }
        /// <summary>
        /// Recompiles one production script by name and registers it in the shared instance's
        /// MessageTypes. It throws when no running version exists or the compile reports errors.
        /// VerifyRunningScripts then drops entries no longer running. Task types also push their
        /// new configuration to the task processor. It returns the compiled DispatchMessageType.
        /// </summary>
        internal object ReloadScript(string name)
        {
            DispatchMessageType mt = DispatchMessageTypeAdapter.GetRunningScripts().SingleOrDefault(a => a.Name == name);
            if (mt == null)
            {
                throw new System.ApplicationException(string.Format("Script cannot be started at server (no production version found): " + name));
            }

            CompileScript(mt);
            // When CompileErrors is null, the lifted comparison null > 0 is false, so no exception
            // is thrown.
            if (mt.CompileErrors?.Length > 0)
            {
                throw new ApplicationException(mt.CompileErrors);
            }

            // The script is stored in Program.MessageEventInstance, which may be an instance other
            // than this.
            Program.MessageEventInstance.MessageTypes[mt.Name] = mt;
            this.VerifyRunningScripts();

            if (mt.MessageType == MessageTypeEnum.Task.ToString() || mt.MessageType == MessageTypeEnum.TaskSinglton.ToString())
            {
                Program.TaskProcessor.SetConfiguration(mt);
            }
                    
            return mt;
        }

        public long TotalMessages 
        {
            get { return Interlocked.Read(ref _TotalMessages); }
           
        }

        /// <summary>
        /// Loads script engine settings and initializes the queue library when one is configured;
        /// otherwise it logs and continues. It then creates the two control events under fresh
        /// names and starts Proc. Every call creates new events and another Proc thread.
        /// </summary>
        public void Initialize()
        {
            ConfigLogger.Instance.LogInfo(LogCategory, "Initialize event processor");
            ScriptEngine.InitializeFromAppConfig();

            if (ScriptEngine.QueueLibrary != null)
            {
                ScriptEngine.QueueLibrary.Initialize(ScriptingDataSourceProcessor.Host);
            }
            else
            {
                ConfigLogger.Instance.LogError(LogCategory, String.Format("no messaging library has been configured for this instance"));
            }

            // Both events must exist before the thread starts, because Proc waits on ThreadRunning
            // at once.
            CompileActive = SyncEventFactory2.OpenOrCreate(Guid.NewGuid().ToString(), false, EventResetMode.ManualReset);
            ThreadRunning = SyncEventFactory2.OpenOrCreate(Guid.NewGuid().ToString(), false, EventResetMode.ManualReset); 
            ThreadHandle = new Thread(this.Proc);
            ThreadHandle.Start();
    	}

        /// <summary>
        /// Asks the message adapter to recover messages left mid-run, then returns whether that
        /// succeeded. Any exception is logged and turned into false, so Proc can retry every 20
        /// seconds instead of stopping.
        /// </summary>
        private static bool RecoverMessageProcessingOrExecuting()
        {
            try
            {
                string sAbortProcessingEvents = System.Configuration.ConfigurationManager.AppSettings["AbortExecutingEvents"];

                // The AbortExecutingEvents setting defaults to true when absent. For example,
                // "false" gives false, while "no" fails to parse and becomes true.
                bool abortProcessingEvents = true;
                // TryParse writes false to the out value when parsing fails, which is why the next
                // line sets it back to true.
                if (!string.IsNullOrEmpty(sAbortProcessingEvents) && ! bool.TryParse(sAbortProcessingEvents, out abortProcessingEvents))
                {
                    abortProcessingEvents = true;
                }

                DispatchMessageAdapter.Recover(abortProcessingEvents);
                return true;
            }
            catch (Exception ex)
            {
                ConfigLogger.Instance.LogCritical(LogCategory, ex);
                return false;
            }
        }

        /// <summary>
        /// Cancels a message and its associated processing 
        /// </summary>
        public bool CancelMessage(CancelMessage msg)
        {
            // Only the named sync queues are searched; messages on the thread pool or in
            // SyncMessageQueue cannot be cancelled here. The search stops at the first queue that
            // holds the id.
            foreach (var a in SyncMessageNamedQueues)
            {
                if (a.Value.FindMessage(msg.Id))
                {
                    ConfigLogger.Instance.LogInfo(LogCategory, string.Format("Found message:{0} in queue:{1} invoke cancel",msg.Id, a.Key));
                    var dispatchMessage = a.Value.CancelMessage(msg.Id);

                    if (dispatchMessage != null)
                    {
                        // The message is leaving a queue before it ever ran, so it no longer
                        // counts as pending.
                        if (PendingMessages > 0) Interlocked.Decrement(ref _PendingMessages);
                        AnalyticDataModel.CancelMessage(dispatchMessage);
                        ConfigLogger.Instance.LogInfo(LogCategory, string.Format("Update to message:{0} state:{1}", dispatchMessage.Id, dispatchMessage.Status));
                        UpdateMessageState(dispatchMessage);
                    }
                    else
                    {
                        ConfigLogger.Instance.LogInfo(LogCategory, string.Format("Message: {0} cancel failed to execute", msg.Id));
                    }

                    // True only when the queue handed back the cancelled message. A queue that
                    // finds the id but fails to cancel it still ends the search with false.
                    return dispatchMessage !=null;
                }
               
            }

            ConfigLogger.Instance.LogInfo(LogCategory, string.Format("Message: {0} not found no cancel invoked", msg.Id));

            return false;
        }
        /// <summary>
        /// Cancels every message waiting in the named queue and clears its published statistics. It
        /// returns false for a null request or an unknown queue name, and true otherwise, even if
        /// some messages failed to save.
        /// </summary>
        public bool CancelDynamicQueue(CancelQueueMessage msg)
        {
            if (msg == null)
            {
                ConfigLogger.Instance.LogError(LogCategory, string.Format("Invalid parameter received for CancelDynamicQueue message" ));
                return false;
            }

            if (SyncMessageNamedQueues.ContainsKey(msg.QueueName) == false)
            {
                ConfigLogger.Instance.LogError(LogCategory, string.Format("Attempt to cancel a dynamic queue {0} failed because it does not exists", msg.QueueName));
                return false;
            }
            // Lowers the queue's idle allowance to one minute before it is drained.
            SyncMessageNamedQueues[msg.QueueName].IdleTimeInMinutesBeforeTerminating = 1;
            // DequeueAll empties the queue at once, under the lock that a message cancel holds while
            // it rebuilds the queue, so the drained messages cannot be put back. A failure while
            // saving one message is logged and the rest are still cancelled.
            var queue = SyncMessageNamedQueues[msg.QueueName].SyncMessageQueue;
            List<ScriptExecutionArgs> drained;
            lock (queue) drained = queue.DequeueAll();
            foreach (var message in drained)
            {
                // Each drained message is marked cancelled before it is saved, so the stored row
                // shows the cancel even if a later step throws.
                message.Message.Status = DispatchMessage.StatusCancelled;
                try
                {
                    if (PendingMessages > 0) Interlocked.Decrement(ref _PendingMessages);

                    AnalyticDataModel.CancelMessage(message.Message);
                    // Save writes the message directly. UpdateMessageState writes it again and
                    // also queues it for FormMainWindow.Messages, falling back to a recovery file
                    // if its own write fails.
                    DispatchMessageAdapter.Save(message.Message);
                    UpdateMessageState(message.Message);

                    ConfigLogger.Instance.LogInfo(LogCategory, string.Format("Update to message:{0} state:{1}", message.Message.Id, message.Message.Status));
                }
                catch (Exception ex)
                {
                    ConfigLogger.Instance.LogCritical(LogCategory, ex);
                }
            }

            // Removes the statistics that LookForIdleQueues publishes for this queue name.
            ScriptingDataSourceProcessor.Host.DeleteInformationStats(msg.QueueName);

            return true;
        }

        /// <summary>
        /// Compiles a development script under a new name for a trial run. It returns null when no
        /// development script matches scriptName and throws when the compile reports errors. The
        /// result is renamed in memory only and is not added to MessageTypes.
        /// </summary>
        public DispatchMessageType CompileDevelopment(string developmentName, string scriptName)
        {
            ConfigLogger.Instance.LogInfo("****** COMPILE DEVELOPMENT SCRIPT **********************************");
            ConfigLogger.Instance.LogInfo(LogCategory, string.Format("Compiling script inline: {0}", developmentName));
            ConfigLogger.Instance.LogInfo("***************************************************************");

            var mt = DispatchMessageTypeAdapter.GetDevelopmentScripts().SingleOrDefault(a => a.Name == scriptName);
            if (mt == null)
            {
                return null;
            }
            mt.Name = developmentName;
            // CompileScript only appends errors. Starting from an empty string makes the Length
            // test below count only this compile and never read a null.
            mt.CompileErrors = "";
            CompileScript(mt);
            if (mt.CompileErrors.Length > 0)
            {
                throw new ApplicationException(mt.CompileErrors);
            }

            return mt;
        }

        /// <summary>
        /// Takes a script as JSON and makes it the production version. It returns "" on success, a
        /// fixed message when nothing changed, compile error text when the compile fails, or the
        /// exception message when a later step fails. The branch chosen decides whether a new
        /// script version row is written (revision) or the script is only marked as production.
        /// </summary>
        public string CompileProduction(string name, string context)
        {
            ConfigLogger.Instance.LogInfo("****** COMPILE SINGLE SCRIPT **********************************");
            ConfigLogger.Instance.LogInfo(LogCategory, string.Format("Compiling script inline: {0}", name));
            ConfigLogger.Instance.LogInfo("***************************************************************");

            // context must be a JSON DispatchMessageType; its Name, not the name argument, is used
            // from here on.
            var newScript = JsonConvert.DeserializeObject<DispatchMessageType>(context);

            var mt = DispatchMessageTypeAdapter.GetRunningScripts().SingleOrDefault(a => a.Name == name);
            bool revision = true;
            // No running script has this name, so the JSON is saved first. If a development script
            // already has that name, revision turns false and the stored script is only promoted
            // later. Otherwise the Id is cleared so the save writes a new script.
            if (mt == null)
            {
                if (DispatchMessageTypeAdapter.GetDevelopmentScripts().Count(a => a.Name == newScript.Name) > 0)
                {
                    revision = false;
                }
                else
                {
                    newScript.Id = 0;
                }
                DispatchMessageTypeAdapter.Save(newScript);

            }
            else if (mt.Script != newScript.Script)
            {
                revision = true;
                // The new version follows the running one; for example, running version 4 gives
                // version 5.
                newScript.Version = mt.Version + 1;
                DispatchMessageTypeAdapter.Save(newScript);
            }
            else if (Program.MessageEventInstance.MessageTypes.ContainsKey(newScript.Name)
                && Program.MessageEventInstance.MessageTypes[newScript.Name].Script == newScript.Script)
            {
                ConfigLogger.Instance.LogInfo(LogCategory, string.Format("No change between running or latest script.  No changes applied."));
                return "No change between running or latest script.  No changes applied.";
            }

            // Exceptions from the saves above happen before this try block and reach the caller
            // instead of being returned as text.
            try
            {
                // Reset so the Length check below sees only this compile's errors.
                newScript.CompileErrors = "";

                CompileScript(newScript);
                if (newScript.CompileErrors.Length > 0)
                {
                    return newScript.CompileErrors;
                }

                if (revision)
                {
                    ConfigLogger.Instance.LogInfo(LogCategory, string.Format("Script requires a revision {0}:{1} will mark for production", newScript.Name, newScript.Version));
                    // The version row copies the compiled text and version and is marked active.
                    DispatchMessageScript dms = new DispatchMessageScript()
                    {
                        CreateTime = DateTime.UtcNow,
                        DispatchMessageTypeId = newScript.Id,
                        Script = newScript.Script,
                        Version = newScript.Version, 
                        IsActive = 1
                    };

                    DispatchMessageTypeAdapter.SaveNewScriptVersion(dms);
                    // The type is saved again once dms.Id has been read from the saved version
                    // record, so the type points at the version just written.
                    newScript.DispatchMessageScriptId = dms.Id;
                    DispatchMessageTypeAdapter.Save(newScript);
                    DispatchMessageTypeAdapter.MakeProduction(newScript);
                }
                else
                {
                    ConfigLogger.Instance.LogInfo(LogCategory, string.Format("Marking script {0}:{1} for production", newScript.Name, newScript.Version));
                    DispatchMessageTypeAdapter.MakeProduction(newScript);
                }

                // Registration and the VerifyRunningScripts sweep happen before Enum.Parse. An
                // unknown MessageType value therefore throws after the script is already
                // registered, and the catch returns that exception text.
                Program.MessageEventInstance.MessageTypes[newScript.Name] = newScript;
                this.VerifyRunningScripts();

                // Drops this name from the engine cache that matches its kind. Tasks are also
                // started at once.
                switch ((MessageTypeEnum)Enum.Parse(typeof(MessageTypeEnum), newScript.MessageType))
                {
                    case MessageTypeEnum.Event:
                    case MessageTypeEnum.EventSinglton:
                        ScriptEngine.EventScriptCache.Remove(newScript.Name);
                        break;
                    case MessageTypeEnum.Task:
                    case MessageTypeEnum.TaskSinglton:
                        ScriptEngine.TaskScriptsCache.Remove(newScript.Name);
                        ConfigLogger.Instance.LogInfo(LogCategory, string.Format("Script is a task... issue a start: {0}", newScript.Name));
                        Program.TaskProcessor.Start(newScript.Name);
                        break;
                    case MessageTypeEnum.Endpoint:
                    case MessageTypeEnum.EndpointSinglton:
                        ScriptEngine.EndpointScriptCache.Remove(newScript.Name);
                        break;
                }

                // Marks the main window's script list as stale.
                FormMainWindow.ScriptLibraryIsDirty = true;
                return "";
            }
            catch(Exception ex)
            {
                ConfigLogger.Instance.LogCritical(LogCategory, ex);
                return ex.Message;
            }
        }

        /// <summary>
        /// Removes tasks running but script has been removed
        /// </summary>
        private void VerifyRunningScripts()
        {
            // Compares the in-memory scripts with the running scripts in the database. A name no
            // longer running is removed from the task cache. Tasks are stopped but stay in
            // MessageTypes; every other kind is removed from MessageTypes. ToArray takes a
            // snapshot so entries can be removed during the loop.
            var runningScripts = DispatchMessageTypeAdapter.GetRunningScripts();

            foreach (var script in Program.MessageEventInstance.MessageTypes.Values.ToArray())
            {
                if (runningScripts.Count(a => a.Name == script.Name) == 0)
                {
                    ConfigLogger.Instance.LogStatus(LogCategory, string.Format("Removing script: {0} because it no longer exists", script.Name));
                    ScriptEngine.TaskScriptsCache.Remove(script.Name);
                    // StartsWith("Task") matches both Task and TaskSinglton.
                    if (script.MessageType.StartsWith("Task"))
                    {
                        ConfigLogger.Instance.LogStatus(LogCategory, string.Format("Stopping task: {0}", script.Name));
                        Program.TaskProcessor.Stop(script.Name);
                    }
                    else
                    {
                        Program.MessageEventInstance.MessageTypes.Remove(script.Name);
                    }
                   
                }
            }
            
        }

        /// <summary>
        /// Full recompile of every running script. Setting CompileActive stops Proc from
        /// dispatching. The method then waits up to 60 one-second steps for pending and active
        /// messages to reach zero, and compiles anyway if they do not. It returns false and queues
        /// a critical log entry on an unexpected exception. CompileActive is reset on every exit.
        /// </summary>
        public bool CompileProduction()
        {
            try
            {
                CompileActive.Set();

                // For example, with 3 messages still active the loop sleeps one second at a time,
                // at most 60 times, so the wait lasts at most about a minute.
                for (int i = 60; (_PendingMessages > 0 || _ActiveMessages > 0) && i > 0; i--)
                {
                    ConfigLogger.Instance.LogInfo("****** COMPILE *********************************************************");
                    ConfigLogger.Instance.LogInfo(LogCategory, string.Format("Waiting on messages to shutdown: Pending: {0}  Active: {1}", _PendingMessages, _ActiveMessages));
                    ConfigLogger.Instance.LogInfo("***************************************************************");

                    Thread.Sleep(1000);
                }

                if (_PendingMessages > 0 || _ActiveMessages > 0)
                {
                    ConfigLogger.Instance.LogInfo("Error COMPILE ErrorErrorErrorErrorErrorErrorErrorErrorErrorErrorErrorErrorErrorErrorErrorErrorError");
                    ConfigLogger.Instance.LogError(LogCategory, string.Format("Pending messages did not complete: Pending: {0}  Active: {1} (compile forced)", _PendingMessages, _ActiveMessages));
                    ConfigLogger.Instance.LogInfo("ErrorErrorErrorErrorErrorErrorErrorErrorErrorErrorErrorErrorErrorErrorErrorErrorErrorErrorErrorError");
                }

                // Clearing all three engine caches means no previously compiled entry survives the
                // recompile.
                ScriptEngine.TaskScriptsCache.Clear();
                ScriptEngine.EventScriptCache.Clear();
                ScriptEngine.EndpointScriptCache.Clear();

                // A new dictionary replaces the old one and is filled after assignment, so other
                // threads reading MessageTypes during the loop see it partly filled.
                MessageTypes = new TDictionary<string, DispatchMessageType>();
                foreach (var s in DispatchMessageTypeAdapter.GetRunningScripts())
                {
                    s.CompileErrors = "";

                    // Statistics are created only for names not yet seen, so totals for existing
                    // scripts carry across recompiles.
                    if (!MessageStatistics.ContainsKey(s.Name))
                    {
                        MessageStatistics[s.Name] = new ScriptStatistic(s.Name);
                    }

                    // The script is registered before compiling, so a script whose compile fails
                    // or throws still counts as defined for incoming messages.
                    MessageTypes[s.Name] = s;

                    try
                    {
                        // Compile errors are logged and stored in s.CompileErrors by
                        // CompileScript. An exception is logged here and the loop moves on to the
                        // next script.
                        CompileScript(s);
                    }
                    catch (Exception ex)
                    {
                        ConfigLogger.Instance.LogCritical(LogCategory, ex);
                    }
                }

                // The startup script runs synchronously on this thread, and only when
                // RecompileComplete has a subscriber.
                if (RecompileComplete != null)
                {
                    FireStartupScript();

                    RecompileComplete(this, new EventArgs());
                }

                return true;
            }
            catch (Exception ex)
            {
                ConfigLogger.Instance.LogCritical(LogCategory, ex);
                Program.ServerContext.LoggingQueue.Enqueue(
                    ScriptLogMessageArgs.Create(ScriptLogSeverityEnum.Critical, "CompileProduction(): DM Not Ready: " + ex.Message, "DM.Service"));

                return false;
            }
            finally
            {
                CompileActive.Reset();
            }
        }

        /// <summary>
        /// Compiles a script's primary text into its assembly. C# scripts get the extra references
        /// from the type's configuration; every other language is compiled as VB without them. It
        /// never throws for compile errors. Each error is logged and appended to v.CompileErrors as
        /// one line, and the caller checks that text.
        /// </summary>
        private static void CompileScript(DispatchMessageType v)
        {
            ConfigLogger.Instance.LogInfo(LogCategory, string.Format("Compiling: {0} Script: {1}", v.MessageType, v.Name));

            var primaryScript = ScriptEngine.GetScript(v);
            List<System.CodeDom.Compiler.CompilerError> errors;

            // An empty or missing configuration deserializes to null, and the ?? turns that into
            // default properties.
            EventProperties properties = JsonConvert.DeserializeObject<EventProperties>(v.Configuration ?? "") ?? new EventProperties();
            if (primaryScript.Language == ScriptLanguageEnum.CSharp)
            {
                errors = ScriptEngine.Compile(v.AssemblyName, primaryScript.Text, false, properties.AdditionalReferences);
            }
            else
            {
                errors = ScriptEngine.CompileVB(v.AssemblyName, primaryScript.Text, false);
            }

            if (errors.Count > 0)
            {
                foreach (var err in errors)
                {
                    ConfigLogger.Instance.LogError("MessageEventProcessorCompile", string.Format("Script: {0} {1} at {2},{3}", v.Name, err.ErrorText, err.Line, err.Column));
                    v.CompileErrors = v.CompileErrors + string.Format("Script: {0} {1} at {2},{3}", v.Name, err.ErrorText, err.Line, err.Column) + Environment.NewLine;
                }
            }
        }

        /// <summary>
        /// Thread body for one named sync queue, started by AutoStartQueue with its definition. It
        /// runs the head message, leaves it at the head while it is blocking or awaiting an ack,
        /// and removes it only once it is settled. This keeps messages in order. It exits when
        /// ThreadRunning or the queue's QueueAlive is set, then hands the definition to its
        /// shutdown handling.
        /// </summary>
        public void NamedSyncProc(object param)
        {
            SyncQueueDefinition definition = param as SyncQueueDefinition;
            if (definition == null)
            {
                ConfigLogger.Instance.LogCritical(LogCategory, "Received empty named sync queue request");
            }
            ConfigLogger.Instance.LogInfo(LogCategory, string.Format("Starting sync queue: {0}", definition.Name));

            // When neither event is set, each outer pass waits about 1.5 seconds: 1 second on
            // ThreadRunning, then 0.5 seconds on QueueAlive. That is also the delay before a new
            // item is noticed.
            while (
                ThreadRunning.WaitOne(1000) == false
                && definition.QueueAlive.WaitOne(500) == false
                )
            {
                while (definition.SyncMessageQueue.Count > 0)
                {
                    // The same 1.5-second check runs before every message, so each message in a
                    // named queue waits about that long before it runs.
                    if (ThreadRunning.WaitOne(1000) || definition.QueueAlive.WaitOne(500))
                    {
                        break;
                    }

                    ScriptExecutionArgs context = null;
                    try
                    {
                        context = definition.SyncMessageQueue.Peek();
                    }
                    catch (Exception ex)
                    {
                        ConfigLogger.Instance.LogCritical(LogCategory, ex);
                        break;
                    }

                    // Only Processing, Blocking and ReDoBlocking messages are executed here. A
                    // PendingAck message at the head is not run again while its ack is polled.
                    if (context.Message.Status == DispatchMessage.StatusProcessing || 
                        context.Message.Status == DispatchMessage.StatusBlocking || 
                        context.Message.Status == DispatchMessage.StatusReDoBlocking)
                    {
                        ExecuteScript(context);
                    }
                    if (context.Message.Status == DispatchMessage.StatusBlocking || context.Message.Status == DispatchMessage.StatusReDoBlocking)
                    {
                        // For example, RetryFailedInSecs of 30 gives 30000 ms, and no value gives
                        // DefaultWaitTimeMs.
                        int waitTime = (int)this.GetWaitTimeInMs(context.Message);

                        // QueueAlive is waited on only after the ThreadRunning wait times out, so
                        // a blocking retry can pause up to twice waitTime. After the pause, break
                        // returns to the outer loop, where the same head message runs again.
                        if (ThreadRunning.WaitOne(waitTime) == false)
                        {
                            definition.QueueAlive.WaitOne(waitTime);
                        }
                        ConfigLogger.Instance.LogInfo(LogCategory, string.Format("Retry blocking messages: {0}", context.Message.Id));
                        break;
                    }
                    else if (context.Message.Status == DispatchMessage.StatusPendingAck)
                    {
                        // Pauses about half a second, or about a second if neither event is set,
                        // before each ack poll.
                        if (ThreadRunning.WaitOne(500) == false)
                        {
                            definition.QueueAlive.WaitOne(500);
                        }
                        // The ack state is compared by its string form. On CompleteAck the stored
                        // message is reloaded, saved through UpdateMessageState and dequeued. Any
                        // other state leaves the message at the head to be polled again.
                        string state = AckManager.State(context.Message.Id).ToString();
                        switch (state)
                        {
                            case "CompleteAck":
                                AckManager.Remove(context.Message.Id);
                                DispatchMessage dmsg = DispatchMessageAdapter.Get(context.Message.Id);
                                UpdateMessageState(dmsg);
                                definition.DequeueHead(context);
                                break;
                            case "FailedAck":
                                AckManager.Remove(context.Message.Id);
                                DispatchMessage dmAck = DispatchMessageAdapter.Get(context.Message.Id);
                                // The stored message's errors are copied onto the queued context
                                // with a FailedAck prefix.
                                context.Message.Errors = "FailedAck: " + dmAck.Errors;

                                // When IgnoreExceptionOnSyncQueue is absent (null) or false, the
                                // whole queue is cancelled. Only a value that converts to true
                                // lets processing continue with the next message.
                                dynamic ackConfig = context.MessageType.GetConfiguration();
                                if (ackConfig.IgnoreExceptionOnSyncQueue == null || Convert.ToBoolean(ackConfig.IgnoreExceptionOnSyncQueue) == false)
                                {
                                    // Cancelling drains the queue, including this message, and
                                    // records the name under $_DYNAMIC_QUEUE.
                                    // QueueUserWorkItemOnNamedQueue then cancels any later message
                                    // aimed at the same name.
                                    CancelDynamicQueue(definition); // Halt all processing in the queue after a transaction failure                        
                                }
                                else
                                {
                                    definition.DequeueHead(context); // Continue processing this queue after a transaction failure                                                
                                }
                                break;
                        }
                    }
                    else if (context.Message.Status == DispatchMessage.StatusFailed || context.Message.Status == DispatchMessage.StatusFailedAck)
                    {
                        // The same IgnoreExceptionOnSyncQueue rule as for FailedAck applies to
                        // messages that ended Failed or FailedAck.
                        dynamic failedConfig = context.MessageType.GetConfiguration();
                        if (failedConfig.IgnoreExceptionOnSyncQueue == null || Convert.ToBoolean(failedConfig.IgnoreExceptionOnSyncQueue) == false)
                        {
                            CancelDynamicQueue(definition); // Halt all processing in the queue after a transaction failure                        
                        }
                        else
                        {
                            definition.DequeueHead(context); // Continue processing this queue after a transaction failure
                        }
                    }
                    else
                    {
                        // Any other status counts as finished, and the message leaves the head of
                        // the queue.
                        definition.DequeueHead(context);
                    }
                }
            }
            definition.OnShutdown(new EventArgs());
            ConfigLogger.Instance.LogInfo(LogCategory, string.Format("Shutdown of sync queue: {0}", definition.Name));
        }

        /// <summary>
        /// Retry delay for a blocking message, in milliseconds. For example, RetryFailedInSecs of
        /// 45 gives 45000, and no value gives DefaultWaitTimeMs.
        /// </summary>
        private long GetWaitTimeInMs(DispatchMessage message)
        {
            DispatchMessageArguments args = message.GetArguments();

            if (args.RetryFailedInSecs.HasValue)
            {
                return args.RetryFailedInSecs.Value * 1000;
            }
            else
            {
                return DefaultWaitTimeMs;
            }
        }

        /// <summary>
        /// Cancels a queue from inside its own sync thread after a message fails. It then stores
        /// the name as a $_DYNAMIC_QUEUE state so new messages for this name are cancelled instead
        /// of starting a fresh queue.
        /// </summary>
        private void CancelDynamicQueue(SyncQueueDefinition definition)
        {
            ConfigLogger.Instance.LogInfo(LogCategory, string.Format("Cancelling Dynamic queue: {0}", definition.Name));

            this.CancelDynamicQueue(new CancelQueueMessage { QueueName = definition.Name, CancelledBy = "Script"});

            DispatchMessageStateAdapter.AddState("$_DYNAMIC_QUEUE", definition.Name); // Record that a queue exceed it's lifespan
        }

        /// <summary>
        /// Drains SyncMessageQueue in order on one thread and runs each message directly. It checks
        /// for work every second until ThreadRunning is set. Unlike named queues, it does not
        /// handle blocking or acks; the status each run leaves is simply stored by ExecuteScript.
        /// </summary>
        public void SyncProc()
        {
            while (ThreadRunning.WaitOne(1000) == false)
            {
                while (SyncMessageQueue.Count > 0)
                {
                    var context = SyncMessageQueue.Dequeue();
                    ExecuteScript(context);
                }
                
            }
        }
        /// <summary>
        /// Main dispatch thread. It starts the sync thread, caps the thread pool, hooks engine
        /// logging, retries startup recovery and then enters the dispatch loop. When shutdown is
        /// signalled, it waits a configurable grace period for pending and active messages before
        /// logging that it stopped.
        /// </summary>
        public void Proc()
        {
            ConfigLogger.Instance.LogInfo(LogCategory, "MessageEventProcessor:Proc has started");
            // Starting at 3600 makes the first dispatch pass purge old rows at once (3600 >= 300).
            // After that, purges happen every 300 dispatch passes.
            int tryCount = 3600;
            bool firstCheck = true;

            // Created here, before SyncProc starts, because SyncProc reads it right away.
            SyncMessageQueue = new TQueue<ScriptExecutionArgs>();
            SyncThreadHandle = new Thread(this.SyncProc);
            SyncThreadHandle.Start();

            ConfigLogger.Instance.LogInfo(LogCategory, string.Format("ThreadPool set to {0}", MaxThreadsForPool));
            // ThreadPool.SetMaxThreads leaves the limits unchanged when the value is below the
            // processor count or the current minimum.
            ThreadPool.SetMaxThreads(MaxThreadsForPool, MaxThreadsForPool);

            // Removing the handler first keeps a second Proc on the same instance from subscribing
            // twice to the static engine event.
            ScriptEngine.LogMessageEvent -= this.ScriptEngine_LogMessageEvent;
            ScriptEngine.LogMessageEvent += this.ScriptEngine_LogMessageEvent;

            // retry sets the alert pace and carries over into the compile stage below. It starts
            // at 0, so the first failure emails right away and sets it to 10. The next 10 failures
            // count down, and the 12th emails again, which is one alert per 11 failures.
            int retry = 0;
            do
            {
                if (RecoverMessageProcessingOrExecuting())
                {
                    break;
                }

                if (retry <= 0)
                {
                    retry = 10;
                    EmailService.SendMessage(new string[0], "AiL Cannot Start", "Attempting to recover Executing or Processing message on startup; potential database failure", null);
                }
                else
                {
                    retry--;
                }
            } while (ThreadRunning.WaitOne(20000) == false);

            // A 1 ms wait is enough to test for shutdown at the top of each pass.
            while (ThreadRunning.WaitOne(1) == false)
            {
                // Sleeps until a new-message signal or 5 seconds, whichever comes first, then
                // resets the signal for the next pass.
                NewMessageWait.WaitOne(5000);
                NewMessageWait.Reset();

                // Nothing is dispatched until a full compile succeeds. Each failed attempt waits
                // another 20 seconds and shares the retry alert pacing described above.
                if (productionReady == false)
                {
                    productionReady = CompileProduction();
                    if (productionReady == false)
                    {
                        if (retry <= 0)
                        {
                            retry = 10;
                            EmailService.SendMessage(new string[0], "AiL Cannot Start", "Scripts cannot load, most likely due to a database connectivity errors", null);
                        }
                        else
                        {
                            retry--;
                        }

                        ConfigLogger.Instance.LogInfo(LogCategory, "Waiting 20 seconds for initial compile to complete...");
                        ThreadRunning.WaitOne(20000);
                    }
                }
                else
                    if (CompileActive.WaitOne(new TimeSpan(0, 0, 1)))
                {
                    ConfigLogger.Instance.LogInfo(LogCategory, string.Format("Compile is active...waiting for release"));
                }
                else
                {
                    // Recovery files and idle queues are handled on every dispatch pass, before
                    // new messages are fetched.
                    ReprocessMessageState();
                    this.LookForIdleQueues();

                    // With more than 5000 pending messages, no fetch happens on this pass, and
                    // tryCount does not advance.
                    if (_PendingMessages > 5000)
                    {
                        ConfigLogger.Instance.LogDebug(LogCategory, "Too many pending messages: " + _PendingMessages.ToString());
                    }
                    else
                    {
                        DateTime start = DateTime.UtcNow;
                        // firstCheck is true only for the first fetch after startup.
                        List<DispatchMessage> messages = this.CheckForMessages(firstCheck);
                        TimeSpan runTime = DateTime.UtcNow - start;

                        if (runTime.TotalSeconds > 10)
                        {
                            ConfigLogger.Instance.LogWarning(LogCategory, string.Format("CheckForMessages() performance degraded: {0} seconds", runTime.TotalSeconds));
                        }

                        firstCheck = false;

                        foreach (var m in messages)
                        {
                            // Every fetched message counts as pending and total before routing.
                            // Each route later takes it off pending.
                            Interlocked.Increment(ref _PendingMessages);
                            Interlocked.Increment(ref _TotalMessages);

                            // A message whose name has no compiled script fails at once without
                            // running and counts as an error.
                            if (!this.MessageTypes.ContainsKey(m.Name))
                            {
                                m.Status = "Failed";
                                m.Errors = string.Format("Message {0} is undefined", m.Name);
                                m.ProcessedTime = DateTime.UtcNow;
                                UpdateMessageState(m);
                                if (PendingMessages > 0) Interlocked.Decrement(ref _PendingMessages);
                                Interlocked.Increment(ref _ErrorMessages);
                                ConfigLogger.Instance.LogError(LogCategory, m.Errors);
                            }
                            else
                            {
                                DispatchMessageType messageType = this.MessageTypes[m.Name];
                                DispatchMessageArguments args = m.GetArguments();

                                // Sync types, or messages that name a target queue, go through the
                                // named-queue path. That path can still fall back to
                                // SyncMessageQueue. Everything else runs on the thread pool.
                                if ((messageType.IsSyncMessage == 1) || !String.IsNullOrEmpty(args.TargetQueueName))
                                {
                                    QueueUserWorkItemOnNamedQueue(m, messageType, args);
                                }
                                else
                                {
                                    ThreadPool.QueueUserWorkItem(this.ExecuteScript, new ScriptExecutionArgs { MessageType = messageType, Message = m });
                                }
                            }
                        }

                        // Failure notifications queued by this pass's runs are sent, throttled,
                        // before the task processor handles its own.
                        this.ProcessFailedMessageQueue();

                        Program.TaskProcessor.ProcessFailedMessageQueue();

                        // tryCount advances only on passes that reach the fetch, so skipped passes
                        // do not bring the next purge closer.
                        if (tryCount >= 300)
                        {
                            tryCount = 0;
                            this.PurgeMessages();
                        }
                        tryCount++;
                    }
                }
            }

            // ShutdownGraceTime gives the wait in seconds and defaults to 10. A non-numeric value
            // makes Int64.TryParse write 0, so there is no wait at all. For example, "30" allows
            // up to 30 one-second sleeps.
            long seconds = 10;
            string abortGracePeriod = System.Configuration.ConfigurationManager.AppSettings["ShutdownGraceTime"];
            if (!string.IsNullOrEmpty(abortGracePeriod))
            {
                Int64.TryParse(abortGracePeriod, out seconds);
            }

            while ((_PendingMessages > 0 || _ActiveMessages > 0) && seconds > 0)
            {
                ConfigLogger.Instance.LogInfo("***************************************************************");
                ConfigLogger.Instance.LogInfo(LogCategory, string.Format("Waiting on messages to shutdown: Pending: {0}  Active: {1}", _PendingMessages, _ActiveMessages));
                ConfigLogger.Instance.LogInfo("***************************************************************");
                
                Thread.Sleep(1000);
                seconds--;
            }

            if (_PendingMessages > 0 || _ActiveMessages > 0)
            {
                ConfigLogger.Instance.LogInfo("EEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEE");
                ConfigLogger.Instance.LogError(LogCategory, string.Format("Pending messages did not complete: Pending: {0}  Active: {1} (shutdown forced)", _PendingMessages, _ActiveMessages));
                ConfigLogger.Instance.LogInfo("EEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEE");
            }

            ConfigLogger.Instance.LogInfo("ZZZZZZZZZZZZZZZZZZZZZZZZZZZ");
            ConfigLogger.Instance.LogInfo(LogCategory, "MessageEventProcessor:Proc has stopped");
            ConfigLogger.Instance.LogInfo("ZZZZZZZZZZZZZZZZZZZZZZZZZZZ");
        }

        /// <summary>
        /// Chooses a queue for a sync message. The type configuration's TargetSyncQueue is used
        /// unless the message's TargetQueueName overrides it; for example, configuration "A" with
        /// argument "B" gives "B". No name sends the message to SyncMessageQueue. A name recorded
        /// as disabled cancels the message. Otherwise the named queue is started if needed and the
        /// message added to it.
        /// </summary>
        private void QueueUserWorkItemOnNamedQueue(DispatchMessage m, DispatchMessageType messageType, DispatchMessageArguments args)
        {
            string targetSyncQueue = "";
            if (!String.IsNullOrEmpty(messageType.Configuration))
            {
                DispatchMessageProperties props = JsonConvert.DeserializeObject<DispatchMessageProperties>(messageType.Configuration);
                targetSyncQueue = props.TargetSyncQueue;
            }

            if(!string.IsNullOrEmpty(args.TargetQueueName))
            {
                targetSyncQueue = args.TargetQueueName;
            }

            if (string.IsNullOrEmpty(targetSyncQueue))
            {
                SyncMessageQueue.Enqueue(new ScriptExecutionArgs { MessageType = messageType, Message = m });
                return;
            }

            // A $_DYNAMIC_QUEUE state for this name, written when the queue was cancelled after a
            // failure, means the queue is disabled. This check reads the state store once per
            // message.
            if (DispatchMessageStateAdapter.Find("$_DYNAMIC_QUEUE", targetSyncQueue).Count > 0)
            {
                m.Status = DispatchMessage.StatusCancelled;
                m.Errors = "Queue: " + targetSyncQueue + " has been disabled...message cancelled";
                // The cancelled message will never reach ExecuteScript, so pending is reduced
                // here.
                if (PendingMessages > 0) Interlocked.Decrement(ref _PendingMessages);
                UpdateMessageState(m);

                return;
            }

            ScriptExecutionArgs newItem = new ScriptExecutionArgs { MessageType = messageType, Message = m };

            //---------------
            // Loop needed if the autostart queue ends up not being there initially, e.g. it times outand is removed
            // then found to not actually be empty
            //---------------
            do
            {
                // The queue may vanish between the start check and the enqueue, as when its thread
                // shuts down. EnqueueItem then returns false, and the loop starts the queue again.
                if (!SyncMessageNamedQueues.ContainsKey(targetSyncQueue))
                {
                    this.AutoStartQueue(targetSyncQueue, args.AutoQueueTimeout);
                }
            }
            while (EnqueueItem(targetSyncQueue, newItem) == false);
        }

        /// <summary>
        /// Returns false only when the queue name is missing from the dictionary. Any other
        /// exception reaches Proc.
        /// </summary>
        private bool EnqueueItem(string targetSyncQueue, ScriptExecutionArgs newItem)
        {
            try
            {
                SyncMessageNamedQueues[targetSyncQueue].Enqueue(newItem);

                return true;
            }
            catch (KeyNotFoundException)
            {
                ConfigLogger.Instance.LogWarning(LogCategory, "SyncMessages queue " + targetSyncQueue +
                                           " could not be found; Enqueue failed; retry attempt");
                return false;
            }
        }

        /// <summary>
        /// Uses the StartupScript app setting when present, otherwise "_OnStartup".
        /// </summary>
        private string GetStartupScriptName()
        {
            string _StartupScriptName = "_OnStartup";
            if (!string.IsNullOrEmpty(System.Configuration.ConfigurationManager.AppSettings["StartupScript"]))
            {
                _StartupScriptName = System.Configuration.ConfigurationManager.AppSettings["StartupScript"];
            }

            return _StartupScriptName;
        }

        /// <summary>
        /// Runs the startup script once, synchronously on the caller's thread. It uses an in-memory
        /// message with Id 0 that is never saved and does not touch the counters or statistics.
        /// Exceptions are logged, and an undefined name is logged as an error.
        /// </summary>
        private void FireStartupScript()
        {
            string startupScriptName = GetStartupScriptName();
            ConfigLogger.Instance.LogInfo(LogCategory, "Startup script name is " + startupScriptName);

            ScriptExecutionArgs args = new ScriptExecutionArgs();
            if (MessageTypes.ContainsKey(startupScriptName))
            {
                args.MessageType = MessageTypes[startupScriptName];
                args.Message = new DispatchMessage
                {
                    CreateTime = DateTime.UtcNow,
                    Status = "NotProcessed",
                    Name = startupScriptName,
                    Source = "InternalStartup",
                    Arguments = string.Empty,
                    Data = string.Empty,
                    Id = 0,
                    UserDefinedKey = string.Empty
                };

                try
                {
                    ScriptEngine.Execute(args.MessageType, args.Message, false);
                    ConfigLogger.Instance.LogInfo(LogCategory, "Startup script [" + startupScriptName + "] finished processing");
                }
                catch (Exception ex)
                {
                    ConfigLogger.Instance.LogCritical(LogCategory, "Startup script experienced an error");
                    ConfigLogger.Instance.LogCritical(LogCategory, ex);
                }

                return;
            }
            ConfigLogger.Instance.LogError(LogCategory, "Startup script [" + startupScriptName + "] undefined");
        }

        /// <summary>
        /// Retires queues that are expired and empty, and publishes a statistics snapshot for the
        /// others, including the head message when there is one.
        /// </summary>
        private void LookForIdleQueues()
        {
            foreach (var q in SyncMessageNamedQueues.Values.ToArray())
            {
                if (q.IsExpired() && q.SyncMessageQueue.Count == 0)
                {
                    // The entry is removed before QueueAlive is set, so a message that arrives for
                    // this name afterwards starts a new queue instead of joining the one that is
                    // stopping.
                    SyncMessageNamedQueues.Remove(q.Name);
                    ConfigLogger.Instance.LogInfo(LogCategory, string.Format("Queue: {0} is idle and set event to terminate", q.Name));
                    q.QueueAlive.Set();
                }
                else
                {
                    ScriptExecutionArgs context = null;

                    if (q.SyncMessageQueue.Count > 0)
                    {
                        context = q.SyncMessageQueue.Peek();
                        ScriptingDataSourceProcessor.Host.SetInformationStatistics(q.Name,
                            new { Name = q.Name, IsExpired = q.IsExpired(), Message = context.Message, Count = q.SyncMessageQueue.Count });
                    }
                    else
                    {
                        ScriptingDataSourceProcessor.Host.SetInformationStatistics(q.Name,
                            new { Name = q.Name, IsExpired = q.IsExpired(), Count = q.SyncMessageQueue.Count });
                    }

                }
            }
        }

        /// <summary>
        /// Re-applies message states saved as JSON files when a database write failed. It does
        /// nothing without a MessageRecoveryFolder setting. A file is deleted only once its state
        /// has been written. Every exception is logged, never thrown.
        /// </summary>
        private void ReprocessMessageState()
        {
            try
            {
                var recoveryFolder = ConfigurationManager.AppSettings["MessageRecoveryFolder"];
                if (string.IsNullOrEmpty(recoveryFolder))
                {
                    return;
                }

                // Proc calls this once per dispatch pass, and a scan happens once per 61 calls. A
                // scan sets the counter to 60, and the next 60 calls only count it down.
                if (_ReprocessCounter > 0)
                {
                    _ReprocessCounter--;
                    return;
                }

                _ReprocessCounter = 60;

                if (!Directory.Exists(recoveryFolder))
                {
                    return;
                }

                var fileNames = Directory.GetFiles(recoveryFolder, "*.json");
                if (fileNames.Length == 0)
                {
                    return;
                }

                foreach (var fileName in fileNames)
                {
                    // A file that cannot be read or parsed is logged and left for the next scan;
                    // the files after it are still applied.
                    try
                    {
                        ConfigLogger.Instance.LogInfo(LogCategory, string.Format("Apply message state recovery file {0}", fileName));
                        DispatchMessage v =
                            JsonConvert.DeserializeObject<DispatchMessage>(File.ReadAllText(fileName));
                        // When this write fails again, UpdateMessageState rewrites the same
                        // <Id>.json file, which stays for the next scan.
                        if (UpdateMessageState(v))
                        {
                            File.Delete(fileName);
                        }
                    }
                    catch (Exception ex)
                    {
                        ConfigLogger.Instance.LogError(LogCategory, ex);
                    }
                }
            }
            catch (Exception ex)
            {
                ConfigLogger.Instance.LogError(LogCategory, ex);
            }
        }
        /// <summary>
        /// Starts at 0, so the first call after startup scans the folder.
        /// </summary>
        private int _ReprocessCounter;

        /// <summary>
        /// Idle timeout for auto-started queues, from the AutoQueueTimeout setting. A missing or
        /// non-numeric value gives 3. A parsed value, including 0 or a negative, is returned as is.
        /// </summary>
        private long GetAutoQueueTimeout()
        {
            const long defaultTimeout = 3;
            
            string autoQueueTimeout = System.Configuration.ConfigurationManager.AppSettings["AutoQueueTimeout"];
            if (string.IsNullOrEmpty(autoQueueTimeout)) return defaultTimeout;

            long result = 0;
            if (!Int64.TryParse(autoQueueTimeout, out result)) return defaultTimeout;

            return result;
        }

        /// <summary>
        /// Creates and registers a named queue and starts its NamedSyncProc thread. The timeout is
        /// mapped first: -1 becomes 0, other values of 0 or below take GetAutoQueueTimeout, and
        /// positive values are kept. For example, 0 gives 3 under the default setting. Registering
        /// replaces any entry already stored under the same name.
        /// </summary>
        private void AutoStartQueue(string targetSyncQueue, long autoQueueTimeout)
        {
            if (autoQueueTimeout == -1)
            {
                autoQueueTimeout = 0;
            }
            else
            {
                if (autoQueueTimeout <= 0)
                {
                    autoQueueTimeout = GetAutoQueueTimeout();
                }
            }

            SyncQueueDefinition definition = new SyncQueueDefinition(autoQueueTimeout) { Name = targetSyncQueue };
            SyncMessageNamedQueues[targetSyncQueue] = definition;

            definition.Shutdown -= this.definition_Shutdown; // in case queue restarts before previous shutdown completes
            definition.Shutdown += this.definition_Shutdown;

            definition.SyncQueueThread = new Thread(NamedSyncProc);
            definition.SyncQueueThread.Start(definition);
        }

        /// <summary>
        /// Runs when a named queue's thread stops. Messages still waiting are drained, taken off
        /// pending and marked cancelled in the analytics model; their stored status is not changed
        /// here. The dictionary entry is removed only if this same definition is still registered,
        /// and the published statistics for the name are deleted.
        /// </summary>
        private void definition_Shutdown(object sender, EventArgs e)
        {
            SyncQueueDefinition definition = sender as SyncQueueDefinition;
            if (definition == null) return;

            if (definition.SyncMessageQueue.Count > 0)
            {
                // Abort any messages not process 
                foreach(var scriptExecution in definition.SyncMessageQueue.DequeueAll())
                {
                    if (PendingMessages > 0) Interlocked.Decrement(ref _PendingMessages);
                    AnalyticDataModel.CancelMessage(scriptExecution.Message);
                }
            }

            // The entry may already be gone, removed by LookForIdleQueues before it set
            // QueueAlive, or belong to a new queue of the same name, which keeps running.
            if (this.SyncMessageNamedQueues.Values.Contains(definition))
            {
                ConfigLogger.Instance.LogDebug(LogCategory, String.Format("Removing sync queue: {0} from collection", definition.Name));

                this.SyncMessageNamedQueues.Remove(definition.Name); // remove definition when the sync thread is shutting down
            }

            ScriptingDataSourceProcessor.Host.DeleteInformationStats(definition.Name);
        }

        /// <summary>
        /// Sends email and SMS for queued script failures, at most once per script name per
        /// TimeBetweenMessages minutes (default 15). An event that falls inside the quiet period is
        /// dequeued and dropped. A failure handling one event is logged and the loop goes on.
        /// </summary>
        private void ProcessFailedMessageQueue()
        {
            FailureNotificationArgs args;
            while (FailedScriptEvents.Count > 0)
            {
                try
                {
                    args = FailedScriptEvents.Dequeue();

                    //---------
                    // The file MyApp.dll.config should look like this:
                    //
                    // Check every 15 minutes by default...command these two lines to change
                    //<appSettings>
                    //    <add key="TimeBetweenMessages" value="15"/>
                    //</appSettings>
                    // 
                    //---------
                    if (!FailedScriptEventMap.ContainsKey(args.MessageType.Name))
                    {
                        // DateTime.MinValue makes the first failure of a script always old enough
                        // to notify.
                        FailedScriptEventMap[args.MessageType.Name] = DateTime.MinValue;
                    }

                    double timeInMin = 15;
                    var timeBetweenMessages = ConfigurationManager.AppSettings["TimeBetweenMessages"];
                    if (!string.IsNullOrEmpty(timeBetweenMessages))
                    {
                        // double.Parse throws on a non-numeric value; the catch below logs it, and
                        // that event sends nothing.
                        timeInMin = double.Parse(timeBetweenMessages);
                    }

                    // For example, with the default of 15 and a last alert at 10:00, a failure at
                    // 10:10 is dropped and one at 10:16 is sent. The time is stamped before
                    // sending, so a send that throws still starts the quiet period.
                    if ((DateTime.UtcNow - FailedScriptEventMap[args.MessageType.Name]).TotalMinutes >= timeInMin)
                    {
                        FailedScriptEventMap[args.MessageType.Name] = DateTime.UtcNow;
                        this.SendEmail(args);
                        this.SendSms(args);
                    }
                }
                catch (Exception ex)
                {
                    ConfigLogger.Instance.LogCritical(LogCategory, ex);
                }
            }
        }
        /// <summary>
        /// Texts the failure when SMS is enabled in the notification settings. Errors are logged
        /// and not passed on.
        /// </summary>
        private void SendSms(FailureNotificationArgs args)
        {
            try
            {
                if (SmsService.SmsSettings.Enable == false) return;

                string message = args.ErrorMessage;
                // For example, a 200-character error is cut to its first 160 characters.
                if (args.ErrorMessage.Length > 160) message = args.ErrorMessage.Substring(0, 160);

                string phoneNumbers = GetMessageTargets(args);

                new ScriptingSMSLibrary().SendMessage(phoneNumbers, args.MessageType.Name, message, true);
            }
            catch	(Exception ex)
            {
                ConfigLogger.Instance.LogError(LogCategory, ex);
            }
        }

        /// <summary>
        /// Builds the semicolon-separated recipient list for an SMS. It returns "" when the type
        /// suppresses SMS. Otherwise it combines the non-empty global numbers with the type's
        /// SMSNotifyOnFailure list, split on ',' or ';'.
        /// </summary>
        private string GetMessageTargets(FailureNotificationArgs args)
        {
            EventProperties properties = JsonConvert.DeserializeObject<EventProperties>(args.MessageType.Configuration ?? "") ?? new EventProperties();
            // Skip configured shut off
            if (properties.SupressSMSNotify)
            {
                return "";
            }
            // Send to configured users.
            List<string> addressTo = new List<string>();
            foreach (string phone in SmsService.SmsSettings.PhoneNumbers)
            {
                if (!string.IsNullOrEmpty(phone))
                {
                    addressTo.Add(phone);
                }
            }

            if (!String.IsNullOrEmpty(properties.SMSNotifyOnFailure))
            {
                // Split entries are not trimmed, so "b, c" yields " c", which differs from "c"
                // when duplicates are removed.
                addressTo.AddRange(properties.SMSNotifyOnFailure?.Split(',',';'));

                // Duplicates are removed only when the type adds its own list. For example, global
                // "a","b" with type "b,c" gives "a;b;c".
                addressTo = addressTo.Distinct().ToList();   // avoid sending multiple
            }

            // Finally, output a message delimited by a ";" character for the Task
            StringBuilder messageList = new StringBuilder();
            foreach (string user in addressTo)
            {
                if (messageList.Length > 0)
                {
                    messageList.Append(';');
                }
                messageList.Append(user);
            }

            return messageList.ToString();
        }
        /// <summary>
        /// Emails the failure details when the type does not suppress email. Recipients come from
        /// NotifyOnFailure, split on ',', ':' or ';'. With no configuration the recipient array is
        /// empty.
        /// </summary>
        private void SendEmail(FailureNotificationArgs args)
        {
            List<string> addressTo = new List<string>();

            if (string.IsNullOrEmpty(args.MessageType.Configuration) == false)
            {
                EventProperties properties = JsonConvert.DeserializeObject<EventProperties>(args.MessageType.Configuration);
                if (properties.SupressEmailNotify) return;

                if (!String.IsNullOrEmpty(properties.NotifyOnFailure))
                {
                    addressTo.AddRange(properties.NotifyOnFailure.Split(',',':',';'));
                }

            }

            // Times are shown in the server's local time, while the statistics store UTC.
            var subject = String.Format("AiL: {0} message failed at {1}", args.MessageType.Name, args.Statistics.FailureTime.ToLocalTime().ToShortDateString() + " " + args.Statistics.FailureTime.ToLocalTime().ToShortTimeString());
            var lastExec = args.Statistics.LastExecutionTime.ToLocalTime().ToShortDateString() + " " + args.Statistics.LastExecutionTime.ToLocalTime().ToShortTimeString();
            // DateTime.MinValue means the script never succeeded, which is shown as "Never".
            var lastSuccess = ((DateTime.MinValue == args.Statistics.LastSuccessfulExecutionTime) ? "Never" : args.Statistics.LastSuccessfulExecutionTime.ToLocalTime().ToShortDateString() + " " + args.Statistics.LastSuccessfulExecutionTime.ToLocalTime().ToShortTimeString());
            var body = string.Format("Message Type: {0}\r\nDispatchMessage.Id: {1}\r\nData Context: {2}\r\nError Message: {3}\r\nFailedCount: {4}\r\nTotal Execution Count: {5}\r\nLast Execution Time: {6}\r\nLast Successful Time: {7}\r\nHost: {8}\r\n",
                    args.MessageType.Name,
                    args.DispatchMessageId,
                    args.Data,
                    args.ErrorMessage,
                    args.Statistics.FailureCount,
                    args.Statistics.ExecutionCount,
                    lastExec,
                    lastSuccess,
                    Environment.MachineName            
            );

            EmailService.SendMessage(addressTo.ToArray(), subject, body, null);
                
        }

        /// <summary>
        /// Deletes message rows older than DaysToKeepMessages and state rows older than
        /// DaysToKeepStates. Each purge runs only when its setting is present and above zero. A
        /// parse or database failure is logged and does not stop the other purge.
        /// </summary>
        private void PurgeMessages()
        {
            if (!string.IsNullOrEmpty(System.Configuration.ConfigurationManager.AppSettings["DaysToKeepMessages"]))
            {
                try
                {
                    long days = long.Parse(ConfigurationManager.AppSettings["DaysToKeepMessages"]);
                    if (days > 0)
                    {
                        int cnt = DispatchMessageAdapter.Purge(days);
                        ConfigLogger.Instance.LogInfo(LogCategory, string.Format("{0} records purged.", cnt));
                    }
                }
                catch (Exception ex)
                {
                    ConfigLogger.Instance.LogCritical(LogCategory, ex);
                }
            }

            // Purge messagestate table entries (for things like One Time index and such)
            if (!string.IsNullOrEmpty(System.Configuration.ConfigurationManager.AppSettings["DaysToKeepStates"]))
            {
                try
                {
                    long days = long.Parse(ConfigurationManager.AppSettings["DaysToKeepStates"]);
                    if (days > 0)
                    {
                        // State rows include the $_DYNAMIC_QUEUE records that keep cancelled queue
                        // names disabled.
                        int cnt = DispatchMessageStateAdapter.Purge(days);
                        ConfigLogger.Instance.LogInfo(LogCategory, string.Format("{0} records purged.", cnt));
                    }
                }
                catch (Exception ex)
                {
                    ConfigLogger.Instance.LogCritical(LogCategory, ex);
                }
            }
        }

        /// <summary>
        /// Forwards script engine log events to the server's logging queue.
        /// </summary>
        private void ScriptEngine_LogMessageEvent(object sender, ScriptLogMessageArgs e)
        {
            Program.ServerContext.LoggingQueue.Enqueue(e);
        }

        /// <summary>
        /// Runs one message on a pool or sync thread. It moves the message from pending to active,
        /// skips it if it has expired, and saves Executing before the run. After the run it
        /// interprets the status the script left. Exceptions go to a retry or failure path, and the
        /// final state is saved at the end.
        /// </summary>
        private void ExecuteScript(
            object scriptContext)
        {
            if (PendingMessages > 0) Interlocked.Decrement(ref _PendingMessages);
            Interlocked.Increment(ref _ActiveMessages);
            var context = scriptContext as ScriptExecutionArgs;

            if (!MessageStatistics.ContainsKey(context.MessageType.Name))
            {
                // The first run of an unseen script name creates its statistic.
                MessageStatistics[context.MessageType.Name] = new ScriptStatistic();
            }

            // A context without a message is counted as an error and never runs.
            if (context.MessageType == null || context.Message == null)
            {
                Interlocked.Decrement(ref _ActiveMessages);
                Interlocked.Increment(ref _ErrorMessages);
                return;
            }

            // An empty or missing configuration reads as one with no properties set.
            DispatchMessageProperties props = JsonConvert.DeserializeObject<DispatchMessageProperties>(context.MessageType.Configuration ?? "") ?? new DispatchMessageProperties();

            // Only a positive AutoExpireInSeconds applies. For example, with a limit of 60 and a
            // message created 90 seconds ago, the message is saved as Expired and counted as an
            // error without running.
            if (props.AutoExpireInSeconds.HasValue)
            {
                if (props.AutoExpireInSeconds.Value > 0)
                {
                    var age = (DateTime.UtcNow - context.Message.CreateTime).TotalSeconds;
                    if (age > props.AutoExpireInSeconds.Value)
                    {
                        context.Message.Status = DispatchMessage.StatusExpired;
                        context.Message.Errors += string.Format("Message: {0} has expired with an age of {1} because of limit {2} ", context.Message.Id, age, props.AutoExpireInSeconds.Value) ;
                        this.UpdateMessageState(context.Message);

                        Interlocked.Decrement(ref _ActiveMessages);
                        Interlocked.Increment(ref _ErrorMessages);
                        return;
                    }
                }
            }

            AnalyticDataModel.StartMessage(context.Message);
            // Runs of one script share its statistic, so its totals change under its lock.
            lock (MessageStatistics[context.MessageType.Name]) MessageStatistics[context.MessageType.Name].ExecutionCount += 1;
            MessageStatistics[context.MessageType.Name].LastExecutionTime = DateTime.UtcNow;
            Stopwatch clock = new Stopwatch();
            clock.Start();
            try
            {
                // Executing is written before the run. The startup recovery looks for messages
                // left in that state after a stop.
                context.Message.Status = DispatchMessage.StatusExecuting;
                context.Message.Errors = "";
                this.UpdateMessageState(context.Message);
                ConfigLogger.Instance.LogDebug(LogCategory, string.Format("ExecuteStart: id:{0} name:{1} ctx.Data:{2}", context.Message.Id, context.Message.Name, context.Message.Data.Length > 20 ? context.Message.Data.Substring(0, 20) : context.Message.Data));

                ScriptEngine.Execute(context.MessageType, context.Message, false);

                ConfigLogger.Instance.LogDebug(LogCategory, string.Format("ExecuteEnd: id:{0} name:{1} status:{2}", context.Message.Id, context.Message.Name, context.Message.Status));

                // Reads the status the script set. A future DoNotProcessUntil is noted in Errors.
                // Redo on a queue-targeted message throws, so it takes the catch and the retry
                // rules. Blocking without a target queue becomes Failed. Cancelled queues a
                // failure notification. PendingAck is registered with AckManager for NamedSyncProc
                // to poll. Anything else counts as a success.
                if (context.Message.Status == DispatchMessage.StatusNotProcessed)
                {
                    if (context.Message.DoNotProcessUntil != null &&
                        context.Message.DoNotProcessUntil > DateTime.UtcNow)
                    {
                        context.Message.Errors += string.Format("; Retry @{0}", context.Message.DoNotProcessUntil);
                    }
                }
                else if (context.Message.Status == DispatchMessage.StatusRedo && !String.IsNullOrEmpty( context.Message.GetArguments().TargetQueueName))
                {
                    context.Message.Status = DispatchMessage.StatusFailed;
                    throw new ApplicationException("Received a Redo status on named proc... Use 'Blocking' for ReturnStatus during normal processing; Redo/RedoBlocking for unhandled exceptions only.");
                }
                else if (context.Message.Status == DispatchMessage.StatusBlocking && String.IsNullOrEmpty(context.Message.GetArguments().TargetQueueName))
                {
                    context.Message.Status = DispatchMessage.StatusFailed;
                    context.Message.Errors += string.Format("Received a blocking status; invalid return status for threadpool message.");
                }
                else if (context.Message.Status == DispatchMessage.StatusCancelled)
                {
                    FailureNotificationArgs args = new FailureNotificationArgs()
                    {
                        Statistics = MessageStatistics[context.MessageType.Name],
                        ErrorMessage = string.Format("Status: {0}  Error: {1}", context.Message.Status, context.Message.Errors),
                        StackTrace = "Script.Execute()",
                        MessageType = context.MessageType,
                        DispatchMessageId = context.Message.Id,
                        Data = context.Message.Data
                    };

                    FailedScriptEvents.Enqueue(args);
                }
                else if(context.Message.Status == DispatchMessage.StatusPendingAck)
                {
                    // NamedSyncProc later polls this record until it reports CompleteAck or
                    // FailedAck.
                    AckManager.Set(context.Message.Id, DispatchMessage.StatusPendingAck);
                }
                else
                {
                    MessageStatistics[context.MessageType.Name].LastSuccessfulExecutionTime = DateTime.UtcNow;
                }

                // The message completes in the analytics model as not failed for every status
                // handled above.
                context.Message.ProcessedTime = DateTime.UtcNow;
                MessageStatistics[context.MessageType.Name].LastExecutionTime = DateTime.UtcNow;
                AnalyticDataModel.CompleteMessage(context.Message, false);
            }
            catch (Exception ex)
            {
                // A retry, when configured, takes the place of failure handling, so a retried
                // exception is neither counted nor notified.
                if (!RedoExecution(context))
                {
                    this.ProcessException(context, ex);
                }
            }
            finally
            {
                clock.Stop();
                // The lock matches the one used for ExecutionCount, so runs of the same script do
                // not lose updates.
                lock (MessageStatistics[context.MessageType.Name]) MessageStatistics[context.MessageType.Name].ExecutionTime += clock.ElapsedMilliseconds;
                Interlocked.Decrement(ref _ActiveMessages);
            }
            try
            {
                // UpdateMessageState already handles database failures through a recovery file.
                // This empty catch only keeps any remaining exception off the pool thread.
                UpdateMessageState(context.Message);
            }
            catch
            {
            }

        }

        /// <summary>
        /// Records a script exception. It marks the message Failed, counts the error and updates
        /// the script's failure statistics. It also queues the full exception chain to the server
        /// log and a notification with the data cut to 80 characters. Anything that throws inside
        /// is logged together with the original exception.
        /// </summary>
        private void ProcessException(ScriptExecutionArgs sc, Exception ex)
        {
            try
            {
                string message = ExceptionExtender.ReadAllExceptions(ex);

                if (sc != null && sc.Message != null)
                {
                    sc.Message.Errors = ex.Message;
                    sc.Message.Status = DispatchMessage.StatusFailed;
                    sc.Message.ProcessedTime = DateTime.UtcNow;
                }

                Interlocked.Increment(ref _ErrorMessages);
                AnalyticDataModel.CompleteMessage(sc.Message, true);

                lock (MessageStatistics[sc.MessageType.Name]) MessageStatistics[sc.MessageType.Name].FailureCount++;
                MessageStatistics[sc.MessageType.Name].FailureTime = DateTime.UtcNow;
                MessageStatistics[sc.MessageType.Name].LastErrorString = ex.Message;

                Program.ServerContext.LoggingQueue.Enqueue(
                    ScriptLogMessageArgs.Create(ScriptLogSeverityEnum.Critical, message, sc.Message.Name));

                // Used for notification.
                string failMessageData = sc.Message.Data.Length > 80 ? sc.Message.Data.Substring(0, 80) : sc.Message.Data;

                FailureNotificationArgs args = new FailureNotificationArgs()
                    {
                        Statistics = MessageStatistics[sc.MessageType.Name],
                        ErrorMessage = message,
                        StackTrace = ex.StackTrace,
                        MessageType = sc.MessageType,
                        DispatchMessageId = sc.Message.Id,
                        Data = failMessageData
                    };

                FailedScriptEvents.Enqueue(args);
                ConfigLogger.Instance.LogCritical(LogCategory, ex);
            }
            catch (Exception exx)
            {
                ConfigLogger.Instance.LogCritical(LogCategory, ex);
                // Should not happen.
                ConfigLogger.Instance.LogCritical(LogCategory, exx);
            }
        }

        /// <summary>
        /// Decides whether a failed message is retried and prepares it if so. The message's own
        /// RetryFailedMessages count comes first. Otherwise a RetryFailedInSecs in the type
        /// configuration starts retries. It returns false when neither applies.
        /// </summary>
        private bool RedoExecution(ScriptExecutionArgs sc)
        {
            DispatchMessageArguments args = sc.Message.GetArguments();
            if (args == null)
            {
                return false;
            }
            // If arguments redo, make sure they are pushed back for the next time they get executed.
            if (args.RetryFailedMessages != null)
            {
                // The count is decremented and stored back before it is tested. A message sent
                // with 3 fails, drops to 2 and retries; fails, drops to 1 and retries; then fails,
                // drops to 0 and is not retried. That is three runs in all.
                args.RetryFailedMessages = args.RetryFailedMessages - 1;
                sc.Message.SetArguments(args);
                if (args.RetryFailedMessages <= 0)
                {
                    return false;
                }
                // ReEnqueueMessage reads RetryFailedInSecs.Value: a message that sets
                // RetryFailedMessages without it waits Default_Retry_Time.
                args.RetryFailedInSecs = args.RetryFailedInSecs ?? Default_Retry_Time;
                ReEnqueueMessage(sc, args);
                return true;
            }
            // If there are default configurations that specify redo, repeat the message.
            string config = MessageTypes[sc.MessageType.Name].Configuration;
            if (string.IsNullOrEmpty(config)) return false;

            // Finally, see if we should add it back.
            DispatchMessageProperties props =
                JsonConvert.DeserializeObject<DispatchMessageProperties>(config);

            // Property is not found. No retries.
            if (props.RetryFailedInSecs == null)
            {
                return false;
            }

            //Set configuration retries.
            args.RetryFailedInSecs = props.RetryFailedInSecs == null ? Default_Retry_Time : props.RetryFailedInSecs.Value;
            // The configured count is copied onto the message, so later failures use the count
            // path above. When the configuration gives a delay but no count, the copied count
            // stays null, so each later failure takes this branch again and retries.
            args.RetryFailedMessages = props.RetryFailedMessages;
            ReEnqueueMessage(sc, args);
            return true;
        }

        /// <summary>
        /// Writes the changed arguments back into the message and schedules the retry. For example,
        /// 30 seconds sets DoNotProcessUntil to now plus 30 s. A message without a target queue
        /// becomes Redo; one with a target queue becomes ReDoBlocking, which NamedSyncProc retries
        /// at the head of its queue.
        /// </summary>
        private static void ReEnqueueMessage(ScriptExecutionArgs sc, DispatchMessageArguments args)
        {
            sc.Message.Arguments = JsonConvert.SerializeObject(args);
            sc.Message.DoNotProcessUntil = DateTime.UtcNow.AddSeconds(args.RetryFailedInSecs.Value);
            sc.Message.Status = string.IsNullOrEmpty(args.TargetQueueName) ? DispatchMessage.StatusRedo : DispatchMessage.StatusReDoBlocking;
        }

        /// <summary>
        /// Stamps ProcessedTime and shows the message in the main window before writing. Delete
        /// status removes the row; any other status saves it. On a database error it writes a
        /// recovery file and returns false, which ReprocessMessageState uses to decide whether to
        /// keep the file.
        /// </summary>
        private bool UpdateMessageState(DispatchMessage v)
        {
            v.ProcessedTime = DateTime.UtcNow;
            FormMainWindow.Messages.Enqueue(v);

            try
            {
                if (v.Status == DispatchMessage.StatusDelete)
                {
                    DispatchMessageAdapter.Delete(v.Id);
                }
                else
                {
                    DispatchMessageAdapter.Save(v);
                }
                return true;
            }
            catch (Exception ex)
            {
                ConfigLogger.Instance.LogError(LogCategory, string.Format("Failed to update the message: {0} with status of {1}.", v.Id, v.Status));
                ConfigLogger.Instance.LogCritical(LogCategory, ex);
                SaveRecoverFile(v);
                return false;
            }
        }

        /// <summary>
        /// Writes the message as &lt;Id&gt;.json in MessageRecoveryFolder, so message 42 becomes
        /// 42.json. A later failure for the same id overwrites it, keeping only the newest state.
        /// Without the setting, the folder path is null, and the resulting exception is logged with
        /// no file written.
        /// </summary>
        private void SaveRecoverFile(DispatchMessage v)
        {
            try
            {
                var recoveryFolder = ConfigurationManager.AppSettings["MessageRecoveryFolder"];
                if(!Directory.Exists(recoveryFolder))
                {
                    Directory.CreateDirectory(recoveryFolder);
                }

                File.WriteAllText(Path.Combine(recoveryFolder, v.Id.ToString()) + ".json", JsonConvert.SerializeObject(v));
            }
            catch (Exception ex )
            {
                ConfigLogger.Instance.LogCritical(LogCategory, ex);
            }
        }

        /// <summary>
        /// Fetches new messages and shows them in the main window. It returns an empty list on
        /// failure so Proc keeps looping. Consecutive failures are counted down from
        /// MIN_FAILURES_BEFORE_SENDING_ALERT. The first successful read after an alert sends a
        /// recovery email and resets the count.
        /// </summary>
        private List<DispatchMessage> CheckForMessages(bool firstCheck)
        {
            try
            {
                List<DispatchMessage> result = DispatchMessageAdapter.GetNewMessages(firstCheck);
                FormMainWindow.Messages.EnqueueAll(result.ToArray());

                // Successful read.. See if recovery notification is needed
                if (_ReadFailureAlertSent)
                {
                    EmailService.SendMessage(new string[0], "AiL New Messages Read OK", "The system has recovered is able to read messages again", null);
                }
                _ReadFailureAlertSent = false;
                getMessageFailureCounter = MIN_FAILURES_BEFORE_SENDING_ALERT;

                return result;
            }
            catch (Exception ex)
            {
                ConfigLogger.Instance.LogCritical(LogCategory, ex.Message);
                ConfigLogger.Instance.LogCritical(LogCategory, ex);

                // From the starting value of 5, failures bring it to 4, 3, 2, 1 and 0, so the
                // fifth failure in a row sends the alert. It is then set to
                // FAILURES_BETWEEN_ALERTS, 600, so another alert follows only after 600 more
                // failures.
                getMessageFailureCounter --;
                if (getMessageFailureCounter <= 0)
                {
                    EmailService.SendMessage(new string[0], "AiL Cannot Read Message Table", string.Format("CheckForMessages(): Checking for new messages failed: {0} {1}", ex.Message, ex.StackTrace), null);
                    _ReadFailureAlertSent = true;

                    getMessageFailureCounter = FAILURES_BETWEEN_ALERTS;
                }

                Program.ServerContext.LoggingQueue.Enqueue(new ScriptLogMessageArgs()
                {
                    LogEntry = new ScriptLogMessage
                    {
                        Category = "DM.Service",
                        LogLevel = ScriptLogSeverityEnum.Fatal,
                        LogMessage = "CheckForMessages() failed: " + ex.Message,
                        Timestamp = DateTime.UtcNow
                    }
                });

                // An empty result lets the dispatch loop finish its pass normally.
                return new List<DispatchMessage>();
            }
        }
    }
}
