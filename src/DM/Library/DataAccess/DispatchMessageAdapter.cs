using System;
using System.Collections.Generic;
using System.Linq;
using DM.Library.Domain;
using DM.Library.Domain.DispatchMessages;
using Npgsql;

namespace DM.Library.DataAccess.Adapter
{
    /// <summary>The rows of dispatch_message.</summary>
    public static class DispatchMessageAdapter
    {
        private const string Columns = "id, name, status, errors, data, source, arguments, user_defined_key, create_time, processed_time, do_not_process_until";

        /// <summary>
        /// After a stop: Processing goes back to NotProcessed, Executing to Aborted (or to NotProcessed
        /// when abortExecuting is false).
        /// </summary>
        public static void Recover(bool abortExecuting)
        {
            Db.Execute("UPDATE dispatch_message SET status = CASE WHEN status = @executing THEN @executingTo ELSE @notProcessed END WHERE status IN (@processing, @executing)",
                "executing", DispatchMessage.StatusExecuting,
                "executingTo", abortExecuting ? DispatchMessage.StatusAborted : DispatchMessage.StatusNotProcessed,
                "notProcessed", DispatchMessage.StatusNotProcessed,
                "processing", DispatchMessage.StatusProcessing);
        }

        public static void Save(DispatchMessage m)
        {
            Save(m, null);
        }

        /// <summary>
        /// Updates the row of m, or inserts one (and sets m.Id) when m has none. A given createTime
        /// is stored as the create time; a new row without one takes m.CreateTime, or now when unset.
        /// </summary>
        public static void Save(DispatchMessage m, DateTime? createTime)
        {
            using (var connection = Db.Open())
            {
                if (m.Id > 0)
                {
                    using (var command = Db.Command(connection,
                        "UPDATE dispatch_message SET name = @name, status = COALESCE(@status, status), errors = @errors, data = COALESCE(@data, ''), source = @source, " +
                        "arguments = @arguments, user_defined_key = @key, create_time = COALESCE(@createTime, create_time), processed_time = @processed, " +
                        "do_not_process_until = @until WHERE id = @id",
                        "id", m.Id, "name", m.Name, "status", m.Status, "errors", m.Errors, "data", m.Data, "source", m.Source,
                        "arguments", m.Arguments, "key", m.UserDefinedKey, "createTime", createTime, "processed", m.ProcessedTime,
                        "until", m.DoNotProcessUntil))
                    {
                        if (command.ExecuteNonQuery() > 0)
                        {
                            if (createTime.HasValue)
                                m.CreateTime = Db.Utc(createTime.Value);
                            return;
                        }
                    }
                }

                var create = createTime ?? (m.CreateTime == default(DateTime) ? DateTime.UtcNow : m.CreateTime);
                using (var command = Db.Command(connection,
                    "INSERT INTO dispatch_message (name, status, errors, data, source, arguments, user_defined_key, create_time, processed_time, do_not_process_until) " +
                    "VALUES (@name, COALESCE(@status, @notProcessed), @errors, COALESCE(@data, ''), @source, @arguments, @key, @createTime, @processed, @until) RETURNING id",
                    "name", m.Name, "status", m.Status, "notProcessed", DispatchMessage.StatusNotProcessed, "errors", m.Errors, "data", m.Data,
                    "source", m.Source, "arguments", m.Arguments, "key", m.UserDefinedKey, "createTime", create, "processed", m.ProcessedTime,
                    "until", m.DoNotProcessUntil))
                {
                    m.Id = (long)command.ExecuteScalar();
                    m.CreateTime = Db.Utc(create);
                }
            }
        }

        /// <summary>The message, or null when there is no row of that id.</summary>
        public static DispatchMessage Get(long id)
        {
            return Query("SELECT " + Columns + " FROM dispatch_message WHERE id = @id", "id", id).SingleOrDefault();
        }

        public static List<DispatchMessage> Get(long[] ids)
        {
            return Query("SELECT " + Columns + " FROM dispatch_message WHERE id = ANY(@ids) ORDER BY id", "ids", ids);
        }

        public static void Delete(long id)
        {
            Db.Execute("DELETE FROM dispatch_message WHERE id = @id", "id", id);
        }

        /// <summary>Deletes the messages created more than days ago; returns their count.</summary>
        public static int Purge(long days)
        {
            return Db.Execute("DELETE FROM dispatch_message WHERE create_time < @cutoff", "cutoff", DateTime.UtcNow.AddDays(-days));
        }

        /// <summary>
        /// Claims in one statement the due NotProcessed and Redo messages: marks them Processing and
        /// returns them, oldest first. Rows locked by another caller are skipped, so no message is
        /// returned twice.
        /// </summary>
        public static List<DispatchMessage> GetNewMessages(bool firstCheck)
        {
            var result = Query(
                "UPDATE dispatch_message SET status = @processing WHERE id IN (" +
                "SELECT id FROM dispatch_message WHERE status IN (@notProcessed, @redo) " +
                "AND (do_not_process_until IS NULL OR do_not_process_until <= now()) ORDER BY id FOR UPDATE SKIP LOCKED) " +
                "RETURNING " + Columns,
                "processing", DispatchMessage.StatusProcessing,
                "notProcessed", DispatchMessage.StatusNotProcessed,
                "redo", DispatchMessage.StatusRedo);
            return result.OrderBy(a => a.Id).ToList();
        }

