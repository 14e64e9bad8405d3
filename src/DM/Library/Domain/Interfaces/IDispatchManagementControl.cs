/*
 * Declares the WCF REST routes of the management service. WebGet operations answer GET, and
 * WebInvoke operations answer the method they name. Path variables must be strings, so ids and
 * dates arrive as text. Query variables bind by the name inside the braces and not by the query
 * key: in messages/active?topic={topic}&cutoff={cutoffDate}, the key cutoff fills the parameter
 * cutoffDate.
 */
using System.Collections.Generic;
using System.IO;
using System.ServiceModel;
using System.ServiceModel.Web;
using DM.Library.Domain.DispatchMessages;

namespace DM.Library.Domain.Interfaces
{
    /// <summary>The REST management API. Object bodies are wrapped by parameter name; Stream bodies are plain text.</summary>
    [ServiceContract]
    public interface IDispatchManagementControl
    {
        /// <summary>
        /// Takes no body and returns nothing.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "POST", UriTemplate = "compile")]
        void Compile();

        [OperationContract]
        [WebGet(UriTemplate = "configuration")]
        object GetConfiguration();

        /// <summary>
        /// The route supplies the name, and the body wraps the script as {"theScript": {...}}.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "POST", UriTemplate = "scripts/{name}/compile2", BodyStyle = WebMessageBodyStyle.WrappedRequest)]
        object CompileScript2(string name, DispatchMessageType theScript);

        [OperationContract]
        [WebInvoke(Method = "POST", UriTemplate = "scripts/{name}/reload")]
        object ReloadScript(string name);

        /// <summary>
        /// Bare style hands the whole request body to the method as one unread stream.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "POST", UriTemplate = "scripts/{name}/compile", BodyStyle = WebMessageBodyStyle.Bare)]
        object CompileScript(string name, Stream streamdata);

        /// <summary>
        /// When kind is absent from the query it binds as null.
        /// </summary>
        [OperationContract]
        [WebGet(UriTemplate = "scripts?kind={kind}")]
        List<DispatchMessageType> ProductionScripts(string kind);

        [OperationContract]
        [WebGet(UriTemplate = "messages/active?topic={topic}&cutoff={cutoffDate}")]
        List<DispatchMessage> FindActive(string topic, string cutoffDate);

        [OperationContract]
        [WebGet(UriTemplate = "messages/history/{name}")]
        List<DispatchMessage> GetMessageHistory(string name);

        /// <summary>
        /// The id arrives as text because UriTemplate path variables must be strings.
        /// </summary>
        [OperationContract]
        [WebGet(UriTemplate = "messages/{id}")]
        DispatchMessage GetMessage(string id);

        [OperationContract]
        [WebInvoke(Method = "POST", UriTemplate = "queues/cancel", BodyStyle = WebMessageBodyStyle.WrappedRequest)]
        bool CancelQueue(CancelQueueMessage msg);

        [OperationContract]
        [WebInvoke(Method = "POST", UriTemplate = "messages/cancel", BodyStyle = WebMessageBodyStyle.WrappedRequest)]
        bool CancelMessage(CancelMessage msg);

        /// <summary>
        /// The explicit Name is required: WCF operation names must be unique in a contract, and
        /// this overload would otherwise share the name CancelMessage.
        /// </summary>
        [OperationContract(Name = "CancelTelegram")]
        [WebInvoke(Method = "POST", UriTemplate = "messages/cancel/{telegramNo}")]
        bool CancelMessage(string telegramNo);

        /// <summary>
        /// A query variable can be typed, so id is converted to long. Text that is not a number
        /// fails before the method runs.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "POST", UriTemplate = "messages/resend?id={id}")]
        bool ResendMessage(long id);

        /// <summary>
        /// The body is {"args": {...}}.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "POST", UriTemplate = "messages/find", BodyStyle = WebMessageBodyStyle.WrappedRequest)]
        List<DispatchMessage> FindMessages(SearchArguments args);

        [OperationContract]
        [WebGet(UriTemplate = "summary")]
        ServiceStatus GetSummary();

        [OperationContract]
        [WebGet(UriTemplate = "scripts/id/{id}")]
        DispatchMessageType GetScript(string id);

