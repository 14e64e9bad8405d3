/*
 * Defines two contracts. IScriptingManagerHost lists what the service offers scripts and data
 * sources: the shared context, mail and SMS, running or queueing scripts, logging, transaction
 * entries and statistics. IScriptingDataSource is what each plug-in implements; Initialize hands
 * it the host, Start and Stop control it, and GetState reports on it.
 */
using System.Collections.Generic;
using DM.Library.Collections.Threaded;

namespace DM.Library.Domain.Interfaces
{
    /// <summary>What scripts and data sources call on the service that hosts them.</summary>
    public interface IScriptingManagerHost
    {
        /// <summary>
        /// The queues and statistics that the window and the processors read.
        /// </summary>
        DispatchMessageContext ServerContext { get; set; }
        IEmailService EMailService { get; set; }
        NotificationConfig SmsService { get; set; }
        bool ScriptExists(string name);
        /// <summary>
        /// Arguments are dynamic, so their shape is fixed by the called script only.
        /// </summary>
        object ExecuteScript(string name, string context, dynamic arguments);
        void SendMessage(string source, string name, string message, string args = "");
        void CreateMessage(string source, string name, string message, string args = "");
        void LogMessage(ScriptLogMessageArgs msg);
        void CreateTransactionEntry(TransactionEntry entry);
        void DeleteInformationStats(string key);
        void SetInformationStatistics(string key, object stats);
        List<object> GetAllInformationStatistics();
        TList<DataSourceState> GetDataSourceStates();
        bool SendEmail(FailureEvent args);
        void SendSMS(FailureEvent fe);
        bool IsSystemReady();
    }

    /// <summary>A data-source plug-in, named in the exe's config and loaded at startup.</summary>
    public interface IScriptingDataSource
    {
        /// <summary>
        /// The host object a data source receives here is its only route back into the service.
        /// </summary>
        void Initialize(IScriptingManagerHost host);
        void Start();
        void Stop();
        DataSourceState GetState();
    }
}
