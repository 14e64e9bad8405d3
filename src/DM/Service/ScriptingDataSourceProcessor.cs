/*
 * Loads the data-source plugins named in configuration and gives each the shared static host. A
 * background thread starts them all, then wakes every 500 ms to move queued dispatch messages from
 * the server context into the database, until ThreadRunning is set; after that it stops every
 * loaded source. A message that cannot be saved is written as a time-stamped JSON file to the
 * failed-message folder. About every 20 seconds the same thread saves those files again and
 * deletes each one that succeeds. Start and Stop switch a message type's active flag both in
 * memory and in the database.
 */
using System;
using System.Threading;
using System.Linq;
using System.Reflection;
using BitFactory.Logging;
using DM.Library;
using DM.Library.Collections.Threaded;
using DM.Library.Domain.Interfaces;
using DM.Library.Domain;
using DM.Library.DataAccess.Adapter;
using System.Collections.Generic;
using Newtonsoft.Json;
using System.IO;

namespace DM.Service
{
  public class ScriptingDataSourceProcessor
  {
    const string LogCategory = "NotificationEventProcessor";
    /// <summary>
    /// Created in InitializeEventNotifiers; ProcessQueue uses it to raise alerts when persistence
    /// fails.
    /// </summary>
    private NotificationService _notificationService;

    /// <summary>
    /// Uses the FailedMessageFolder setting, or a Failed folder under the base directory when that
    /// setting is unset or empty. ProcessQueue writes files here and CheckErrorFolder reads them
    /// back.
    /// </summary>
    public string GetErrorDirectory()
    {
      string errorDir = System.Configuration.ConfigurationManager.AppSettings["FailedMessageFolder"];

      if (string.IsNullOrEmpty(errorDir))
        errorDir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Failed");

      return errorDir;
    }
    public DispatchMessageContext ServerContext { get; set; }

    /// <summary>
    /// Static, so all instances share one host, and each construction replaces it.
    /// </summary>
    public static ScriptingManagerHost Host { get; set; }

    public EventWaitHandle ThreadRunning { get; set; }

    public Thread ThreadHandle { get; set; }

    /// <summary>
    /// Builds a fresh list holding each loaded source's current state. Sources are added only
    /// before the worker thread starts, so the list it walks does not grow afterwards.
    /// </summary>
    public TList<DataSourceState> GetStates()
    {
      TList<DataSourceState> stateList = new TList<DataSourceState>();
      foreach (var ds in this.DatasourceItems)
      {
        stateList.Add(ds.GetState());
      }

      return stateList;
    }

    #region Ctors and helper methods

    public ScriptingDataSourceProcessor(DispatchMessageContext serverContext)
    {
      ConfigLogger.Instance.LogDebug(LogCategory, "Starting ExternalNotificationEventProcessor");

      this.ServerContext = serverContext;

      DatasourceItems = new TList<IScriptingDataSource>();


      // A random GUID name gives each instance its own event; Program sets it to end Proc's loop.
      ThreadRunning = SyncEventFactory2.OpenOrCreate(Guid.NewGuid().ToString());

      InitializeEventNotifiers();

      // The thread starts only after every source has been loaded, so Proc iterates the complete
      // list.
      this.ThreadHandle = new Thread(Proc);

      this.ThreadHandle.Start();
    }

    private void InitializeEventNotifiers()
    {
      Host = new ScriptingManagerHost();

      // Reads the static Program.ServerContext rather than the constructor argument; Program
      // passes that same object.
      Host.ServerContext = Program.ServerContext;

      _notificationService = new NotificationService(Host, "Ail-Core-Services");

      // A source that fails to load is reported and left out, and the remaining sources still
      // load.
      foreach (DataSourceConfigElement element in ScriptingRegisteredDataSourcesConfig.GetConfig().Datasources)
      {
        TryCreateDataSource(element);
      }
    }

