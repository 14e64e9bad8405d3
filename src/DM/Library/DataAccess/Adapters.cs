using System;
using System.Collections.Generic;
using DM.Library.Domain;
using DM.Library.Domain.DispatchMessages;

namespace DM.Library.DataAccess.Adapter
{
    // Signatures only; being written.
    public static class DispatchMessageAdapter
    {
        public static void Recover(bool abortExecuting) { throw new NotImplementedException(); }
        public static void Save(DispatchMessage m) { throw new NotImplementedException(); }
        public static void Save(DispatchMessage m, DateTime? createTime) { throw new NotImplementedException(); }
        public static DispatchMessage Get(long id) { throw new NotImplementedException(); }
        public static List<DispatchMessage> Get(long[] ids) { throw new NotImplementedException(); }
        public static void Delete(long id) { throw new NotImplementedException(); }
        public static int Purge(long days) { throw new NotImplementedException(); }
        public static List<DispatchMessage> GetNewMessages(bool firstCheck) { throw new NotImplementedException(); }
        public static List<DispatchMessage> FindActiveMessages(string topic, DateTime cutoffUtc) { throw new NotImplementedException(); }
        public static List<DispatchMessage> GetPreviousMessageTypes(string name, int max) { throw new NotImplementedException(); }
        public static bool Cancel(string telegramNo) { throw new NotImplementedException(); }
        public static bool Resend(long id) { throw new NotImplementedException(); }
        public static List<DispatchMessage> FindMessages(SearchArguments args) { throw new NotImplementedException(); }
        public static List<string> GetUniqueStatusList() { throw new NotImplementedException(); }
        public static void SetMessageList(ResetMessageList msg, string clientAddress) { throw new NotImplementedException(); }
        public static void ResetLocked(string queueName) { throw new NotImplementedException(); }
    }

    public static class DispatchMessageTypeAdapter
    {
        public static List<DispatchMessageType> GetRunningScripts() { throw new NotImplementedException(); }
        public static List<DispatchMessageType> GetDevelopmentScripts() { throw new NotImplementedException(); }
        public static void Save(DispatchMessageType t) { throw new NotImplementedException(); }
        public static void SaveNewScriptVersion(DispatchMessageScript s) { throw new NotImplementedException(); }
        public static void MakeProduction(DispatchMessageType t) { throw new NotImplementedException(); }
        public static void SetActive(long id, bool active) { throw new NotImplementedException(); }
    }

    public static class DispatchMessageStateAdapter
    {
        public static void AddState(string item, string value) { throw new NotImplementedException(); }
        public static List<StateEntry> Find(string item, string value) { throw new NotImplementedException(); }
        public static int Purge(long days) { throw new NotImplementedException(); }
        public static void Delete(string item, string value) { throw new NotImplementedException(); }
        public static List<StateEntry> Get(string item) { throw new NotImplementedException(); }
        public static void Set(string item, string value) { throw new NotImplementedException(); }
    }
}
