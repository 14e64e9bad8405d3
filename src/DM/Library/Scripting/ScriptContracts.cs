using System.Threading;
using DM.Library.Domain;
using DM.Library.Domain.Interfaces;

namespace DM.Library.Scripting
{
    /// <summary>An event script: runs on one message and returns its new status.</summary>
    public interface IEventScript
    {
        ScriptStatusEnum Execute(DispatchMessage message);
    }

    /// <summary>An endpoint script: answers a REST call with its result.</summary>
    public interface IEndpointScript
    {
        object Execute(string data, string userName);
    }

    /// <summary>A task script: one pass of a task; taskAlive is set when the task must stop.</summary>
    public interface ITaskScript
    {
        void Execute(EventWaitHandle taskAlive);
    }

    /// <summary>A messaging library the engine hands the host to. None ships with the service.</summary>
    public interface IQueueLibrary
    {
        void Initialize(IScriptingManagerHost host);
    }

    /// <summary>A script's text and language.</summary>
    public class Script
    {
        public ScriptLanguageEnum Language { get; set; }
        public string Text { get; set; }
    }
}