    private void TryCreateDataSource(DataSourceConfigElement element)
    {
      try
      {
        string assemblyPath = element.Assembly;

        // A path with no colon counts as relative, so "Plugins\Feed" becomes the base directory
        // plus "Plugins\Feed.dll". A path with a drive letter is kept as it is and only gets
        // ".dll" added when that extension is missing, compared case-insensitively.
        if (assemblyPath.Contains(':') == false)
          assemblyPath = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, element.Assembly);


        if (assemblyPath.EndsWith(".dll", StringComparison.OrdinalIgnoreCase) == false)
          assemblyPath = assemblyPath + ".dll";

        ConfigLogger.Instance.LogInfo("Attempt to load " + assemblyPath);

        // GetType with throwOnError set turns a missing class into an exception that the catch
        // below handles. A type that does not implement IScriptingDataSource fails the cast and
        // lands there as well.
        IScriptingDataSource se =
          (IScriptingDataSource)System.Activator.CreateInstance(Assembly
            .LoadFile(assemblyPath)
            .GetType(element.Classname, true)
          );


        se.Initialize(Host);

        DatasourceItems.Add(se);
      }
      catch (Exception ex)
      {
        ConfigLogger.Instance.LogCritical(LogCategory, ex);

        FailureEvent failEvent = new FailureEvent();

        failEvent.Name = "InitDataSource:" + element.Name;

        failEvent.Subject = $"Error: {ex.Message}\r\nMessage: {ex.StackTrace}";

        Host.SendEmail(failEvent);

        Host.SendSMS(failEvent);
      }
    }

    private TList<IScriptingDataSource> DatasourceItems { get; set; }
    #endregion

    public void Proc()
    {
      ConfigLogger.Instance.LogDebug(LogCategory, "Starting ExternalNotificationEventProcessor thread");


      // A source whose Start throws is reported but stays in the list, so it still receives Stop
      // at shutdown.
      foreach (var se in DatasourceItems)
      {
        ConfigLogger.Instance.LogDebug(LogCategory, $@"Begin: Starting datasource: {se.ToString()}");


        try
        {
          se.Start();

          ConfigLogger.Instance.LogDebug(LogCategory, $@"Complete: Starting datasource: {se.ToString()} complete");
        }
        catch (Exception ex)
        {
          ConfigLogger.Instance.LogCritical(LogCategory, ex);

          FailureEvent failEvent = new FailureEvent();

          failEvent.Name = "Start Data Source Failed:" + se.ToString();

          failEvent.Subject = $"Error: {ex.Message}\r\nMessage: {ex.StackTrace}";

          Host.SendEmail(failEvent);

          Host.SendSMS(failEvent);
        }
      }

      ConfigLogger.Instance.LogDebug(LogCategory, $@"All datasources started.");

      // Starts at the current time, so the first recovery pass runs on the loop's first wake-up.
      DateTime dtCheckErrorDir = DateTime.UtcNow;

      Directory.CreateDirectory(GetErrorDirectory());

      // WaitOne returns true once ThreadRunning is set, which ends the loop; otherwise it times
      // out after 500 ms and one round of work runs.
      while (!ThreadRunning.WaitOne(TimeSpan.FromMilliseconds(500)))
      {
        if (this.ServerContext.Queue.Count > 0)
          this.ProcessQueue();

        if (dtCheckErrorDir < DateTime.UtcNow)
        {
          try
          {
            CheckErrorFolder();
          }
          catch (Exception ex)
          {
            ConfigLogger.Instance.LogCritical(LogCategory, ex);
          }

          // The next pass comes no sooner than 20 seconds after this one, whether or not this one
          // threw.
          dtCheckErrorDir = DateTime.UtcNow.AddSeconds(20);
        }
      }

      foreach (var se in DatasourceItems)
      {
        ConfigLogger.Instance.LogDebug(LogCategory, $@"Stopping datasource: {se.ToString()}");

        se.Stop();
      }

      ConfigLogger.Instance.LogDebug(LogCategory, "Terminating ExternalNotificationEventProcessor thread");
    }

