/*
 * Stores script definitions in dispatch_message_type, split by the is_production flag, and
 * versions of script text in dispatch_message_script. Save inserts a definition as development
 * when its name already has a production row. MakeProduction promotes a row by deleting the other
 * rows of its name. GetRunningScripts and GetDevelopmentScripts read the two sides back. Each call
 * opens its own connection through Db, and writes of more than one step run in a transaction.
 */
using System;
using System.Collections.Generic;
using DM.Library.Domain;

namespace DM.Library.DataAccess.Adapter
{
    /// <summary>
    /// The script types (dispatch_message_type) and their stored versions (dispatch_message_script).
    /// A name has one production row and at most one development row.
    /// </summary>
    public static class DispatchMessageTypeAdapter
    {
        /// <summary>
        /// Query reads these columns by position, 0 to 8, so their order must match the reader
        /// calls.
        /// </summary>
        private const string Columns = "id, name, message_type, script, version, configuration, active, is_sync_message, dispatch_message_script_id";

        public static List<DispatchMessageType> GetRunningScripts()
        {
            return Query(true);
        }

        public static List<DispatchMessageType> GetDevelopmentScripts()
        {
            return Query(false);
        }

        /// <summary>
        /// Updates row t.Id, or inserts one when t.Id is 0 (and sets t.Id). A new row is the
        /// production row when its name has no row yet; otherwise it is the development row of its
        /// name and replaces an earlier development row.
        /// </summary>
        public static void Save(DispatchMessageType t)
        {
            // A nonzero Id updates in place and leaves is_production as it is, so a saved
            // development row stays development.
            if (t.Id != 0)
            {
                Db.Execute("UPDATE dispatch_message_type SET name = @name, message_type = @type, script = @script, version = @version, " +
                    "configuration = @configuration, active = @active, is_sync_message = @sync, dispatch_message_script_id = @scriptId WHERE id = @id",
                    Parameters(t, "id", t.Id));
                return;
            }

            using (var connection = Db.Open())
            using (var transaction = connection.BeginTransaction())
            {
                // This runs before the insert so that NOT EXISTS below sees only a production row.
                // If the name has a production row, the old development row goes and the new row
                // is development. If the name had only a development row, or none, the new row
                // becomes production.
                using (var command = Db.Command(connection, "DELETE FROM dispatch_message_type WHERE name = @name AND NOT is_production", "name", t.Name))
                    command.ExecuteNonQuery();
                using (var command = Db.Command(connection,
                    "INSERT INTO dispatch_message_type (name, message_type, script, version, configuration, active, is_sync_message, dispatch_message_script_id, is_production) " +
                    "VALUES (@name, @type, @script, @version, @configuration, @active, @sync, @scriptId, " +
                    "NOT EXISTS (SELECT 1 FROM dispatch_message_type WHERE name = @name)) RETURNING id",
                    Parameters(t)))
                {
                    // The unboxing cast to long expects RETURNING id to yield a bigint.
                    t.Id = (long)command.ExecuteScalar();
                }
                transaction.Commit();
            }
        }

        /// <summary>Stores a version of a script's text and sets s.Id.</summary>
        public static void SaveNewScriptVersion(DispatchMessageScript s)
        {
            // s keeps the filled-in time, so after the call it holds the stored create time.
            if (s.CreateTime == default(DateTime))
                s.CreateTime = DateTime.UtcNow;
            using (var connection = Db.Open())
            using (var command = Db.Command(connection,
                "INSERT INTO dispatch_message_script (dispatch_message_type_id, script, version, is_active, create_time) " +
                "VALUES (@typeId, @script, @version, @active, @createTime) RETURNING id",
                "typeId", s.DispatchMessageTypeId, "script", s.Script ?? "", "version", s.Version, "active", s.IsActive, "createTime", s.CreateTime))
            {
                s.Id = (long)command.ExecuteScalar();
            }
        }

        /// <summary>Makes row t.Id the production row of its name; the other rows of that name are deleted.</summary>
        public static void MakeProduction(DispatchMessageType t)
        {
            using (var connection = Db.Open())
            using (var transaction = connection.BeginTransaction())
            {
                // The subquery finds the name of row t.Id. If there is no such row it yields NULL,
                // name = NULL matches nothing, and nothing is deleted.
                using (var command = Db.Command(connection,
                    "DELETE FROM dispatch_message_type WHERE id <> @id AND name = (SELECT name FROM dispatch_message_type WHERE id = @id)", "id", t.Id))
                    command.ExecuteNonQuery();
                // This runs after the delete in the same transaction, so an existing row ends as
                // the only row of its name and is production.
                using (var command = Db.Command(connection, "UPDATE dispatch_message_type SET is_production = TRUE WHERE id = @id", "id", t.Id))
                    command.ExecuteNonQuery();
                transaction.Commit();
            }
        }

        public static void SetActive(long id, bool active)
        {
            // active is stored as 1 or 0, the integer form that Query reads back with GetInt32.
            Db.Execute("UPDATE dispatch_message_type SET active = @active WHERE id = @id", "active", active ? 1 : 0, "id", id);
        }

        private static object[] Parameters(DispatchMessageType t, params object[] more)
        {
            // These are the name, value pairs shared by insert and update for Db.Command. A null
            // Script becomes an empty string and a null Configuration becomes {}.
            var parameters = new List<object>
            {
                "name", t.Name, "type", t.MessageType, "script", t.Script ?? "", "version", t.Version,
                "configuration", t.Configuration ?? "{}", "active", t.Active, "sync", t.IsSyncMessage, "scriptId", t.DispatchMessageScriptId
            };
            // Extra pairs, such as the id of an update, follow the common ones.
            parameters.AddRange(more);
            return parameters.ToArray();
        }

        private static List<DispatchMessageType> Query(bool production)
        {
            // A NULL dispatch_message_script_id comes back as 0. The other columns are read as
            // non-null, with the flags read as Int32.
            return Db.Query("SELECT " + Columns + " FROM dispatch_message_type WHERE is_production = @production ORDER BY id", reader => new DispatchMessageType
            {
                Id = reader.GetInt64(0),
                Name = reader.GetString(1),
                MessageType = reader.GetString(2),
                Script = reader.GetString(3),
                Version = reader.GetInt32(4),
                Configuration = reader.GetString(5),
                Active = reader.GetInt32(6),
                IsSyncMessage = reader.GetInt32(7),
                DispatchMessageScriptId = reader.IsDBNull(8) ? 0 : reader.GetInt64(8)
            }, "production", production);
        }
    }
}
