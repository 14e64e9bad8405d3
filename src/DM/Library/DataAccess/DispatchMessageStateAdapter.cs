/*
 * Keeps named items with string values in dispatch_message_state, with each call on its own Db
 * connection. AddState appends rows, so an item can hold many values, while Set swaps all rows of
 * an item for one inside a transaction. Find, Get and Delete match on item and value, and Purge
 * ages rows out by create_time.
 */
using System;
using System.Collections.Generic;
using DM.Library.Domain;

namespace DM.Library.DataAccess.Adapter
{
    /// <summary>Item/value pairs of dispatch_message_state.</summary>
    public static class DispatchMessageStateAdapter
    {
        public static void AddState(string item, string value)
        {
            Db.Execute("INSERT INTO dispatch_message_state (item, state_value) VALUES (@item, @value)", "item", item, "value", value);
        }

        /// <summary>The rows of item with that value; an empty value matches every row of item.</summary>
        public static List<StateEntry> Find(string item, string value)
        {
            // Null and empty are treated alike, so Find(item, null) returns the same list as
            // Get(item).
            if (string.IsNullOrEmpty(value))
                return Get(item);
            return Query("SELECT create_time, item, state_value FROM dispatch_message_state WHERE item = @item AND state_value = @value ORDER BY id",
                "item", item, "value", value);
        }

        /// <summary>Deletes the rows created more than days ago; returns their count.</summary>
        public static int Purge(long days)
        {
            return Db.Execute("DELETE FROM dispatch_message_state WHERE create_time < @cutoff", "cutoff", DateTime.UtcNow.AddDays(-days));
        }

        public static void Delete(string item, string value)
        {
            // Every row matching both fields goes, including duplicates that AddState added.
            Db.Execute("DELETE FROM dispatch_message_state WHERE item = @item AND state_value = @value", "item", item, "value", value);
        }

        public static List<StateEntry> Get(string item)
        {
            return Query("SELECT create_time, item, state_value FROM dispatch_message_state WHERE item = @item ORDER BY id", "item", item);
        }

        /// <summary>Makes value the one value of item.</summary>
        public static void Set(string item, string value)
        {
            // The delete and insert commit together. If the insert throws, the transaction is
            // disposed without Commit and the old rows stay.
            using (var connection = Db.Open())
            using (var transaction = connection.BeginTransaction())
            {
                using (var command = Db.Command(connection, "DELETE FROM dispatch_message_state WHERE item = @item", "item", item))
                    command.ExecuteNonQuery();
                using (var command = Db.Command(connection, "INSERT INTO dispatch_message_state (item, state_value) VALUES (@item, @value)", "item", item, "value", value))
                    command.ExecuteNonQuery();
                transaction.Commit();
            }
        }

        private static List<StateEntry> Query(string sql, params object[] parameters)
        {
            // A NULL state_value comes back as null; create_time and item are read as non-null.
            return Db.Query(sql, reader => new StateEntry { CreateTime = reader.GetDateTime(0), Item = reader.GetString(1), StateValue = Db.String(reader, 2) }, parameters);
        }
    }
}
