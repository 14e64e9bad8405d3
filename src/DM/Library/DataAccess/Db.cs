using System;
using System.Collections.Generic;
using System.Configuration;
using Npgsql;

namespace DM.Library.DataAccess.Adapter
{
    /// <summary>Connections to the database of the connection string "DM", and commands with parameters.</summary>
    internal static class Db
    {
        public static NpgsqlConnection Open()
        {
            var connection = new NpgsqlConnection(ConfigurationManager.ConnectionStrings["DM"].ConnectionString);
            connection.Open();
            return connection;
        }

        /// <summary>A command with the parameters given as name, value, name, value, ...</summary>
        public static NpgsqlCommand Command(NpgsqlConnection connection, string sql, params object[] parameters)
        {
            var command = new NpgsqlCommand(sql, connection);
            for (int i = 0; i < parameters.Length; i += 2)
            {
                command.Parameters.AddWithValue((string)parameters[i], Value(parameters[i + 1]));
            }
            return command;
        }

        /// <summary>Runs a statement on a connection of its own and returns the count of rows it touched.</summary>
        public static int Execute(string sql, params object[] parameters)
        {
            using (var connection = Open())
            using (var command = Command(connection, sql, parameters))
            {
                return command.ExecuteNonQuery();
            }
        }

        /// <summary>Runs a query on a connection of its own and reads each row with read.</summary>
        public static List<T> Query<T>(string sql, Func<NpgsqlDataReader, T> read, params object[] parameters)
        {
            var result = new List<T>();
            using (var connection = Open())
            using (var command = Command(connection, sql, parameters))
            using (var reader = command.ExecuteReader())
            {
                while (reader.Read())
                    result.Add(read(reader));
            }
            return result;
        }

        /// <summary>timestamptz takes only UTC: local times are converted, unspecified ones are taken as UTC.</summary>
        public static DateTime Utc(DateTime time)
        {
            if (time.Kind == DateTimeKind.Local)
                return time.ToUniversalTime();
            return DateTime.SpecifyKind(time, DateTimeKind.Utc);
        }

        private static object Value(object value)
        {
            if (value == null)
                return DBNull.Value;
            if (value is DateTime)
                return Utc((DateTime)value);
            return value;
        }

        public static string String(NpgsqlDataReader reader, int i)
        {
            return reader.IsDBNull(i) ? null : reader.GetString(i);
        }

        public static DateTime? Time(NpgsqlDataReader reader, int i)
        {
            return reader.IsDBNull(i) ? (DateTime?)null : reader.GetDateTime(i);
        }
    }
}
