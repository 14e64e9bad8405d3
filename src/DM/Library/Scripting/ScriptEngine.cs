/*
 * Compiles scripts and runs them, with all state held in static members shared by every caller.
 * InitializeFromAppConfig fills the configured references that each later compile includes.
 * Compile and CompileVB each pass their errors to Store, which saves a successful assembly under
 * its name and evicts the cached instances of that name. Execute, ExecuteEndpoint and ExecuteTask
 * get an instance through GetInstance, which finds the class with GetScriptClass, so running a
 * script that has not been compiled throws. Each run goes through Run, which serializes the kinds
 * whose names end in Singlton.
 */
using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using DM.Library.Collections.Threaded;
using DM.Library.Domain;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.VisualBasic;
using Microsoft.CSharp;

namespace DM.Library.Scripting
{
    /// <summary>
    /// Compiles the stored scripts (C# through CodeDom, VB through Roslyn) and runs them. The
    /// compiled assembly of a script is kept under its name; the instance made from it is kept in
    /// the cache of its kind until the next compile of that name.
    /// </summary>
    public static class ScriptEngine
    {
        /// <summary>
        /// The category attached to every log entry this class writes.
        /// </summary>
        private const string LogCategory = "ScriptEngine";

        // The framework assemblies every script is compiled against; they sit beside mscorlib.
        private static readonly string[] FrameworkReferences =
        {
            "mscorlib.dll", "System.dll", "System.Core.dll", "System.Data.dll", "System.Xml.dll", "System.Xml.Linq.dll",
            "System.Configuration.dll", "Microsoft.CSharp.dll", "Microsoft.VisualBasic.dll"
        };

        /// <summary>
        /// Empty until InitializeFromAppConfig replaces the whole list. A compile before that sees
        /// only the framework assemblies and this library.
        /// </summary>
        private static List<string> _configuredReferences = new List<string>();
        /// <summary>
        /// Holds one lock object per script name, added on the first run of a Singlton kind and
        /// never removed.
        /// </summary>
        private static readonly Dictionary<string, object> _runLocks = new Dictionary<string, object>();

        /// <summary>
        /// The key is AssemblyName, which is the script Name. A recompile replaces the entry.
        /// </summary>
        public static TDictionary<string, Assembly> Compiled = new TDictionary<string, Assembly>();
        /// <summary>
        /// The key is the assembly full name, so loading a second file with the same identity
        /// overwrites the first entry.
        /// </summary>
        public static TDictionary<string, Assembly> ReferencedAssemblieInstances = new TDictionary<string, Assembly>();
        /// <summary>
        /// All three instance caches are keyed by script Name. Calls that do not force a new
        /// instance share one object, so any fields a script keeps persist from one run to the
        /// next.
        /// </summary>
        public static TDictionary<string, IEventScript> EventScriptCache = new TDictionary<string, IEventScript>();
        public static TDictionary<string, ITaskScript> TaskScriptsCache = new TDictionary<string, ITaskScript>();
        public static TDictionary<string, IEndpointScript> EndpointScriptCache = new TDictionary<string, IEndpointScript>();

        public static IQueueLibrary QueueLibrary { get; set; }

        /// <summary>
        /// Raised with a null sender. Without subscribers, log entries are dropped.
        /// </summary>
        public static event EventHandler<ScriptLogMessageArgs> LogMessageEvent;

        /// <summary>
        /// Reads AssemblyReferenceFolders (every *.dll in each folder) and AssemblyReferences
        /// (files that exist), paths relative to the current directory, and loads them.
        /// </summary>
        public static void InitializeFromAppConfig()
        {
            var files = new List<string>();
            // The setting "libs, ext" yields the folders libs and ext.
            foreach (var dir in Split(ConfigurationManager.AppSettings["AssemblyReferenceFolders"]))
            {
                // A folder that does not exist is skipped without a log entry.
                if (Directory.Exists(dir))
                    files.AddRange(Directory.GetFiles(dir, "*.dll"));
            }
            files.AddRange(Split(ConfigurationManager.AppSettings["AssemblyReferences"]).Where(File.Exists));

            // Where calls LoadReference, so filtering also loads each file. A file that is not an
            // assembly is logged as a warning and left out.
            _configuredReferences = files.Select(Path.GetFullPath).Where(LoadReference).ToList();
        }

        public static Script GetScript(DispatchMessageType type)
        {
            // A missing Language member reads as null. The match is exact, so only "VB" selects
            // VB, and "vb" or anything else selects C#.
            string language = (string)type.GetConfiguration().Language;
            return new Script
            {
                Text = type.Script,
                Language = language == "VB" ? ScriptLanguageEnum.VB : ScriptLanguageEnum.CSharp
            };
        }

