using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.Reflection;
using System.Threading;
using DM.Library.Collections.Threaded;
using DM.Library.Domain;

namespace DM.Library.Scripting
{
    /// <summary>Compiles the stored scripts and runs them. (Signatures only; being written.)</summary>
    public static class ScriptEngine
    {
        public static TDictionary<string, Assembly> Compiled = new TDictionary<string, Assembly>();
        public static TDictionary<string, Assembly> ReferencedAssemblieInstances = new TDictionary<string, Assembly>();
        public static TDictionary<string, IEventScript> EventScriptCache = new TDictionary<string, IEventScript>();
        public static TDictionary<string, ITaskScript> TaskScriptsCache = new TDictionary<string, ITaskScript>();
        public static TDictionary<string, IEndpointScript> EndpointScriptCache = new TDictionary<string, IEndpointScript>();

        public static IQueueLibrary QueueLibrary { get; set; }

        public static event EventHandler<ScriptLogMessageArgs> LogMessageEvent;

        public static void InitializeFromAppConfig() { throw new NotImplementedException(); }

        public static Script GetScript(DispatchMessageType type) { throw new NotImplementedException(); }

        public static List<CompilerError> Compile(string assemblyName, string source, bool includeDebugInformation, List<string> additionalReferences) { throw new NotImplementedException(); }

        public static List<CompilerError> CompileVB(string assemblyName, string source, bool includeDebugInformation) { throw new NotImplementedException(); }

        public static void Execute(DispatchMessageType type, DispatchMessage message, bool forceNewInstance = false) { throw new NotImplementedException(); }

        public static object ExecuteEndpoint(DispatchMessageType type, string data, string userName, bool forceNewInstance = false) { throw new NotImplementedException(); }

        public static void ExecuteTask(DispatchMessageType type, EventWaitHandle taskAlive, bool forceNewInstance = false) { throw new NotImplementedException(); }
    }
}