        [OperationContract]
        [WebGet(UriTemplate = "definitions")]
        ScriptDefinitions GetScriptDefinitions();

        [OperationContract]
        [WebGet(UriTemplate = "datasources")]
        List<DataSourceState> GetAllDatasources();

        [OperationContract]
        [WebGet(UriTemplate = "stats")]
        List<ScriptStatistic> GetAllStats();

        [OperationContract]
        [WebGet(UriTemplate = "stats/{name}")]
        ScriptStatistic GetStats(string name);

        [OperationContract]
        [WebInvoke(Method = "POST", UriTemplate = "messages/state", BodyStyle = WebMessageBodyStyle.WrappedRequest)]
        void SetMessageListState(ResetMessageList msg);

        [OperationContract]
        [WebInvoke(Method = "POST", UriTemplate = "messages/create", BodyStyle = WebMessageBodyStyle.WrappedRequest)]
        void CreateMessage(ExecuteScriptMessage msg);

        /// <summary>
        /// The "*" template matches every path, so any OPTIONS request is routed here.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "OPTIONS", UriTemplate = "*")]
        void Options();

        /// <summary>
        /// Severity and category arrive as raw query text.
        /// </summary>
        [OperationContract]
        [WebGet(UriTemplate = "logs?severity={severityLevel}&category={category}")]
        List<ScriptLogMessage> GetLogMessages(string severityLevel, string category);

        [OperationContract]
        [WebInvoke(Method = "POST", UriTemplate = "queues/clearlock", BodyStyle = WebMessageBodyStyle.WrappedRequest)]
        void ClearQueueLock(ClearQueueLockMessage msg);

        [OperationContract]
        [WebGet(UriTemplate = "queues/expired")]
        object GetExpiredQueues();

        [OperationContract]
        [WebGet(UriTemplate = "queues")]
        object GetQueues();

        [OperationContract]
        [WebGet(UriTemplate = "states?name={searchname}&value={searchvalue}")]
        List<StateEntry> FindStates(string searchname, string searchvalue);

        /// <summary>
        /// cmd and scriptName both come from the path, and the reply is the script's statistic.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "POST", UriTemplate = "action/{cmd}/{scriptName}")]
        ScriptStatistic ExecuteScriptAction(string cmd, string scriptName);

        [OperationContract]
        [WebGet(UriTemplate = "user")]
        object UserInfo();

        /// <summary>
        /// The name selects the endpoint script, and the body is passed unread.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "POST", UriTemplate = "endpoint/auth/{name}", BodyStyle = WebMessageBodyStyle.Bare)]
        object ExecutePOSTEndPointAuth(string name, Stream streamdata);

        /// <summary>
        /// ctx is the only input besides the name.
        /// </summary>
        [OperationContract]
        [WebGet(UriTemplate = "endpoint/get/{name}?ctx={context}")]
        object ExecuteGETEndPoint(string name, string context);

        [OperationContract]
        [WebInvoke(Method = "POST", UriTemplate = "endpoint/script/{name}", BodyStyle = WebMessageBodyStyle.Bare)]
        object ExecutePOSTScript(string name, Stream streamdata);

        [OperationContract]
        [WebInvoke(Method = "POST", UriTemplate = "endpoint/post/{name}", BodyStyle = WebMessageBodyStyle.Bare)]
        object ExecutePOSTEndPoint(string name, Stream streamdata);

        /// <summary>
        /// POST with the item and value in the query and no body.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "POST", UriTemplate = "states/delete?item={itemKey}&value={value}")]
        void StateDelete(string itemKey, string value);

        /// <summary>
        /// Same query form as states/delete, but it returns the resulting entry.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "POST", UriTemplate = "states/set?item={itemKey}&value={value}")]
        StateEntry StateGetOrSet(string itemKey, string value);

        [OperationContract]
        [WebGet(UriTemplate = "notification")]
        NotificationConfigEx GetNotification();

        /// <summary>
        /// Wrapped as {"msg": {...}}, and the updated settings come back.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "POST", UriTemplate = "notification", BodyStyle = WebMessageBodyStyle.WrappedRequest)]
        NotificationConfigEx SetNotification(NotificationConfigEx msg);
    }
}