        /// <summary>
        /// Only errors are returned, and warnings are dropped. An empty list means the assembly was
        /// stored.
        /// </summary>
        public static List<CompilerError> Compile(string assemblyName, string source, bool includeDebugInformation, List<string> additionalReferences)
        {
            Log(ScriptLogSeverityEnum.Information, "Compiling C# script: " + assemblyName);
            // Generated in memory, so no file is written.
            var parameters = new CompilerParameters
            {
                GenerateInMemory = true,
                GenerateExecutable = false,
                IncludeDebugInformation = includeDebugInformation
            };
            parameters.ReferencedAssemblies.AddRange(GetReferences().ToArray());
            // A null list counts as no additional references.
            foreach (var reference in additionalReferences ?? new List<string>())
            {
                // A path that exists is loaded for the resolver; a bare name is left to the compiler.
                if (File.Exists(reference) && LoadReference(Path.GetFullPath(reference)))
                    parameters.ReferencedAssemblies.Add(Path.GetFullPath(reference));
                else
                    parameters.ReferencedAssemblies.Add(reference);
            }

            CompilerResults results;
            using (var provider = new CSharpCodeProvider())
            {
                results = provider.CompileAssemblyFromSource(parameters, source);
            }

            var errors = results.Errors.Cast<CompilerError>().Where(e => !e.IsWarning).ToList();
            // The lambda lets Store read CompiledAssembly only when the error list is empty.
            return Store(assemblyName, errors, () => results.CompiledAssembly);
        }

        public static List<CompilerError> CompileVB(string assemblyName, string source, bool includeDebugInformation)
        {
            Log(ScriptLogSeverityEnum.Information, "Compiling VB script: " + assemblyName);
            // Uses the same reference list as C#, but there is no way to pass additional
            // references.
            var compilation = VisualBasicCompilation.Create(
                assemblyName,
                new[] { VisualBasicSyntaxTree.ParseText(source) },
                GetReferences().Select(r => MetadataReference.CreateFromFile(r)),
                new VisualBasicCompilationOptions(
                    OutputKind.DynamicallyLinkedLibrary,
                    optimizationLevel: includeDebugInformation ? OptimizationLevel.Debug : OptimizationLevel.Release));

            using (var image = new MemoryStream())
            {
                var result = compilation.Emit(image);
                var errors = result.Diagnostics
                    .Where(d => d.Severity == DiagnosticSeverity.Error)
                    .Select(d =>
                    {
                        var position = d.Location.GetLineSpan().StartLinePosition;
                        return new CompilerError("", position.Line + 1, position.Character + 1, d.Id, d.GetMessage());
                    })
                    .ToList();
                // A failed emit with no error diagnostics still gets an error, so Store never
                // loads an incomplete image.
                if (!result.Success && errors.Count == 0)
                    errors.Add(new CompilerError("", 0, 0, "", "VB compile failed"));
                // Store runs inside the using block, so the stream is still open when ToArray
                // copies it.
                return Store(assemblyName, errors, () => Assembly.Load(image.ToArray()));
            }
        }

        /// <summary>
        /// Runs the event script of the type on the message and sets its Status. A type whose class
        /// is an endpoint script runs with the message's Data instead and leaves it Complete.
        /// </summary>
        public static void Execute(DispatchMessageType type, DispatchMessage message, bool forceNewInstance = false)
        {
            // The class check is made only when no event instance is cached or a new one is
            // forced. A class that implements both interfaces therefore runs as an endpoint here.
            if ((forceNewInstance || !EventScriptCache.ContainsKey(type.Name))
                && typeof(IEndpointScript).IsAssignableFrom(GetScriptClass(type)))
            {
                // The endpoint's result is discarded. The user name passed is the account the
                // process runs under.
                ExecuteEndpoint(type, message.Data, Environment.UserName, forceNewInstance);
                message.Status = DispatchMessage.StatusComplete;
                return;
            }

            var script = GetInstance(EventScriptCache, type, forceNewInstance);
            // The enum name becomes the status: ScriptStatusEnum.Redo gives "Redo". If the script
            // throws, Status is left unchanged and the exception propagates.
            message.Status = Run(type, () => script.Execute(message)).ToString();
        }

        public static object ExecuteEndpoint(DispatchMessageType type, string data, string userName, bool forceNewInstance = false)
        {
            var script = GetInstance(EndpointScriptCache, type, forceNewInstance);
            return Run(type, () => script.Execute(data, userName));
        }

        public static void ExecuteTask(DispatchMessageType type, EventWaitHandle taskAlive, bool forceNewInstance = false)
        {
            var script = GetInstance(TaskScriptsCache, type, forceNewInstance);
            // The void call is wrapped in a Func that returns true so it fits Run's generic
            // signature.
            Run(type, () => { script.Execute(taskAlive); return true; });
        }

        private static IEnumerable<string> Split(string setting)
        {
            // Splits on commas only, trims each part, and drops empty parts.
            return (setting ?? "").Split(',').Select(s => s.Trim()).Where(s => s.Length > 0);
        }