    private void ProcessQueue()
    {
      while (this.ServerContext.Queue.Count > 0)
      {
        DispatchMessage message = null;
        try
        {
          // If Dequeue itself throws, message stays null and only the notification is sent.
          message = this.ServerContext.Queue.Dequeue();

          // The creation time passed here is null when the message arguments cannot be read.
          DispatchMessageAdapter.Save(message, this.GetCreateTimeFromArgs(message.Arguments));
        }
        catch (Exception ex)
        {
          ConfigLogger.Instance.LogCritical("NotificationEventProcessor:ProcessQueue", ex);

          this._notificationService.InvokeNotification("$AIL-CORE-CREATE-MESSAGE", "Severe Error; Unable to persist message TO DB: " + ex.Message + " " + ex.StackTrace);

          // A message with no Data is not written to disk, so after the alert nothing of it
          // remains.
          if (message != null && !string.IsNullOrEmpty(message.Data))
          {
            try
            {
              // The sortable UTC prefix yyyyMMdd_HHmmss_fff_ makes CheckErrorFolder's name order
              // match the order in which saves failed.
              Serializer<DispatchMessage>.SerializeAsJson(Path.Combine(GetErrorDirectory(), DateTime.UtcNow.ToString("yyyyMMdd_HHmmss_fff_") + message.Name + ".json"), message);
            }
            catch (Exception ex2)
            {
              ConfigLogger.Instance.LogCritical("NotificationEventProcessor:ProcessQueue", ex2);

              // If even the disk write fails, the message payload survives only in the log.
              ConfigLogger.Instance.LogError("NotificationEventProcessor:ProcessQueue:Message", message.Data);

              this._notificationService.InvokeNotification("$AIL-CORE-PANIC", "Severe Error; Unable to persist message TO DISK: " + ex2.Message + " " + ex2.StackTrace);
            }

          }

        }
      }
    }

    /// <summary>
    /// Returns the UTC creation time for Save. Empty arguments, or arguments with no SentTime, give
    /// the current time. Otherwise the parsed SentTime is converted to UTC, and unreadable JSON or
    /// an unparsable time gives null.
    /// </summary>
    private DateTime? GetCreateTimeFromArgs(string args)
    {
      try
      {

        if (string.IsNullOrEmpty(args))
          return DateTime.UtcNow;

        dynamic arg = JsonConvert.DeserializeObject(args);

        if (arg.SentTime == null)
        {
          return DateTime.UtcNow;
        }
        else
        {
          // Parsed with the current culture; ToUniversalTime treats a value without an offset as
          // local time.
          DateTime st = DateTime.Parse((string)arg.SentTime);

          return st.ToUniversalTime();
        }
      }
      catch (Exception ex)
      {
        ConfigLogger.Instance.LogInfo(LogCategory, ex);
      }

      return null;
    }
    private void CheckErrorFolder()
    {
      var ed = GetErrorDirectory();
      Directory.CreateDirectory(ed);

      // Names sort by their timestamp prefix, so older failures are retried first.
      foreach (string file in Directory.GetFiles(ed, "*.json").OrderBy(a => a).ToArray())
      {
        try
        {
          ConfigLogger.Instance.LogWarning(LogCategory, $@"Attempting to recover file: {file}");

          var msg =
            Serializer<DispatchMessage>.DeSerializeAsJson(file);

          // Saved without a creation time, unlike the save in ProcessQueue.
          DispatchMessageAdapter.Save(msg);

          // The file is deleted only after a successful save, so a file that fails stays for a
          // later pass.
          File.Delete(file);

          ConfigLogger.Instance.LogWarning(LogCategory, $@"File: {file} has been recovered");
        }
        catch (Exception ex)
        {
          ConfigLogger.Instance.LogError(LogCategory, ex);

          ConfigLogger.Instance.LogError(LogCategory, $@"Exiting recovery procedure;");

          // The first failure ends this pass; the files after it wait for the next pass about 20
          // seconds later.
          break;
        }
      }
    }

    /// <summary>
    /// scriptName must be a key of MessageEventInstance.MessageTypes. The in-memory flag uses 1 for
    /// active and 0 for inactive, while the database call takes a bool.
    /// </summary>
    internal void Start(string scriptName)
    {
      Program.MessageEventInstance.MessageTypes[scriptName].Active = 1;

      DispatchMessageTypeAdapter.SetActive(Program.MessageEventInstance.MessageTypes[scriptName].Id, true);
    }

    internal void Stop(string scriptName)
    {
      Program.MessageEventInstance.MessageTypes[scriptName].Active = 0;

      DispatchMessageTypeAdapter.SetActive(Program.MessageEventInstance.MessageTypes[scriptName].Id, false);
    }
  }
}
