/*
 * Schedules and runs compiled task scripts, and sends failure alerts by email and SMS. Interval
 * jobs are kept in _IdleThreads and started from CheckForIdleTasks on the owner thread; all other
 * jobs are kept in _ActiveThreads as containers made with true, which the code comments describe
 * as running on separate threads. InitializeScripts stops everything, reads the saved next-run
 * times from TaskState.json, starts each job and writes the times back. Failures are queued on the
 * static FailedTaskEvents and drained by ProcessFailedMessageQueue, which limits alerts per job
 * name. The per-job calls find containers by MessageType.Name and keep
 * Program.MessageEventInstance statistics and types in step.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using DM.Library;
using BitFactory.Logging;
using System.ServiceModel;
using System.ServiceModel.Description;
using System.ServiceModel.Web;
using System.Configuration;
using DM.Library.Domain;
using System.Reflection;
using System.Timers;
using DM.Service.WCF;
using Newtonsoft.Json;
using System.IO;
using DM.Library.DataAccess.Adapter;
using DM.Library.Collections.Threaded;
using DM.Library.Scripting;

namespace DM.Service
{    
    public class TaskScriptExecutionProcessor
    {
        private const string LogCategory = "TaskScriptExecutionProcessor";
        /// <summary>
        /// Containers built with true, for jobs without a schedule. Lookups use SingleOrDefault by
        /// name, so two entries with the same name would make those lookups throw.
        /// </summary>
        private TList<TaskScriptContainer> _ActiveThreads = new TList<TaskScriptContainer>();
        /// <summary>
        /// Interval jobs. Their NextRunTime values are the only state written to TaskState.json.
        /// </summary>
        private TList<TaskScriptContainer> _IdleThreads = new TList<TaskScriptContainer>();
        /// <summary>
        /// Static, so constructing another processor replaces the queue that every producer sees.
        /// </summary>
        public static TQueue<FailureNotificationArgs> FailedTaskEvents { get; set; }
        /// <summary>
        /// Job name to the UTC time its last alert was sent.
        /// </summary>
        public TDictionary<string, DateTime> FailedTaskEventMap { get; set; }

        protected DM.Library.Domain.Interfaces.IEmailService EmailService { get; set; }
        protected NotificationConfig SmsService { get; set; }
        /// <summary>
        /// Path shared by ReadCurrentState and WriteCurrentState, next to the executable.
        /// </summary>
        string CurrentTaskStateFile = AppDomain.CurrentDomain.BaseDirectory + "TaskState.json";
        /// <summary>
        /// SmsService is set only here, so SMS settings are read once for the life of the
        /// processor.
        /// </summary>
        public TaskScriptExecutionProcessor()
        {
            FailedTaskEventMap = new TDictionary<string, DateTime>();
            FailedTaskEvents = new TQueue<FailureNotificationArgs>();
            EmailService = new ScriptingEmailLibrary();
            SmsService = NotificationConfigurationService.Read();
        }

        /// <summary>
        /// Returns the saved job-name-to-next-run map. A missing or empty file is replaced with an
        /// empty JSON object and an empty map is returned. Any exception is logged and also gives
        /// an empty map.
        /// </summary>
        public Dictionary<string, DateTimeOffset> ReadCurrentState()
        {
            try
            {
                //if FILE EXISTS
                if (File.Exists(CurrentTaskStateFile))
                {
                    var json = File.ReadAllText(CurrentTaskStateFile);
                    if (!string.IsNullOrEmpty(json))
                    {
                        return (JsonConvert.DeserializeObject<Dictionary<string, DateTimeOffset>>(json));
                    }
                }

                ////ELSE CONTINUE
                var value = JsonConvert.SerializeObject(new Dictionary<string, DateTimeOffset>());
                // An empty file also reaches this line and is overwritten, so the next read finds
                // valid JSON.
                File.WriteAllText(CurrentTaskStateFile, value);

            }
            catch (Exception ex)
            {
                ConfigLogger.Instance.LogCritical(LogCategory, ex);
            }

            return new Dictionary<string, DateTimeOffset>();
        }

        /// <summary>
        /// Overwrites the whole file from the current interval jobs only. Saved times for jobs that
        /// are no longer in _IdleThreads are lost, and continuous jobs are never saved.
        /// </summary>
        public void WriteCurrentState()
        {
            var dictRunTimes = new Dictionary<string, DateTimeOffset>();
            try
            {
                //get task state, keep track of run times
                foreach (var restartableScripts in _IdleThreads)
                {
                    // The indexer is used rather than Add, so a repeated name keeps the last time
                    // instead of throwing.
                    dictRunTimes[restartableScripts.MessageType.Name] = restartableScripts.NextRunTime;
                }

                var json = JsonConvert.SerializeObject(dictRunTimes);
                File.WriteAllText(CurrentTaskStateFile, json);
            }
            catch(Exception ex)
            {
                ConfigLogger.Instance.LogCritical(LogCategory, ex);
            }
        }
       
        /// <summary>
        /// HAS TO BE CALLED ON OWNER THREAD
        /// </summary>
        public void CheckForIdleTasks()
        {
            // Lets the file be written once, after the loop, and only when at least one job ran.
            bool bScriptRan = false;
            foreach (var idleThread in this._IdleThreads)
            {
                DateTimeOffset now = DateTimeOffset.Now;
                // A strict comparison, so a job whose time equals now waits for the next check.
                if (now > idleThread.NextRunTime)
                {
                    // now.Date is local midnight with the offset kept, as for the default in Start.
                    idleThread.NextRunTime = now.Date.AddDays(1).AddSeconds(idleThread.GetIntervalInSeconds());
                    // NextRunTime is moved before Run, so the time saved afterwards already points
                    // to the next slot. For example, with an interval of 3600 and a check at
                    // 01:00:05 on day D, the next run is 01:00 on day D+1. The next run is always
                    // midnight of the following day plus the interval, so an interval of 90000
                    // gives 01:00 on day D+2.
                    idleThread.Run();
                    bScriptRan = true;
                }

            }

            //write state
            if (bScriptRan)
            {
                WriteCurrentState();
            }
        }

        public void InitializeScripts(List<DispatchMessageType> taskScripts)
        {
            //STOP CURRENT TASKS
            this.Stop();

            // Read after Stop, which clears both lists but writes nothing, so the file still holds
            // the previous times for the starts below.
            var currentTaskState = ReadCurrentState();
            //Create New Threads Per task type - initialize on thread for all scripts
            foreach (var v in taskScripts)
            {
                // A job whose configuration does not read is logged and left out; the others start.
                try
                {
                    // Start receives the same map for every job, so each interval job picks up its
                    // own saved time.
                    this.Start(currentTaskState, v);
                }
                catch (Exception ex)
                {
                    // Only the exception message is logged, not the stack trace.
                    ConfigLogger.Instance.LogError(LogCategory, String.Format("Failed to start task : {0} {1}", v.Name, ex.Message));
                }
            }

            //Upadte all services with current task state
            WriteCurrentState();
        }

        /// <summary>
        /// A job is skipped unless Active is exactly 1 and its AssemblyName is compiled.
        /// Configuration must deserialize to TaskScriptProperties, and a null or invalid value
        /// throws here (InitializeScripts logs it and goes on with the next job).
        /// </summary>
        private void Start(Dictionary<string, DateTimeOffset> currentTaskState, DispatchMessageType v)
        {
            if (v.Active != 1)
            {
                ConfigLogger.Instance.LogInfo(LogCategory, String.Format("Disabled task : {0} not started.", v.Name));
                return;
            }

            //VERIFY COMPILED
            if (!ScriptEngine.Compiled.ContainsKey(v.AssemblyName))
            {
                ConfigLogger.Instance.LogError(LogCategory, String.Format("Failed to find compiled task : {0} ", v.AssemblyName));
                return;
            }

            //START 
            ConfigLogger.Instance.LogInfo(LogCategory, String.Format("Starting task : {0} ", v.Name));
            // Replaces any earlier statistics entry, so counts start again on every start.
            Program.MessageEventInstance.MessageStatistics[v.Name] = new ScriptStatistic(v.Name);

            var properties = JsonConvert.DeserializeObject<TaskScriptProperties>(v.Configuration);
            if (properties.RunTaskAtIntervalOnly)
            {
                //THREAD IS RUN DIRECTLY ON THE THE MAIN SERVICE THREAD (such as: hourly tasks can start be on previous days scheduled time)
                var task = new TaskScriptContainer(v, false);
                // A saved time wins over the default, so a restart keeps the schedule. The default
                // is today's local midnight plus the interval, which may already be past and so run
                // on the first check.
                if (currentTaskState.ContainsKey(task.MessageType.Name))
                {
                    // A saved time in the past makes the job run at the first CheckForIdleTasks.
                    task.NextRunTime = currentTaskState[task.MessageType.Name];
                } else
                {
                    // Example: an interval of 7200 started at 15:00 gives 02:00 today, which has
                    // already passed, so the job runs on the first check.
                    task.NextRunTime = DateTimeOffset.Now.Date.AddSeconds(properties.IntervalInSeconds);
                }

                if (Program.MessageEventInstance.MessageStatistics.ContainsKey(task.MessageType.Name))
                {
                    // Statistics show the schedule in local time.
                    Program.MessageEventInstance.MessageStatistics[task.MessageType.Name].NextExecutionTime = task.NextRunTime.LocalDateTime;
                }

                if (properties.ExecuteOnStartup)
                {
                    // Runs at once without moving NextRunTime, so a time that is already due can
                    // run the job again at the next check.
                    task.Run();
                }

                // Added after the startup run, so CheckForIdleTasks cannot see the job before it
                // is set up.
                _IdleThreads.Add(task);
            }
            else
            {
                //THREAD IS CALLED ON SEPARTE THREADS FOR TASKS THAT HAS NO SCHEDULE
                var task = new TaskScriptContainer(v, true);
                _ActiveThreads.Add(task);
            }
        }

        /// <summary>
        /// For a continuous job, applies the new settings, then restarts or stops it. For an
        /// interval job, drops the old entry and starts it again from saved state. A job in neither
        /// list is started only if it is active.
        /// </summary>
        public void SetConfiguration(DispatchMessageType mt)
        {
            ConfigLogger.Instance.LogInfo(LogCategory, "SetConfiguration for: " + mt.Name);
            var properties = JsonConvert.DeserializeObject<TaskScriptProperties>(mt.Configuration);
            //SEARCH ACTIVE
            TaskScriptContainer ft = _ActiveThreads.SingleOrDefault(a => a.MessageType.Name == mt.Name);
            if (ft != null)
            {
                ConfigLogger.Instance.LogInfo(LogCategory, "Found active thread for: " + mt.Name + " task");
                // Settings are applied to the old container before Restart replaces it.
                ft.SetSettings(properties);
                if (mt.Active != 0)
                {
                    Restart(mt);
                    return;
                }

                // Stop(name) also marks the job inactive in storage and in the shared type map.
                Stop(mt.Name);
                return;
            }

            //SEARCH IDLE
            TaskScriptContainer it = _IdleThreads.SingleOrDefault(a => a.MessageType.Name == mt.Name);
            //if task exists, stop
            if (it != null)
            {
                if (Program.MessageEventInstance.MessageStatistics.ContainsKey(mt.Name))
                {
                    // Removed so that Start adds a new statistics entry.
                    Program.MessageEventInstance.MessageStatistics.Remove(mt.Name);
                }
                _IdleThreads.Remove(it);

                // The saved time for this job is reused, so a changed interval takes effect only
                // after the next run resets NextRunTime. If the job is now inactive, Start logs it
                // and the job stays out of both lists. The file is not rewritten here.
                Start(ReadCurrentState(), mt);
            }
            else
            {
                //if not idle thread and has been activated
                if (mt.Active != 0)
                {
                    Start(ReadCurrentState(), mt);
                    WriteCurrentState();
                }
            }
        }


        /// <summary>
        /// Stops the old container and waits up to ten seconds. WaitForContainerShutdown removes it
        /// from _ActiveThreads before Start adds the new one.
        /// </summary>
        private void Restart(DispatchMessageType mt)
        {
            var thread = _ActiveThreads.SingleOrDefault(a => a.MessageType.Name == mt.Name);
            if (thread != null)
            {
                thread.Stop();
                WaitForContainerShutdown(thread);
            }
            Start(this.ReadCurrentState(), mt);
            WriteCurrentState();
        }

        /// <summary>
        /// Finds continuous jobs only. Interval jobs are not returned.
        /// </summary>
        internal TaskScriptContainer GetTask(string scriptName)
        {
            return _ActiveThreads.SingleOrDefault(a => a.MessageType.Name == scriptName);
        }

        /// <summary>
        /// Looks up by Name, while Start checks AssemblyName. Throws ApplicationException when no
        /// compiled assembly is found.
        /// </summary>
        private Assembly GetTaskScript(DispatchMessageType v)
        {
            if (ScriptEngine.Compiled.ContainsKey(v.Name))
            {
                return ScriptEngine.Compiled[v.Name];
            }

            throw new ApplicationException("Compiled task not found: " + v.Name);
        }

        /// <summary>
        /// Signals and waits for continuous jobs only. Interval containers are just dropped from
        /// the list, and no state is written.
        /// </summary>
        public void Stop()
        {
            foreach (var v in _ActiveThreads)
            {
                v.Stop();
                ConfigLogger.Instance.LogInfo(LogCategory, string.Format("Stopping: {0} ", v.MessageType.Name));
                if (v.ActiveThread != null)
                {
                    WaitForContainerShutdown(v);
                }
            }

            _ActiveThreads.Clear();
            _IdleThreads.Clear();
        }

        /// <summary>
        /// Joins for ten seconds, then calls Abort. Any exception from Abort is logged. The
        /// container is removed from _ActiveThreads only when it had a thread.
        /// </summary>
        private void WaitForContainerShutdown(TaskScriptContainer container)
        {
            if (container.ActiveThread == null) return;
            if (!container.ActiveThread.Join(new TimeSpan(0, 0, 10)))
            {
                try
                {
                    ConfigLogger.Instance.LogError(LogCategory, String.Format("Unable to terminate script: {0} calling abort()", container.MessageType.Name));
                    container.ActiveThread.Abort();
                }
                catch (Exception e)
                {
                    ConfigLogger.Instance.LogCritical(LogCategory, e);
                }
            }
            else
            {
                ConfigLogger.Instance.LogInfo(LogCategory, string.Format("Terminated: {0} ", container.MessageType.Name));
            }
            _ActiveThreads.Remove(container);
        }

        /// <summary>
        /// Drains the whole queue on the calling thread. An exception for one event is logged and
        /// the loop goes on with the next.
        /// </summary>
        public void ProcessFailedMessageQueue()
        {
            //LOGS FAILED 
            while (FailedTaskEvents.Count > 0)
            {
                try
                {
                    var faillureArgs = FailedTaskEvents.Dequeue();
                    if (!FailedTaskEventMap.ContainsKey(faillureArgs.MessageType.Name))
                    {
                        // MinValue makes the first failure of a job always pass the delay check.
                        FailedTaskEventMap[faillureArgs.MessageType.Name] = DateTime.MinValue;
                    }
                    // The default is 15 minutes. TimeBetweenMessages is read as minutes for each
                    // event. A value that fails to parse throws into the catch below, so that
                    // event is logged and dropped.
                    double delay = 15;
                    var configDelay = ConfigurationManager.AppSettings["TimeBetweenMessages"];
                    if (!string.IsNullOrEmpty(configDelay))
                    {
                        delay = double.Parse(configDelay);
                    }

                    var lastSentService = FailedTaskEventMap[faillureArgs.MessageType.Name];
                    // Example: with a delay of 15, a last send at 10:00 UTC and a failure at
                    // 10:14, the 14 minutes are less than 15, so no alert is sent. A failure at
                    // 10:15 sends one.
                    if ((System.DateTime.UtcNow - lastSentService).TotalMinutes >= delay)
                    {
                        //the events are supressed on message type
                        FailedTaskEventMap[faillureArgs.MessageType.Name] = System.DateTime.UtcNow;
                        try
                        {
                            SendEmail(faillureArgs);
                        }
                        finally
                        {
                            // A failed mail still leaves the SMS to report the failure.
                            SendSms(faillureArgs);
                        }
                    }
                }
                catch (Exception ex)
                {
                    ConfigLogger.Instance.LogCritical(LogCategory, ex);
                }

            }
        }

        /// <summary>
        /// Does nothing when SMS is disabled. Errors are logged at error level and are not passed
        /// on, so the queue loop continues.
        /// </summary>
        private void SendSms(FailureNotificationArgs args)
        {
            try
            {
                if (!this.SmsService.SmsSettings.Enable)
                {
                    return;
                }

                var errorMsg = args.ErrorMessage;
                // Example: a 200-character error keeps its first 160 characters.
                if (args.ErrorMessage.Length > 160)
                {
                    errorMsg = args.ErrorMessage.Substring(0, 160);
                }

                // When the job suppresses SMS this is an empty string, but the send below is still
                // made.
                var targets = GetMessageTargets(args);

                ScriptingSMSLibrary lib = new ScriptingSMSLibrary();
                lib.SendMessage(targets, args.MessageType.Name, errorMsg, true);
            }
            catch (Exception ex)
            {
                ConfigLogger.Instance.LogError(LogCategory, ex);
            }

        }

        /// <summary>
        /// Returns an empty string when SMS is suppressed for the job. Otherwise it joins the
        /// global numbers and the job's numbers with ';', with duplicates removed. The job's list
        /// is split as is, so empty entries from ",," are kept. A job without SMSNotifyOnFailure
        /// adds no numbers of its own.
        /// </summary>
        string GetMessageTargets(FailureNotificationArgs args)
        {
            EventProperties eo = JsonConvert.DeserializeObject<EventProperties>(args.MessageType.Configuration);
            if (eo.SupressSMSNotify) { return ""; }

            List<string> targets = new List<string>();

            foreach (var phoneNumber in SmsService.SmsSettings.PhoneNumbers)
            {
                // Empty entries are skipped only in the global list. The job's own list is not
                // filtered.
                if (string.IsNullOrEmpty(phoneNumber)) { continue; }
                targets.Add(phoneNumber);
            }

            targets.AddRange((eo.SMSNotifyOnFailure ?? "").Split(new char[] { ',', ';' }));
            // Example: global numbers ["A"] and job value "B,A" give ["A","B"], which is joined as
            // "A;B".
            targets = targets.Distinct().ToList();
            //create list string
            StringBuilder sb = new StringBuilder();
            foreach (var t in targets)
            {
                if (sb.Length > 0) { sb.Append(';'); }
                sb.Append(t);
            }

            return sb.ToString();
        }

        /// <summary>
        /// Sends only to the job's NotifyOnFailure addresses. With empty Configuration the
        /// recipient array is empty. Exceptions here reach the caller, whose finally still sends
        /// the SMS.
        /// </summary>
        private void SendEmail(FailureNotificationArgs args)
        {
            ConfigLogger.Instance.LogDebug(LogCategory, "Email Message has been started");
            var recipients = new List<string>();

            //script recepients
            if (!string.IsNullOrEmpty(args.MessageType.Configuration))
            {
                var opts = JsonConvert.DeserializeObject<EventProperties>(args.MessageType.Configuration);
                if (opts.SupressEmailNotify)
                    return;

                if (!string.IsNullOrEmpty(opts.NotifyOnFailure))
                {
                    // Unlike the SMS list, ':' also separates entries. Entries are not trimmed, so
                    // "a@x, b@y" keeps the space before the second address.
                    recipients.AddRange(opts.NotifyOnFailure.Split(new char[] { ',', ':', ';' }));
                }
            }

            //EMAIL SETUP
            string currentDateTime = DateTime.Now.ToShortDateString() + " " + DateTime.Now.ToShortTimeString();
            var subject = string.Format("AiL: {0} TASK experienced a failure at {1}", args.MessageType.Name, currentDateTime);

            // The execution time is converted with ToLocalTime, to match the local time in the
            // subject.
            string execTime = args.Statistics.LastExecutionTime.ToLocalTime().ToShortDateString() + " " + args.Statistics.LastExecutionTime.ToLocalTime().ToShortTimeString();
            string lastSuccess;
            // MinValue is read as "never succeeded" and shown as Never.
            if (DateTime.MinValue != args.Statistics.LastSuccessfulExecutionTime)
            {
                lastSuccess = args.Statistics.LastSuccessfulExecutionTime.ToLocalTime().ToShortDateString() + " " +  args.Statistics.LastSuccessfulExecutionTime.ToLocalTime().ToShortTimeString();
            }
            else
            {
                lastSuccess = "Never";
            }

            // Each field is on its own CRLF-terminated line.
            var body = string.Format("Message Type: {0}" + "\r\n" + "AiL.Id: {1}" + "\r\n" + "Data Context: {2}" + "\r\n" + "Error Message: {3}" + "\r\n" +
                                                                        "FailedCount: {4}" + "\r\n" + "Total Execution Count: {5}" + "\r\n" + "Last Execution Time: {6}" + "\r\n" + 
                                                                        "Last Successful Time: {7}" + "\r\n" + "Host: {8}" + "\r\n",
                                                                       args.MessageType.Name, args.DispatchMessageId, args.Data, args.ErrorMessage, args.Statistics.FailureCount, args.Statistics.ExecutionCount,
                                                                        execTime, lastSuccess, Environment.MachineName);

            EmailService.SendMessage(recipients.ToArray(), subject, body, null);
        }


        /// <summary>
        /// Only continuous jobs can be paused. Interval jobs are ignored.
        /// </summary>
        internal void Pause(string scriptName)
        {
            var task = _ActiveThreads.SingleOrDefault(a => a.MessageType.Name == scriptName);
            if (task == null) return;

            task.IsPaused = true;

            Program.MessageEventInstance.MessageStatistics[scriptName].State = "Paused";
        }

        internal void Resume(string scriptName)
        {
            var task = _ActiveThreads.SingleOrDefault(a => a.MessageType.Name == scriptName);

            if (task == null) return;

            task.IsPaused = false;

            Program.MessageEventInstance.MessageStatistics[scriptName].State = "Resuming";
        }

   
        /// <summary>
        /// Finds the job in either list. It waits and aborts in the same way as
        /// WaitForContainerShutdown, marks the job inactive in memory, in the shared type map and
        /// in storage, then removes it from both lists. The state file is not written, so an
        /// interval job's saved time remains for a later start.
        /// </summary>
        internal void Stop(string scriptName)
        {
            var task = _ActiveThreads.SingleOrDefault(a => a.MessageType.Name == scriptName)
                ?? _IdleThreads.SingleOrDefault(a => a.MessageType.Name == scriptName);
            if (task == null)
                return;

            task.Stop();
            // Interval containers may have no thread, and then there is nothing to join.
            if (task.ActiveThread != null)
            {
                if (!task.ActiveThread.Join(new TimeSpan(0, 0, 10)))
                {
                    try
                    {
                        ConfigLogger.Instance.LogError(LogCategory, String.Format("Unable to terminate script: {0} calling abort()", task.MessageType.Name));
                        task.ActiveThread.Abort();
                    }
                    catch (Exception e)
                    {
                        ConfigLogger.Instance.LogCritical(LogCategory, e);
                    }
                }
                else
                {
                    ConfigLogger.Instance.LogInfo(LogCategory, string.Format("Terminated: {0} ", task.MessageType.Name));
                }
            }

            task.MessageType.Active = 0;
            Program.MessageEventInstance.MessageTypes[task.MessageType.Name].Active = 0;
            // Storage is updated by Id, while the lookups above use Name.
            DispatchMessageTypeAdapter.SetActive(task.MessageType.Id, false);

            _ActiveThreads.Remove(task);
            _IdleThreads.Remove(task);
        }


        /// <summary>
        /// Marks the job active again in storage and starts it in place of its old entry: an
        /// interval job goes back on its schedule, any other runs continuously. The job must be
        /// found by GetRunningScripts, or nothing is started after the stop.
        /// </summary>
        internal void Start(string scriptName)
        {
            // Stop marks the job inactive first. If the lookup below fails, it stays inactive.
            Stop(scriptName);

            var messageTypes = DispatchMessageTypeAdapter.GetRunningScripts();
            DispatchMessageType mt = messageTypes.Where(a => a.Name == scriptName).FirstOrDefault();

            if (mt == null)
            {
                ConfigLogger.Instance.LogError(LogCategory, string.Format("Production task script not found: {0}", scriptName));
                return;
            }

            // Active is set to 1 before the interval path, because Start(dict, mt) skips any job
            // whose Active is not exactly 1.
            mt.Active = 1;

            Program.MessageEventInstance.MessageTypes[scriptName].Active = 1;
            DispatchMessageTypeAdapter.SetActive(mt.Id, true);

            //VERIFY COMPILED
            
            if (!ScriptEngine.Compiled.ContainsKey(mt.AssemblyName))
            {
                ConfigLogger.Instance.LogError(LogCategory, String.Format("Failed to find compiled task : {0} ", mt.AssemblyName));
                return;
            }

            //START ON SCHEDULE, FROM THE SAVED STATE
            if (JsonConvert.DeserializeObject<TaskScriptProperties>(mt.Configuration).RunTaskAtIntervalOnly)
            {
                // Start checks compilation again and reuses the saved time from the file.
                Start(ReadCurrentState(), mt);
                WriteCurrentState();
                return;
            }

            //START WITHTOUT SCHEDULE
            ConfigLogger.Instance.LogInfo(LogCategory, String.Format("Starting task : {0} ", mt.Name));
            // Same as the continuous branch of Start(dict, mt), but without reading the
            // properties.
            Program.MessageEventInstance.MessageStatistics[mt.Name] = new ScriptStatistic(mt.Name);
            
            var task = new TaskScriptContainer(mt, true);

            //REMOVE OLD THREAD INSTANCE
            TaskScriptContainer scriptContainer = _ActiveThreads.SingleOrDefault(a => a.MessageType.Name == mt.Name);
            // Stop has normally removed the entry already. This keeps names unique if one is still
            // present.
            if (scriptContainer != null)
            {
                _ActiveThreads.Remove(scriptContainer);
            }
            _ActiveThreads.Add(task);
        }
    }
}
