/*
 * Hosts the service process. It logs startup and refuses to run when a named sync event from
 * another copy already exists. It picks interactive or SCM mode by looking for a second named
 * event. It then builds the shared dispatch context and the message, task and data-source
 * processors, and runs the main window on this thread. When the window closes or startup throws,
 * it signals the worker threads, joins them and stops the task processor. The assembly-resolve
 * hook lets code load assemblies that the script engine holds in memory.
 */
using System;
using System.Windows.Forms;
using BitFactory.Logging;
using DM.Library.Domain.Configuration;
using System.IO;
using System.Threading;
using DM.Library;
using System.Reflection;
using System.Linq;
using System.Configuration;
using Newtonsoft.Json.Converters;
using DM.Library.Domain;
using Newtonsoft.Json;
using DM.Library.Collections.Threaded;
using System.Collections.Generic;
using System.Diagnostics;
using DM.Library.Scripting;

namespace DM.Service
{
  internal static class Program
  {
    public static long MBUsed { get; set; }
    const string LogCategory = "DM.Service.Program";

    internal static MessageEventProcessor MessageEventInstance;

    internal static ScriptingDataSourceProcessor ScriptingDataSourceInstance;

    internal static TaskScriptExecutionProcessor TaskProcessor;

    public static DispatchMessageContext ServerContext { get; set; }

    private static EventWaitHandle ServiceHandle { get; set; }

    /// <summary>
    /// Returns true in interactive mode, where no service event was found; under SCM it stays true
    /// while that event is unsignalled, checked with a 1 ms wait.
    /// </summary>
    public static bool IsServiceRunning()
    {
      if (ServiceHandle == null)
        return true;

      // being in the service, the singlemenu that runs this
      // is not able to create the thread
      return ServiceHandle.WaitOne(1) == false;
    }

    public static bool IsRunningAsService()
    {
      return ServiceHandle != null;
    }

    /// <summary>
    /// Collects assembly bytes keyed by file name. It reads every .dll in each folder of
    /// AssemblyReferenceFolders, then each existing file in AssemblyReferences, so an explicit
    /// reference replaces a folder entry with the same name. Both settings must be present and each
    /// folder must exist, or Split or Directory.GetFiles throws.
    /// </summary>
    public static Dictionary<string, byte[]> GetAssemblies()
    {
      var assemblies = new Dictionary<string, byte[]>();

      var dirs = ConfigurationManager.AppSettings["AssemblyReferenceFolders"].Split(',');

      foreach (var dir in dirs)
      {
        foreach (var f in Directory.GetFiles(dir, "*.dll"))
        {
          var fi = new FileInfo(f);

          assemblies[fi.Name] = File.ReadAllBytes(f);
        }
      }

      var fileNames = ConfigurationManager.AppSettings["AssemblyReferences"].Split(',');

      foreach (var f in fileNames)
      {
        if (File.Exists(f))
        {
          var fi = new FileInfo(f);

          assemblies[fi.Name] = File.ReadAllBytes(f);
        }
      }

      return assemblies;
    }

    public static string GetProductVersion()
    {
      var fvi = FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location);

      return $@"R{fvi.FileMajorPart}.{fvi.FileMinorPart}:{fvi.FileBuildPart}";
    }

    public static ServerDefinition GetRunningConfiguration()
    {
      return new AppConfigurationReader().GetFromExeConfig();
    }

    public static void StartAssemblyResolution()
    {
      AppDomain.CurrentDomain.AssemblyResolve += new ResolveEventHandler(CurrentDomain_AssemblyResolve);
    }

    [STAThread]
    static void Main()
    {
      StartApplication();
    }