        /// <summary>Loads a reference DLL for the resolver; false (and logged) when it is no assembly.</summary>
        private static bool LoadReference(string path)
        {
            try
            {
                var assembly = Assembly.LoadFrom(path);
                ReferencedAssemblieInstances[assembly.FullName] = assembly;
                return true;
            }
            catch (Exception ex)
            {
                Log(ScriptLogSeverityEnum.Warning, string.Format("Reference {0} not loaded: {1}", path, ex.Message));
                return false;
            }
        }

        private static List<string> GetReferences()
        {
            // The framework folder is taken from the location of the assembly that defines object.
            var frameworkDir = Path.GetDirectoryName(typeof(object).Assembly.Location);
            var references = FrameworkReferences.Select(f => Path.Combine(frameworkDir, f)).Where(File.Exists).ToList();
            // References this library so scripts can implement the script interfaces.
            references.Add(typeof(ScriptEngine).Assembly.Location);
            // Configured files come last, so the grouping below keeps the framework copy of any
            // duplicated name, for example System.Data.dll.
            references.AddRange(_configuredReferences);
            // One file per assembly name: a configured copy of a library already referenced is skipped.
            return references.GroupBy(Path.GetFileName, StringComparer.OrdinalIgnoreCase).Select(g => g.First()).ToList();
        }

        private static List<CompilerError> Store(string assemblyName, List<CompilerError> errors, Func<Assembly> load)
        {
            // On errors nothing is replaced, so the previous assembly and its cached instances
            // stay in use.
            if (errors.Count > 0)
            {
                foreach (var error in errors)
                    Log(ScriptLogSeverityEnum.Error, string.Format("{0}: {1} {2} at {3},{4}", assemblyName, error.ErrorNumber, error.ErrorText, error.Line, error.Column));
                return errors;
            }

            Compiled[assemblyName] = load();
            // Evicting the instances after the replacement makes the next run build its object
            // from the new assembly.
            EventScriptCache.Remove(assemblyName);
            EndpointScriptCache.Remove(assemblyName);
            TaskScriptsCache.Remove(assemblyName);
            Log(ScriptLogSeverityEnum.Information, "Compiled script: " + assemblyName);
            return errors;
        }

        private static Type GetScriptClass(DispatchMessageType type)
        {
            if (!Compiled.ContainsKey(type.AssemblyName))
                throw new ApplicationException(string.Format("Script {0} is not compiled", type.Name));

            // When several classes qualify, the first exported one is used.
            var scriptClass = Compiled[type.AssemblyName].GetExportedTypes().FirstOrDefault(t => t.IsClass && !t.IsAbstract &&
                (typeof(IEventScript).IsAssignableFrom(t) || typeof(IEndpointScript).IsAssignableFrom(t) || typeof(ITaskScript).IsAssignableFrom(t)));
            if (scriptClass == null)
                throw new ApplicationException(string.Format("Script {0} has no public class implementing IEventScript, IEndpointScript or ITaskScript", type.Name));
            return scriptClass;
        }

        private static T GetInstance<T>(TDictionary<string, T> cache, DispatchMessageType type, bool forceNewInstance) where T : class
        {
            // Locking the cache serializes instance creation for that kind. A forced call replaces
            // the cached entry.
            lock (cache)
            {
                if (!forceNewInstance && cache.ContainsKey(type.Name))
                    return cache[type.Name];

                var scriptClass = GetScriptClass(type);
                // The class needs a public parameterless constructor. A class of another script
                // kind gives null through as, which leads to the exception below.
                var script = Activator.CreateInstance(scriptClass) as T;
                if (script == null)
                    throw new ApplicationException(string.Format("Script {0} ({1}) is no {2}", type.Name, scriptClass.FullName, typeof(T).Name));
                cache[type.Name] = script;
                return script;
            }
        }

        /// <summary>Runs the call; the *Singlton kinds hold a lock per name so two runs never overlap.</summary>
        private static TResult Run<TResult>(DispatchMessageType type, Func<TResult> call)
        {
            // Only EventSinglton, TaskSinglton and EndpointSinglton end in Singlton. All other
            // kinds may run at the same time.
            if (type.MessageType == null || !type.MessageType.EndsWith("Singlton"))
                return call();

            object runLock;
            // The dictionary lock covers only the lookup and the insert, so scripts with different
            // names never wait for each other.
            lock (_runLocks)
            {
                if (!_runLocks.TryGetValue(type.Name, out runLock))
                    _runLocks[type.Name] = runLock = new object();
            }
            // A second run of the same name waits here until the first one finishes.
            lock (runLock)
            {
                return call();
            }
        }

        private static void Log(ScriptLogSeverityEnum level, string message)
        {
            LogMessageEvent?.Invoke(null, ScriptLogMessageArgs.Create(level, message, LogCategory));
        }
    }
}
