/*
 * Runs SQL against PostgreSQL, and each call opens its own connection and closes it when done.
 * Execute returns the number of rows affected, while Query passes every row through a function the
 * caller gives and returns the results as a list.
 */
namespace DRAVILIN.Security
{
    using System;
    using System.Collections.Generic;
    using System.Configuration;
    using Npgsql;

    /// <summary>
    /// PostgreSQL access of the data layer, through the connection string named DRAVILIN in the configuration file.
    /// Values are bound in order as @p0, @p1, ...
    /// </summary>
    internal static class Database
    {
        /// <summary>
        /// Callers compare this count with 0 to learn whether any row matched.
        /// </summary>
        public static int Execute(string sql, params object[] values)
        {
            using (NpgsqlConnection connection = Open())
            using (NpgsqlCommand command = CreateCommand(connection, sql, values))
                return command.ExecuteNonQuery();
        }

        public static List<T> Query<T>(string sql, Func<NpgsqlDataReader, T> read, params object[] values)
        {
            List<T> rows = new List<T>();

            using (NpgsqlConnection connection = Open())
            using (NpgsqlCommand command = CreateCommand(connection, sql, values))
            using (NpgsqlDataReader reader = command.ExecuteReader())
            {
                // Every row is read into the list before the reader and connection close, so read
                // must not keep the reader. No rows gives an empty list, never null.
                while (reader.Read())
                    rows.Add(read(reader));
            }

            return rows;
        }

        private static NpgsqlConnection Open()
        {
            // If no connection string named DRAVILIN is configured, this throws
            // NullReferenceException.
            NpgsqlConnection connection = new NpgsqlConnection(ConfigurationManager.ConnectionStrings["DRAVILIN"].ConnectionString);
            connection.Open();
            return connection;
        }

        private static NpgsqlCommand CreateCommand(NpgsqlConnection connection, string sql, object[] values)
        {
            NpgsqlCommand command = new NpgsqlCommand(sql, connection);
            // Value i is bound to @pi. For example, values (5, null) bind @p0 = 5 and @p1 = SQL
            // NULL, because a null value is passed as DBNull.Value.
            for (int i = 0; i < values.Length; i++)
                command.Parameters.AddWithValue("p" + i, values[i] ?? DBNull.Value);
            return command;
        }
    }
}