    static void StartApplication()
    {
      ConfigLogger.Instance.LogInfo(LogCategory, "Application Startup");

      ConfigLogger.Instance.LogInfo(LogCategory, $@"Version: {GetProductVersion()}");

      try
      {
        ConfigLogger.Instance.LogInfo(LogCategory, "Working directory: " + AppDomain.CurrentDomain.BaseDirectory);

        // Any JsonConvert call made without its own settings writes enums by name instead of by
        // number.
        JsonConvert.DefaultSettings = () =>
        new JsonSerializerSettings
        {
          Converters =
          {
              new StringEnumConverter{ CamelCaseText = false }
          }
        };

        AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;

        // A null result means no other copy holds the event. Otherwise this copy returns before
        // any processor exists, and the shutdown steps below never run.
        if (SyncEventFactory2.OpenExisting("DM.Service.Mutex") != null)
        {
          ConfigLogger.Instance.LogInfo(LogCategory, "Process already running...");
          return;
        }
        else
        {
          SyncEventFactory2.OpenOrCreate("DM.Service.Mutex");
        }

        // Finding the event named by AppSyncName, or "DM.Service" when that setting is unset, is
        // what puts the process in SCM mode; IsServiceRunning and IsRunningAsService read this
        // handle.
        string appSyncName = ConfigurationManager.AppSettings["AppSyncName"];

        if (string.IsNullOrEmpty(appSyncName))
        {
          ConfigLogger.Instance.LogInfo(LogCategory, "Looking for DM.Service");

          ServiceHandle = SyncEventFactory2.OpenExisting("DM.Service");
        }
        else
        {
          ConfigLogger.Instance.LogInfo(LogCategory, "Looking for " + appSyncName);

          ServiceHandle = SyncEventFactory2.OpenExisting(appSyncName);
        }

        if (ServiceHandle == null)
          ConfigLogger.Instance.LogInfo(LogCategory, "Running interactive mode.");
        else
          ConfigLogger.Instance.LogInfo(LogCategory, "Running SCM mode.");



        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);

        FormMainWindow.Messages = new TQueue<DispatchMessage>();

        // Must exist before the data-source processor is built, because that constructor copies
        // Program.ServerContext into its static host.
        ServerContext = new DispatchMessageContext();


        MessageEventInstance = new MessageEventProcessor();

        TaskProcessor = new TaskScriptExecutionProcessor();

        ScriptingDataSourceInstance = new ScriptingDataSourceProcessor(ServerContext);

        DispatchManagementControlProcessor.StartListener();

        // Registered after the processors are constructed, so assembly loads during their
        // construction do not reach this hook.
        StartAssemblyResolution();

        // Blocks until the main window closes; the shutdown sequence below runs after that.
        Application.Run(new FormMainWindow());
      }
      catch (Exception ex)
      {
        ConfigLogger.Instance.LogCritical(LogCategory, ex);

        // A message box appears only in interactive mode.
        if (ServiceHandle == null)
          MessageBox.Show(ex.Message);
      }

      // This also runs after a startup failure, so a processor that was never made is skipped.
      ConfigLogger.Instance.LogInfo(LogCategory, "Notification to shutdown");

      // Both stop events are set before either thread is joined, so the two threads wind down
      // together instead of one after the other.
      MessageEventInstance?.ThreadRunning.Set();

      ScriptingDataSourceInstance?.ThreadRunning.Set();

      MessageEventInstance?.ThreadHandle.Join();

      ScriptingDataSourceInstance?.ThreadHandle.Join();

      TaskProcessor?.Stop();

      ConfigLogger.Instance.LogInfo(LogCategory, "Application shutdown");
    }

    /// <summary>
    /// Looks first for an already loaded assembly with exactly the requested full name, then for
    /// one the script engine holds under that name; returning null leaves the runtime to report the
    /// load failure.
    /// </summary>
    private static Assembly CurrentDomain_AssemblyResolve(object sender, ResolveEventArgs args)
    {
      ConfigLogger.Instance.LogDebug(LogCategory, $"AssemblyResolve: Name={args.Name} RequestingAssembly={args.RequestingAssembly}");

      var a = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a1 => a1.FullName == args.Name);

      if (a != null)
        return a;

      if (ScriptEngine.ReferencedAssemblieInstances.ContainsKey(args.Name))
      {
        return ScriptEngine.ReferencedAssemblieInstances[args.Name];
      }
      else
      {
        ConfigLogger.Instance.LogCritical(LogCategory, $"CurrentDomain AssemblyResolve Not Found: Name={args.Name} RequestingAssembly={args.RequestingAssembly}");
        return null;
      }
    }

    /// <summary>
    /// Only logs the exception; it does not keep the runtime from ending the process.
    /// </summary>
    private static void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
    {
      ConfigLogger.Instance.LogCritical(LogCategory, "Unhandled exception");
      ConfigLogger.Instance.LogCritical(LogCategory, (Exception)e.ExceptionObject);
    }
  }
}