        /// <summary>The messages of that name created since cutoffUtc, newest first.</summary>
        public static List<DispatchMessage> FindActiveMessages(string topic, DateTime cutoffUtc)
        {
            return Query("SELECT " + Columns + " FROM dispatch_message WHERE name = @name AND create_time >= @cutoff ORDER BY create_time DESC, id DESC",
                "name", topic, "cutoff", cutoffUtc);
        }

        /// <summary>The last max messages of that name, newest first.</summary>
        public static List<DispatchMessage> GetPreviousMessageTypes(string name, int max)
        {
            return Query("SELECT " + Columns + " FROM dispatch_message WHERE name = @name ORDER BY create_time DESC, id DESC LIMIT @max",
                "name", name, "max", max);
        }

        /// <summary>Cancels the not yet run messages of that user defined key; true when there were any.</summary>
        public static bool Cancel(string telegramNo)
        {
            return Db.Execute("UPDATE dispatch_message SET status = @cancelled WHERE user_defined_key = @key AND status IN (@notProcessed, @redo)",
                "cancelled", DispatchMessage.StatusCancelled, "key", telegramNo,
                "notProcessed", DispatchMessage.StatusNotProcessed, "redo", DispatchMessage.StatusRedo) > 0;
        }

        /// <summary>Sets the message NotProcessed again with its errors cleared; true when it exists.</summary>
        public static bool Resend(long id)
        {
            return Db.Execute("UPDATE dispatch_message SET status = @notProcessed, errors = NULL WHERE id = @id",
                "notProcessed", DispatchMessage.StatusNotProcessed, "id", id) > 0;
        }

        /// <summary>The messages matching every field given (Data as a substring), newest first, at most MaxRows (100 when 0).</summary>
        public static List<DispatchMessage> FindMessages(SearchArguments args)
        {
            var where = new List<string>();
            var parameters = new List<object>();
            Action<string, string, object> add = (condition, name, value) =>
            {
                where.Add(condition);
                parameters.Add(name);
                parameters.Add(value);
            };
            if (!string.IsNullOrEmpty(args.Name)) add("name = @name", "name", args.Name);
            if (!string.IsNullOrEmpty(args.Status)) add("status = @status", "status", args.Status);
            if (!string.IsNullOrEmpty(args.UserDefinedKey)) add("user_defined_key = @key", "key", args.UserDefinedKey);
            if (!string.IsNullOrEmpty(args.Source)) add("source = @source", "source", args.Source);
            if (!string.IsNullOrEmpty(args.Data)) add("strpos(data, @data) > 0", "data", args.Data);
            if (args.FromTime.HasValue) add("create_time >= @from", "from", args.FromTime.Value);
            if (args.ToTime.HasValue) add("create_time <= @to", "to", args.ToTime.Value);
            parameters.Add("max");
            parameters.Add(args.MaxRows > 0 ? args.MaxRows : 100);

            return Query("SELECT " + Columns + " FROM dispatch_message" + (where.Count > 0 ? " WHERE " + string.Join(" AND ", where) : "") +
                " ORDER BY create_time DESC, id DESC LIMIT @max", parameters.ToArray());
        }

        public static List<string> GetUniqueStatusList()
        {
            return Db.Query("SELECT DISTINCT status FROM dispatch_message ORDER BY status", reader => reader.GetString(0));
        }

        /// <summary>
        /// Sets msg.Status on the messages msg.Ids, noting the client in their errors. CompleteAck and
        /// FailedAck also go to the AckManager, which releases a queue waiting on the message.
        /// </summary>
        public static void SetMessageList(ResetMessageList msg, string clientAddress)
        {
            if (msg.Ids == null || msg.Ids.Count == 0)
                return;
            Db.Execute("UPDATE dispatch_message SET status = @status, errors = COALESCE(errors || E'\\n', '') || @note WHERE id = ANY(@ids)",
                "status", msg.Status, "note", "set by " + clientAddress, "ids", msg.Ids.ToArray());
            if (msg.Status == DispatchMessage.StatusCompleteAck || msg.Status == DispatchMessage.StatusFailedAck)
            {
                foreach (var id in msg.Ids)
                    AckManager.Set(id, msg.Status);
            }
        }

        /// <summary>The Cancelled messages of the named queue (arguments TargetQueueName) go back to NotProcessed.</summary>
        public static void ResetLocked(string queueName)
        {
            var ids = Query("SELECT " + Columns + " FROM dispatch_message WHERE status = @cancelled AND arguments IS NOT NULL",
                    "cancelled", DispatchMessage.StatusCancelled)
                .Where(a => a.GetArguments().TargetQueueName == queueName)
                .Select(a => a.Id).ToArray();
            if (ids.Length == 0)
                return;
            Db.Execute("UPDATE dispatch_message SET status = @notProcessed WHERE id = ANY(@ids) AND status = @cancelled",
                "notProcessed", DispatchMessage.StatusNotProcessed, "ids", ids, "cancelled", DispatchMessage.StatusCancelled);
        }

        private static List<DispatchMessage> Query(string sql, params object[] parameters)
        {
            return Db.Query(sql, reader => new DispatchMessage
            {
                Id = reader.GetInt64(0),
                Name = reader.GetString(1),
                Status = reader.GetString(2),
                Errors = Db.String(reader, 3),
                Data = reader.GetString(4),
                Source = Db.String(reader, 5),
                Arguments = Db.String(reader, 6),
                UserDefinedKey = Db.String(reader, 7),
                CreateTime = reader.GetDateTime(8),
                ProcessedTime = Db.Time(reader, 9),
                DoNotProcessUntil = Db.Time(reader, 10)
            }, parameters);
        }
    }
}
