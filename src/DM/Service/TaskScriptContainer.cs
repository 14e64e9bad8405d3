/*
 * Runs one task script on its own thread, with settings parsed from the message type's
 * Configuration JSON. Proc calls ScriptEngine.ExecuteTask, waits the interval on TaskAlive and
 * repeats until Stop sets that event, while an interval-only task runs once and its thread ends.
 * Each run updates the ScriptStatistic kept under the message type's name in
 * Program.MessageEventInstance.MessageStatistics. A failure also queues a FailedTaskEvents entry
 * and a log message on the server context.
 */
using BitFactory.Logging;
using DM.Library;
using DM.Library.Domain;
using DM.Library.Scripting;
using Newtonsoft.Json;
using System;
using System.Threading;

namespace DM.Service
{
  public class TaskScriptContainer
  {
    const string LogCategory = "TaskScriptContainer";
    /// <summary>
    /// Shared by all containers; the first id handed out is 1.
    /// </summary>
    public static long _id = 0;

    public static long NextId()
    {
      // Potential race condition
      _id++;
      return _id;
    }
    /// <summary>
    /// Sets the id only. Settings must come from SetSettings, and TaskAlive and MessageType stay
    /// unset.
    /// </summary>
    public TaskScriptContainer()
    {
      this.ContainerId = NextId();
    }

    public long ContainerId { get; set; }

    public bool IsPaused { get; set; }

    EventWaitHandle TaskAlive { get; set; }

    public Thread ActiveThread { get; set; }

    public DispatchMessageType MessageType { get; set; }

    TaskScriptProperties _Settings { get; set; }

    public void SetSettings(TaskScriptProperties settings)
    {
      _Settings = settings;

      ConfigLogger.Instance.LogInfo(LogCategory, $@"Setting container: {this.ContainerId} with {_Settings.IntervalInSeconds}");
    }

    public bool IsTaskInterval()
    {
      return _Settings.RunTaskAtIntervalOnly;
    }

    public long GetIntervalInSeconds()
    {
      return _Settings.IntervalInSeconds;
    }
    public DateTimeOffset NextRunTime { get; set; }

    /// <summary>
    /// Starts the task when autoStart is set. Interval-only tasks do not start here; Run must be
    /// called.
    /// </summary>
    public TaskScriptContainer(DispatchMessageType messageType, bool autoStart = true)
    {
      this.ContainerId = NextId();

      // A random GUID name gives each container its own stop event.
      TaskAlive = SyncEventFactory2.OpenOrCreate(Guid.NewGuid().ToString());

      MessageType = messageType;

      // Parsed before Run, because Proc reads the settings as soon as it starts.
      _Settings = JsonConvert.DeserializeObject<TaskScriptProperties>(messageType.Configuration);

      if (autoStart && _Settings.RunTaskAtIntervalOnly == false)
        this.Run();
    }

    /// <summary>
    /// Each call starts a new thread running Proc.
    /// </summary>
    public void Run()
    {
      
      this.ActiveThread = new Thread(Proc);

      this.ActiveThread.Start();

    }

    internal void Stop()
    {
      // Ends the wait loop in Proc; the same event is also handed to ScriptEngine.ExecuteTask.
      TaskAlive.Set();
    }

    public ScriptStatistic GetStats(string name)
    {
      if (Program.MessageEventInstance.MessageStatistics.ContainsKey(name))
      {
        return Program.MessageEventInstance.MessageStatistics[name];
      }

      return null;
    }

    public void Proc()
    {
      // Decides whether the first pass executes. For example, with ExecuteOnStartup false and a
      // 60-second interval, the first pass only records "Paused", the first run comes about 60 s
      // later, and later runs follow every 60 s plus run time.
      bool bFirstTime = this._Settings.ExecuteOnStartup || _Settings.RunTaskAtIntervalOnly;

      this.IsPaused = false;

      Program.ServerContext.LoggingQueue.Enqueue(
          ScriptLogMessageArgs.Create("Info",
          $"TaskScriptContainer has started: {MessageType.Name}", this.MessageType.Name)
      );

      // Statistics are looked up by name, so a new container for the same message type continues
      // the earlier counts.
      ScriptStatistic stat = GetStats(this.MessageType.Name);

      if (stat == null)
      {
        stat = new ScriptStatistic(this.MessageType.Name);
        Program.MessageEventInstance.MessageStatistics[this.MessageType.Name] = stat;
      }

      do
      {
        try
        {
          // Setting IsPaused from outside makes each pass record "Paused" instead of running,
          // while the loop keeps waiting.
          if (!IsPaused && bFirstTime)
          {
            stat.LastExecutionTime = DateTime.UtcNow;
            stat.ExecutionCount++;
            stat.State = "Executing";

            ScriptEngine.ExecuteTask(this.MessageType, this.TaskAlive, false);

            stat.State = "Idle";
            stat.LastSuccessfulExecutionTime = DateTime.UtcNow;
          }
          else
          {
            stat.State = "Paused";
          }

          bFirstTime = true;
        }
        catch (Exception e)
        {
          stat.State = "Error";
          stat.FailureCount++;
          stat.LastErrorString = e.Message;

          ConfigLogger.Instance.LogCritical(this.MessageType.Name, e);

          Program.ServerContext.LoggingQueue.Enqueue(
              ScriptLogMessageArgs.Create(ScriptLogSeverityEnum.Error, e.Message, this.MessageType.Name)
          );

          // A task run involves no dispatch message, so the notification carries id 0 and empty
          // Data.
          FailureNotificationArgs ntfy =
            new FailureNotificationArgs {
              Statistics = stat,
              ErrorMessage = e.Message,
              StackTrace = e.StackTrace,
              MessageType = this.MessageType,
              DispatchMessageId = 0,
              Data = ""
            };

          TaskScriptExecutionProcessor.FailedTaskEvents.Enqueue(ntfy);
        }

        // The wait below lasts IntervalInSeconds; a zero interval makes WaitOne return at once, so
        // runs follow back to back until Stop.
        bFirstTime = true;

        // An interval-only task returns after one pass, which skips the wait and the final warning
        // below.
        if (_Settings.RunTaskAtIntervalOnly)
        {
          Program.ServerContext.LoggingQueue.Enqueue(
              ScriptLogMessageArgs.Create(ScriptLogSeverityEnum.Info, 
              $"TaskScriptContainer has terminated: {MessageType.Name}", this.MessageType.Name)
          );

          return;
        }
      }

      while (!TaskAlive.WaitOne(new TimeSpan(0, 0, _Settings.IntervalInSeconds)));

      ConfigLogger.Instance.LogWarning(LogCategory, "********* Task script " + this.MessageType.Name + " has been terminated");

      Program.ServerContext.LoggingQueue.Enqueue(
          ScriptLogMessageArgs.Create(ScriptLogSeverityEnum.Info, 
          $"TaskScriptContainer has terminated: {MessageType.Name}", this.MessageType.Name)
      );
    }
  }
}
