using System.Configuration;
using Npgsql;
using Xunit;

// The tests share the database, the processors' statics and the script engine: one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DM.Service.Tests
{
    /// <summary>The tests' database (dm_test, see the csproj), emptied before a test that needs it clean.</summary>
    public static class TestDatabase
    {
        public static string ConnectionString
        {
            get { return ConfigurationManager.ConnectionStrings["DM"].ConnectionString; }
        }

        public static void Clear()
        {
            Execute("TRUNCATE dispatch_message, dispatch_message_type, dispatch_message_script, dispatch_message_state RESTART IDENTITY");
        }

        /// <summary>Runs the SQL with the values as parameters @p0, @p1, ...; returns the first cell.</summary>
        public static object Execute(string sql, params object[] values)
        {
            using (var connection = new NpgsqlConnection(ConnectionString))
            {
                connection.Open();
                using (var command = new NpgsqlCommand(sql, connection))
                {
                    for (int i = 0; i < values.Length; i++)
                        command.Parameters.AddWithValue("p" + i, values[i] ?? (object)System.DBNull.Value);
                    return command.ExecuteScalar();
                }
            }
        }
    }
}
