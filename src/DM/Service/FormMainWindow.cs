/*
 * Shows the running dispatch service in a window. A one-second System.Timers.Timer runs on a pool
 * thread and marshals work to the UI thread with Invoke. On each tick it drains the shared
 * LoggingQueue into the log list, drains the static Messages queue into the message list, and
 * rebuilds the script list when ScriptLibraryIsDirty is set. Finished rows are pruned on every
 * eleventh tick. A second, UI-thread watchdog timer started in Load closes the form once the
 * service stops or a configured memory ceiling is reached. About once a minute it also refreshes
 * PendingAck rows from the database. The constructor must create the static collections before the
 * timer's first tick reads them.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using System.Configuration;
using DM.Library;
using DM.Library.Collections.Threaded;
using DM.Library.DataAccess.Adapter;
using DM.Library.Domain;
using BitFactory.Logging;

namespace DM.Service
{
    public partial class FormMainWindow : Form
    {
        private const string LogCategory = "FormMainWindow";

        /// <summary>
        /// Null until first read; after that it holds the configured level, or a value assigned
        /// through the setter.
        /// </summary>
        private static LogSeverity? _MemoryLogLevel;

        /// <summary>
        /// Minimum severity an entry needs to be added to the on-screen log list in
        /// DumpToGraphicalDisplay; every entry is still passed to ConfigLogger whatever this level
        /// is.
        /// </summary>
        public static LogSeverity MemoryLogLevel
        {
            get
            {
                if (!_MemoryLogLevel.HasValue)
                {
                    // The setting is read once per process, so a later change to the config file
                    // has no effect until restart.
                    var level = ConfigurationManager.AppSettings["MemoryLogLevel"];
                    if (string.IsNullOrEmpty(level))
                    {
                        _MemoryLogLevel = LogSeverity.Info;
                    }
                    else
                    {
                        try
                        {
                            // Enum.Parse is case-sensitive here, so "info" is not the same as
                            // "Info". An unknown name throws, and the catch below falls back to
                            // Info.
                            _MemoryLogLevel = (LogSeverity)Enum.Parse(typeof(LogSeverity), level);
                        }
                        catch (Exception)
                        {
                            _MemoryLogLevel = LogSeverity.Info; // Default
                        }
                    }
                }
                return _MemoryLogLevel.Value;
            }
            set
            {
                _MemoryLogLevel = value;
            }
        }

        /// <summary>
        /// Caps both the on-screen log rows and CurrentLogs; defaults to 4000 when the setting is
        /// absent.
        /// </summary>
        internal long MaxLogEntries
        {
            get
            {
                // Zero marks the value as not yet loaded, so the config is read on first access
                // rather than in the constructor.
                if (_MaxLogEntries == 0)
                {
                    var max = ConfigurationManager.AppSettings["MaxLogEntries"];
                    if (string.IsNullOrEmpty(max))
                    {
                        _MaxLogEntries = 4000; // Default
                    }
                    else
                    {
                        // A value that is not a number makes long.Parse throw out of this getter.
                        _MaxLogEntries = long.Parse(max);
                    }
                }
                return _MaxLogEntries;
            }
        }

        /// <summary>
        ///     List to show not-processed messages.  Once messages are processed they're delete
        ///     from the MemoryList.
        /// </summary>
        public static TQueue<DispatchMessage> Messages { get; set; }
        /// <summary>
        /// This list is not immediately written back to DB. It is a list used only for displaying in the dispatcher.
        /// </summary>
        public static TList<DispatchMessage> MasterMessageList { get; set; }
        /// <summary>
        /// Flag to state that there were changes to the script library and that the script library should be re-read.
        /// </summary>
        public static bool ScriptLibraryIsDirty { get; set; }

        /// <summary>
        /// Keeps the raw log entries behind the visible log rows; DumpToGraphicalDisplay drops the
        /// oldest once the count passes MaxLogEntries.
        /// </summary>
        public static TList<ScriptLogMessage> CurrentLogs { get; set; }

        /// <summary>
        /// Backing store for MaxLogEntries; zero means not yet read.
        /// </summary>
        private long _MaxLogEntries;

        /// <summary>
        /// System.Timers.Timer raises Elapsed on a thread-pool thread, which is why its handler
        /// reaches the controls only through Invoke.
        /// </summary>
        private System.Timers.Timer _UIUpdateTimer;
        /// <summary>
        /// A Windows Forms timer, so its Tick handler already runs on the UI thread and touches
        /// controls directly.
        /// </summary>
        private System.Windows.Forms.Timer _TimerServiceWatchDog;
        /// <summary>
        /// Statuses counted as finished by ClearCompletedMessages; a row in one of these states
        /// becomes removable ten minutes after ProcessedTime.
        /// </summary>
        private string[] clearStatusList = new[] { "Complete", "CompleteAck", "Failed", "Cancelled", "Expired", "Aborted", "Delete" };

        public FormMainWindow()
        {
            // Must come first, because the last line of the constructor sets a property on a
            // control that InitializeComponent creates.
            InitializeComponent();
            // The static collections are replaced on every construction, so other code must read
            // them through the properties rather than holding an earlier instance.
            CurrentLogs = new TList<ScriptLogMessage>();
            Messages = new TQueue<DispatchMessage>();
            MasterMessageList = new TList<DispatchMessage>();
            _UIUpdateTimer = new System.Timers.Timer();
            _UIUpdateTimer.Elapsed += _UIUpdateTimer_Elapsed;
            _UIUpdateTimer.Interval = 1000; // Set the interval to one second
            // The timer starts before Load runs, so its first ticks can fire while the form is
            // still being shown.
            _UIUpdateTimer.Start();
            listViewLogMessages.SmallImageList = imageListSeverity;
        }

        /// <summary>
        /// Handler for RecompileComplete, subscribed in Load; the script list is redrawn on the UI
        /// thread via Invoke.
        /// </summary>
        void MessageEventProcessor_RecompileComplete(object sender, EventArgs e)
        {
            this.Invoke((ThreadStart)delegate
            {
                this.DisplayScriptList();
            });
            // Reinitialize the processors when the scripts are recompiled
            foreach (var mt in Program.MessageEventInstance.MessageTypes.Values)
            {
                if (mt.MessageType == null)
                {
                    // A null MessageType would make the StartsWith filter below throw, so nulls
                    // are replaced with an empty string first.
                    mt.MessageType = "";
                }
            }
            // Only types whose MessageType starts with "Task" and whose Active is 1 are handed to
            // the task processor. For example, an inactive "TaskCleanup" type is left out.
            Program.TaskProcessor.InitializeScripts(Program.MessageEventInstance.MessageTypes.Values.Where(a => a.MessageType.StartsWith("Task") && a.Active == 1).ToList());
        }

        #region Events

        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            base.OnClosing(e);
            // Stops further ticks; a tick already running sees IsDisposed and does not restart the
            // timer.
            _UIUpdateTimer.Stop();
            _UIUpdateTimer.Enabled = false;
        }

        /// <summary>
        /// Starts at 10, so the first call to ClearCompletedMessagesInTimerQueue clears at once.
        /// After that the counter counts 0 to 10 again, so clearing happens on every eleventh tick.
        /// </summary>
        private static int iElapsedCounter = 10;

        /// <summary>
        ///     This timer event will read logs from memory as no other thread but the UI thread
        ///     can update the UI.
        /// </summary>
        private void _UIUpdateTimer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            // The timer is stopped for the whole handler and restarted only at the end, so a slow
            // UI update can never overlap the next tick; it is restarted even when a step throws,
            // and only a disposed form leaves it stopped.
            _UIUpdateTimer.Stop();
            _UIUpdateTimer.Enabled = false;
            try
            {
                // Each Invoke waits until the UI thread has run the delegate, so the steps in this
                // handler run strictly in order.
                if (Program.ServerContext.LoggingQueue.Count > 0)
                {
                    this.Invoke((ThreadStart)delegate { DumpToGraphicalDisplay(); });
                }
                if (Messages.Count > 0)
                {
                    // Invoke on a disposed form throws, so disposal is checked before the call.
                    if (this.IsDisposed)
                    {
                        return; // We're shutting down
                    }
                    try
                    {
                        this.Invoke((ThreadStart)delegate { DisplayMessagesInQueue(); });
                    }
                    catch
                    {
                        // Closing down - control may not be instantiated
                    }
                }
                if (ScriptLibraryIsDirty)
                {
                    this.Invoke((ThreadStart)delegate
                    {
                        this.DisplayScriptList();
                    });
                }
                if (this.IsDisposed)
                {
                    return; // We're shutting down
                }
                // Runs on every tick; ClearCompletedMessagesInTimerQueue keeps its own counter to
                // decide whether anything is actually cleared.
                this.Invoke((ThreadStart)ClearCompletedMessagesInTimerQueue);
            }
            finally
            {
                if (!this.IsDisposed)
                {
                    _UIUpdateTimer.Start();
                    _UIUpdateTimer.Enabled = true;
                }
            }
        }

        /// <summary>
        ///     Create a list item that has all the items for a dispatch message
        /// </summary>
        private void DisplayItem(ListViewItem item, DispatchMessage dm)
        {
            // Message data for the row: text longer than 100 characters shows its first 100 plus
            // "...". For example, a 250-character body becomes 103 characters.
            if (String.IsNullOrEmpty(dm.Data)) dm.Data = ""; // Fixes null contents causing trap.
            // Show the first 100 characters from the body of the message.  If it exceeds 100 show ellipsis...
            var msg = (dm.Data.Length > 100) ? dm.Data.Substring(0, 100) + "..." : dm.Data;

            // Stored times are converted with ToLocalTime; DoNotProcessUntilLocal is shown as it
            // is. A missing time is shown as "-".
            var processedTime = ((dm.ProcessedTime == null) ? "-" : dm.ProcessedTime.Value.ToLocalTime().ToShortDateString() + " " + dm.ProcessedTime.Value.ToLocalTime().ToShortTimeString());
            var processTillTime = ((dm.DoNotProcessUntilLocal == null) ? "-" : dm.DoNotProcessUntilLocal.Value.ToShortDateString() + " " + dm.DoNotProcessUntilLocal.Value.ToShortTimeString());
            // A message with no target queue name is labelled "$TP" in the Q column.
            var qName = dm.GetArguments().TargetQueueName;
            if (string.IsNullOrWhiteSpace(qName))
            {
                qName = "$TP";
            }

            // Clearing the sub-items lets this method both fill a new row and refresh an existing
            // one. The added values follow the column order set in the designer: Date Time, Name,
            // Q, Message Data, Status, Errors, Processed Time, Wait Until.
            item.SubItems.Clear();
            item.Text = dm.Id.ToString();
            item.SubItems.AddRange(new string[] 
                    {   dm.CreateTime.ToLocalTime().ToShortDateString() + " " + dm.CreateTime.ToLocalTime().ToShortTimeString(),
                        dm.Name, 
                        qName,
                        msg, 
                        dm.Status,
                        dm.Errors ?? "",
                        processedTime,
                        processTillTime
                    });

            if (dm.Status == "Processing")
            {
                item.ForeColor = Color.DarkBlue;
            }
            else if (dm.Status == "Executing")
            {
                item.ForeColor = Color.Green;
            }
            else if (dm.Status == "PendingAck")
            {
                item.ForeColor = Color.DarkGoldenrod;
            }
            else if (dm.Status == "Complete" || dm.Status == "CompleteAck")
            {
                item.ForeColor = Color.Gray;
            }
            else if (dm.Status == "NotProcessed")
            {
                item.ForeColor = Color.Gray;
                // A NotProcessed message that already has a ProcessedTime is shown dark blue while
                // the current UTC time is still before DoNotProcessUntil, and grey once that time
                // has passed.
                if (dm.ProcessedTime != null)
                {
                    if (System.DateTime.UtcNow < dm.DoNotProcessUntil)
                    {
                        item.ForeColor = Color.DarkBlue;
                    }
                }
            }
            else if (dm.Status == "Cancelled" || dm.Status == "Failed")
            {
                item.ForeColor = Color.Red;
                item.ToolTipText = dm.Errors;
            }
            else // "Pending"
            {
                item.ForeColor = Color.Black;
            }
            // The DispatchMessage is kept in Tag; the selection handler, CheckForAckMessages and
            // ClearCompletedMessages all read it from there.
            item.Tag = dm;

        }

        private void FormMainWindow_Load(object sender, EventArgs e)
        {
            ConfigLogger.Instance.LogDebug(FormMainWindow.LogCategory, "FormMainWindow_Load_Start");
            // Subscribed here rather than in the constructor, so a recompile that finishes before
            // the form loads does not redraw the script list.
            Program.MessageEventInstance.RecompileComplete += MessageEventProcessor_RecompileComplete;
            _TimerServiceWatchDog = new System.Windows.Forms.Timer();
            _TimerServiceWatchDog.Tick += _TimerServiceWatchDog_Tick;
            _TimerServiceWatchDog.Interval = 1000;
            _TimerServiceWatchDog.Enabled = true;
            _TimerServiceWatchDog.Start();
            // Fills the Scripts tab once at start-up; after that it is redrawn on recompile, on
            // the button, or when ScriptLibraryIsDirty is set.
            DisplayScriptList();
            if (DispatchManagementControlProcessor.Running)
            {
                // The status line goes through LoggingQueue like any script log, so it appears in
                // the Log File tab on the next UI timer tick.
                Program.ServerContext.LoggingQueue.Enqueue(ScriptLogMessageArgs.Create("Info", "Scripting Management service is running.", ""));
            }
            else
            {
                Program.ServerContext.LoggingQueue.Enqueue(ScriptLogMessageArgs.Create("Error", "Scripting Management service is NOT running.", ""));
            }
        }

        /// <summary>
        /// Counts watchdog ticks between the periodic checks; it starts at 0 so the first tick runs
        /// them.
        /// </summary>
        private int downCounter = 0;
        private void _TimerServiceWatchDog_Tick(object sender, EventArgs e)
        {
            if (Program.IsServiceRunning())
            {
                // After a check, downCounter is set to 60 and decremented to 59 on the same tick.
                // The next 59 ticks bring it to 0, so checks run every 60 ticks, about once a
                // minute.
                if (downCounter <= 0)
                {
                    // Private bytes converted to whole megabytes by integer division. For example,
                    // 524,288,000 bytes gives 500.
                    Program.MBUsed = Process.GetCurrentProcess().PrivateMemorySize64 / 1048576;
                    ConfigLogger.Instance.LogInfo("Main", String.Format("Memory usage: {0} MB", Program.MBUsed));
                    downCounter = 60;
                    var max = ConfigurationManager.AppSettings["maxMemoryUsage"];
                    if (!string.IsNullOrEmpty(max))
                    {
                        ConfigLogger.Instance.LogInfo(LogCategory, string.Format("current memory usage: {0} of {1}", Program.MBUsed, max));
                        // The maxMemoryUsage setting is in megabytes, matching MBUsed. A
                        // non-numeric value makes long.Parse throw inside this tick.
                        var maxMemory = long.Parse(max);
                        if (Program.MBUsed >= maxMemory)
                        {
                            ConfigLogger.Instance.LogFatal(LogCategory, string.Format("Max memory exceeded... invoking restart: {0} used of {1} allocated", Program.MBUsed, maxMemory));
                            this._TimerServiceWatchDog.Enabled = false;
                            this._TimerServiceWatchDog.Stop();
                            // Closing the form is the way out when memory reaches the limit. Both
                            // timers are stopped first, so no further checks run while the form
                            // closes.
                            this.Close();
                        }
                    }
                    // The idle-task check and the PendingAck refresh run only on these
                    // once-a-minute ticks, not on every tick.
                    Program.TaskProcessor.CheckForIdleTasks();
                    CheckForAckMessages();
                }

                downCounter--;
            }
            else
            {
                ConfigLogger.Instance.LogInfo(LogCategory, "Service has been signalled to terminate");
                this._TimerServiceWatchDog.Enabled = false;
                this._TimerServiceWatchDog.Stop();
                ConfigLogger.Instance.LogInfo(LogCategory, "Timer service is disabled...issue the close command");
                this.Close();
            }
        }

        /// <summary>
        /// Any message that is queued up as PendingAck will not show up again in the Messages Pickup. Check on these messages periodically an refresh the UI with updated status.
        /// </summary>
        private void CheckForAckMessages()
        {
            // Maps message id to its row, so the database result can be matched back to the row it
            // came from.
            Dictionary<long, ListViewItem> lvi = new Dictionary<long, ListViewItem>();
            foreach (ListViewItem i in listViewMessageList.Items)
            {
                var dm = i.Tag as DispatchMessage;
                if (dm != null)
                {
                    if (dm.Status == "PendingAck")
                    {
                        lvi[dm.Id] = i;
                    }
                }
            }
            if (lvi.Count == 0)
            {
                return;
            }
            // Fetches every PendingAck message in a single call instead of once per row.
            var msgs = DispatchMessageAdapter.Get(lvi.Keys.ToArray());
            foreach (var dm in msgs)
            {
                try
                {
                    // A failure on one row, such as an id with no matching row, is swallowed so
                    // the remaining rows are still refreshed.
                    DisplayItem(lvi[dm.Id], dm);
                }
                catch { }
            }
        }

        /// <summary>
        /// Clear out the completed messages from the dispatch UI, LVI Message List.
        /// </summary>
        private void ClearCompletedMessages()
        {
            List<DispatchMessage> msgs = new List<DispatchMessage>();
            try
            {
                // Walks the visible rows, not MasterMessageList, so messages already trimmed from
                // the list view are never considered here.
                for (int i = 0; i < listViewMessageList.Items.Count; i++)
                {
                    var dm = listViewMessageList.Items[i].Tag as DispatchMessage;
                    // A finished row is one whose status is in clearStatusList and that has a
                    // ProcessedTime. Any other row is kept in MasterMessageList. A finished row
                    // younger than 600 seconds stays on screen but is left out of the rebuilt
                    // MasterMessageList.
                    if (clearStatusList.Contains(dm.Status) && dm.ProcessedTime.HasValue)
                    {
                        var span = DateTime.UtcNow - dm.ProcessedTime.Value;
                        if (span.TotalSeconds > 600) // Must be at least 10 minutes old
                        {
                            // The post-decrement moves the index back after RemoveAt, so the row
                            // that slides into position i is not skipped.
                            listViewMessageList.Items.RemoveAt(i--); // Remove the item from the list
                        }
                    }
                    else
                    {
                        msgs.Add(dm);
                    }
                }
                // MasterMessageList is rebuilt from scratch on each pass, so its contents always
                // reflect the last clear.
                MasterMessageList.Clear();
                MasterMessageList.AddRange(msgs);
            }
            catch (Exception ex)
            {
                // Any exception ends the pass early. In that case MasterMessageList is not
                // rebuilt, and rows already removed stay removed.
                ConfigLogger.Instance.LogCritical(FormMainWindow.LogCategory, ex);
            }
        }

        private void btnLoadProduction_Click(object sender, EventArgs e)
        {
            try
            {
                // Recompiles the scripts synchronously on the UI thread, so the window does not
                // respond until compilation returns.
                Program.MessageEventInstance.CompileProduction();
                Program.ServerContext.LoggingQueue.Enqueue(ScriptLogMessageArgs.Create("Info", "Recompiled dispatch manager production scripts", ""));
                this.DisplayScriptList();
            }
            catch (Exception ex)
            {
                // A compile failure appears in the Log File tab as an Error entry instead of a
                // dialog box.
                Program.ServerContext.LoggingQueue.Enqueue(ScriptLogMessageArgs.Create("Error", ex.Message, ""));
            }
        }

        #endregion

        #region Message Display

        /// <summary>
        /// Drains the whole queue in one UI-thread call.
        /// </summary>
        private void DumpToGraphicalDisplay()
        {
            while (Program.ServerContext.LoggingQueue.Count > 0)
            {
                var slm = Program.ServerContext.LoggingQueue.Dequeue();
                // SourceMessage is cleared so the dequeued entry no longer references its message.
                slm.SourceMessage = null;    // We aren't keeping the log.....
                // A level not handled by the switch below is treated as Debug.
                LogSeverity sev = LogSeverity.Debug;  // a default
                switch (slm.LogEntry.LogLevel)
                {
                    case ScriptLogSeverityEnum.Critical:
                        sev = LogSeverity.Critical;
                        break;

                    case ScriptLogSeverityEnum.Error:
                        sev = LogSeverity.Error;
                        break;

                    case ScriptLogSeverityEnum.Fatal:
                        sev = LogSeverity.Fatal;
                        break;

                    case ScriptLogSeverityEnum.Information:
                        sev = LogSeverity.Info;
                        break;

                    case ScriptLogSeverityEnum.Warning:
                        sev = LogSeverity.Warning;
                        break;

                    case ScriptLogSeverityEnum.Trace:
                        sev = LogSeverity.Debug;
                        break;
                }
                if (String.IsNullOrEmpty(slm.LogEntry.Category))
                {
                    // An entry with no category is logged and shown under "Script".
                    slm.LogEntry.Category = "Script";
                }
                BitFactory.Logging.ConfigLogger.Instance.Log(sev, slm.LogEntry.Category, slm.LogEntry.LogMessage);
                // The entry has already been sent to ConfigLogger above; this check only decides
                // whether it is also added to the on-screen list.
                if (sev >= FormMainWindow.MemoryLogLevel)
                {
                    var item = new ListViewItem(slm.LogEntry.LogLevel.ToString());
                    switch (slm.LogEntry.LogLevel)
                    {
                        case ScriptLogSeverityEnum.Trace:
                            // These indices match the image keys set in the designer: 0 Info, 1
                            // Warning, 2 Error, 3 Debug. Critical, Error and Fatal all share the
                            // Error icon.
                            item.ImageIndex = 3;
                            break;

                        case ScriptLogSeverityEnum.Critical:
                        case ScriptLogSeverityEnum.Error:
                        case ScriptLogSeverityEnum.Fatal:
                            item.ImageIndex = 2;
                            break;

                        case ScriptLogSeverityEnum.Warning:
                            item.ImageIndex = 1;
                            break;

                        case ScriptLogSeverityEnum.Information:
                            item.ImageIndex = 0;
                            break;

                        default:
                            item.ImageIndex = 0;
                            break;
                    }

                    item.SubItems.Add(slm.LogEntry.Category);
                    if (slm.LogEntry.LogMessage == null)
                    {
                        item.SubItems.Add("?");
                    }
                    else
                    {
                        item.SubItems.Add(slm.LogEntry.LogMessage.ToString());
                    }
                    item.SubItems.Add(slm.LogEntry.Timestamp.ToShortDateString() + " " + slm.LogEntry.Timestamp.ToLongTimeString());

                    // Newest entries go to the top, so the rows trimmed below from the end are the
                    // oldest. For example, with a cap of 4000 and 4003 rows, rows 4002, 4001 and
                    // 4000 are removed.
                    listViewLogMessages.Items.Insert(0, item);
                    CurrentLogs.Add(slm.LogEntry); // Add to current logs TList

                    // CurrentLogs appends at the end, so index 0 is its oldest entry; at most one
                    // entry is dropped per new entry added.
                    if (CurrentLogs.Count > MaxLogEntries) CurrentLogs.RemoveAt(0); // Limit only to max entries in memory.
                }
            }
            if (listViewLogMessages.Items.Count > MaxLogEntries) // Limit only to max entries in memory.
            {
                // Rows from index MaxLogEntries on are removed, so MaxLogEntries rows remain.
                for (int i = listViewLogMessages.Items.Count - 1; i >= MaxLogEntries; i--)
                {
                    listViewLogMessages.Items.RemoveAt(i); // Remove the item from the list
                }
            }
        }

        private void DisplayMessagesInQueue()
        {
            while (Messages.Count > 0)
            {
                // A message may pass through the queue several times as its status changes; each
                // pass updates its existing row in place.
                DispatchMessage msg = Messages.Dequeue();
                // The row is found by its whole id, so an id that is a prefix of another is not
                // taken for it.
                var item = listViewMessageList.Items.Cast<ListViewItem>().FirstOrDefault(i => i.Text == msg.Id.ToString());
                if (item == null)
                {
                    item = new ListViewItem(msg.Id.ToString()) { Tag = msg };
                    // A new row starts as an id and a Tag only; DisplayItem fills in the rest. New
                    // rows are inserted at the top, so the trimming below drops the rows added
                    // earliest.
                    listViewMessageList.Items.Insert(0, item);
                }
                try
                {
                    DisplayItem(item, msg);
                }
                catch { }
            }
            // The cap here is a fixed 100 rows, not MaxLogEntries. Rows trimmed away are no longer
            // seen by CheckForAckMessages or ClearCompletedMessages.
            if (listViewMessageList.Items.Count > 100)
            {
                // As with the log list, rows from index 100 on are removed, so 100 rows remain.
                for (int i = listViewMessageList.Items.Count - 1; i >= 100; i--)
                {
                    listViewMessageList.Items.RemoveAt(i); // Remove the item from the list
                }
            }
        }

        private void DisplayScriptList()
        {
            // Rebuilds the list from scratch on every call, so any selection in the script list is
            // lost.
            this.listViewScriptList.Items.Clear();
            foreach (KeyValuePair<string, DispatchMessageType> de in Program.MessageEventInstance.MessageTypes)
            {
                var ms = de.Value;
                ListViewItem lvm = this.listViewScriptList.Items.Add(ms.Name);
                // The column values follow the designer's order: Enabled, Version, Cfg, Assembly,
                // Compile Errors.
                lvm.SubItems.AddRange(new string[] { ms.Active.ToString(), ms.Version.ToString(), ms.Configuration, ms.AssemblyName, ms.CompileErrors });
                lvm.Tag = de.Value;
                if (!string.IsNullOrEmpty(ms.CompileErrors))
                {
                    lvm.BackColor = Color.DarkRed;
                    lvm.ForeColor = Color.White;
                }
            }
            // The dirty flag is reset here, so the UI timer redraws the list only once for each
            // time the flag is set.
            ScriptLibraryIsDirty = false;
        }

        /// <summary>
        /// Timer event - this clears completed message at a given interval (10 seconds)
        /// </summary>
        private void ClearCompletedMessagesInTimerQueue()
        {
            // Called once per UI timer tick; see iElapsedCounter for the tick count between
            // clears.
            if (iElapsedCounter >= 10)
            {
                iElapsedCounter = 0;
                ClearCompletedMessages();
            }
            else
            {
                iElapsedCounter++;
            }
        }
        #endregion

        private void listViewMessageList_SelectedIndexChanged(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// Show the selected script in the script view tab
        /// </summary>
        private void listViewScriptList_ItemSelectionChanged(object sender, ListViewItemSelectionChangedEventArgs e)
        {
            if (listViewScriptList.SelectedItems.Count == 0)
            {
                return;
            }
            // Rows are tagged with their DispatchMessageType in DisplayScriptList.
            DispatchMessageType dmt = this.listViewScriptList.SelectedItems[0].Tag as DispatchMessageType;
            if (dmt == null)
            {
                return;
            }

            // Refresh the item from the messages list... this ensures we display the latest information
            if (Program.MessageEventInstance.MessageTypes.ContainsKey(dmt.Name))
            {
                // The row may hold an object from before a recompile, so the current object is
                // looked up by Name. It is written back to Tag so later selections start from the
                // fresh object. If the name is gone, the old object's script is shown.
                dmt = Program.MessageEventInstance.MessageTypes[dmt.Name];
                this.listViewScriptList.SelectedItems[0].Tag = dmt;
            }

            this.textBoxScriptView.Text = dmt.Script;
        }

        /// <summary>
        /// If a message is selected, display its data and errors on the messages tab
        /// </summary>
        private void listViewMessageList_ItemSelectionChanged(object sender, ListViewItemSelectionChangedEventArgs e)
        {
            // ItemSelectionChanged also fires when an item is deselected, so an empty selection
            // just leaves the panes as they were.
            if (listViewMessageList.SelectedItems.Count == 0)
            {
                return;
            } 
            DispatchMessage msg = this.listViewMessageList.SelectedItems[0].Tag as DispatchMessage;
            if (msg == null)
            {
                return;
            }
            // The full body is shown here, unlike the 100-character preview in the list.
            textBoxFeedback.Text = msg.Data;
            if (!string.IsNullOrEmpty(msg.Errors))
            {
                tbErrors.Text = msg.Errors;
                // tbErrors is docked at the bottom of the lower panel; while it is visible, the
                // data box above it shrinks to fit.
                tbErrors.Visible = true;
            }
            else
            {
                tbErrors.Visible = false;
            }
        }

        private void buttonClearCompleted_Click(object sender, EventArgs e)
        {
            // Clears at once instead of waiting for the timer count. The same 600-second age rule
            // still applies, so recently finished rows stay.
            ClearCompletedMessages();
        }
    }
}
