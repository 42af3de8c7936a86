/*
 * Thin helper over Npgsql for the data classes. Execute returns the affected row count. Query maps
 * every row through the caller's delegate into a list, and QueryOne takes the first entry of that
 * list. Time turns a nullable timestamp column into a DateTime?.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Linq;
using Npgsql;

namespace DAL.Workflows
{
    /// <summary>
    /// Runs SQL against the database that the caller's connection string "Workflows" names; the
    /// values go in as parameters @p0, @p1, ... Each call opens its own connection, which enlists
    /// in the ambient transaction.
    /// </summary>
    internal static class Database
    {
        private static NpgsqlCommand Command(NpgsqlConnection connection, string sql, object[] values)
        {
            NpgsqlCommand command = new NpgsqlCommand(sql, connection);
            for (int i = 0; i < values.Length; i++)
                command.Parameters.AddWithValue("p" + i, values[i] ?? DBNull.Value);
            return command;
        }

        private static NpgsqlConnection Open()
        {
            // If no "Workflows" connection string is configured, the indexer returns null and this
            // line throws NullReferenceException.
            NpgsqlConnection connection = new NpgsqlConnection(ConfigurationManager.ConnectionStrings["Workflows"].ConnectionString);
            connection.Open();
            return connection;
        }

        public static int Execute(string sql, params object[] values)
        {
            using (NpgsqlConnection connection = Open())
            using (NpgsqlCommand command = Command(connection, sql, values))
                return command.ExecuteNonQuery();
        }

        public static List<T> Query<T>(string sql, Func<IDataRecord, T> read, params object[] values)
        {
            using (NpgsqlConnection connection = Open())
            using (NpgsqlCommand command = Command(connection, sql, values))
            using (NpgsqlDataReader reader = command.ExecuteReader())
            {
                // All rows are copied out before the reader and connection are disposed, so read
                // must not keep the IDataRecord.
                List<T> rows = new List<T>();
                while (reader.Read())
                    rows.Add(read(reader));
                return rows;
            }
        }

        public static T QueryOne<T>(string sql, Func<IDataRecord, T> read, params object[] values)
        {
            // Every matching row is still read. With no row the result is default(T), which is
            // null for the row classes here.
            return Query(sql, read, values).FirstOrDefault();
        }

        public static DateTime? Time(IDataRecord record, string column)
        {
            // A NULL column comes back as DBNull, which the as cast turns into null.
            return record[column] as DateTime?;
        }
    }
}
