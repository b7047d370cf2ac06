/*
 * Wraps ADO.NET access to the NexusDB database behind static helpers. The connection string and
 * default command timeout are each built on first use and cached for the process, and the timeout
 * is itself read from the database through that connection string. Each Execute method opens a
 * connection (or reuses the caller's), runs SET ARITHABORT ON, then the caller's command with its
 * parameters. It releases those parameters afterwards and disposes only connections it created
 * itself.
 */
using System;
using System.Data;
using System.Linq;
using System.Collections.Generic;
using Microsoft.Data.SqlClient;
using System.Threading.Tasks;
using System.Text.RegularExpressions;

namespace NexusAPIService
{
    public static class Sql
    {
        private static string _connectionString;
        /// <summary>
        /// Returns the database connection string
        /// </summary>
        public static string ConnectionString
        {
            get
            {
                // The string is built once and cached, so a server argument is read only on the
                // first access.
                if (_connectionString == null)
                {
                    var server = (Environment.MachineName.ToUpper() == "DEV-WORKSTATION") ? "devsql.example" : "localhost\\NEXUSDB";
                    var commandLine = Environment.GetCommandLineArgs();
                    // Only the first argument starting with "--server=" counts, for example
                    // "--server=SQL01\\INST".
                    var serverArg = commandLine.Where(x => x.StartsWith("--server=")).FirstOrDefault();

                    if (!string.IsNullOrWhiteSpace(serverArg))
                    {
                        serverArg = serverArg.Replace("--server=", string.Empty);

                        // The name must start with a letter, digit or underscore and be at least
                        // two characters long, using only those characters and backslashes.
                        // "SQL01\\INST" passes. "my-host" fails on the hyphen and leaves the
                        // default server in place.
                        if (Regex.IsMatch(serverArg, "^[A-Za-z0-9_][A-Za-z0-9_\\\\]+$"))
                        {
                            server = serverArg;
                        }
                    }

                    // Records the chosen server so the Server property reports the same value that
                    // goes into the connection string.
                    SetServer(server);

                    _connectionString = $"Data Source={server};Initial Catalog=NexusDB;Persist Security Info=False;User ID=YOUR_USER;Password=YOUR_PASSWORD;Connection Timeout=120;";
                }

                return _connectionString;
            }
        }



        /// <summary>
        /// -1 marks the value as not yet loaded. Any loaded value is 0 or more, so the check below
        /// reads the database only once.
        /// </summary>
        private static int _commandTimeout = -1;
        public static int CommandTimeout
        {
            get
            {
                if (_commandTimeout < 0)
                {
                    using (SqlConnection connection = new SqlConnection(ConnectionString))
                    using (SqlCommand command = connection.CreateCommand())
                    {
                        command.Connection.Open();
                        // Opens its own connection through ConnectionString, so the first use of
                        // either property may trigger the other.
                        command.CommandText = "SELECT AdmMain.DWDBTimeout FROM AdmMain";
                        command.CommandType = CommandType.Text;

                        var result = command.ExecuteScalar();
                        // If AdmMain has no rows, ExecuteScalar returns null rather than DBNull,
                        // and Convert.ToInt32(null) gives 0. In SqlClient, a timeout of 0 means no
                        // limit.
                        if (result != DBNull.Value)
                        {
                            // Negative stored values are clamped to 0, for example -5 becomes 0.
                            _commandTimeout = Math.Max(0, Convert.ToInt32(result));
                        }
                        else
                        {
                            // A NULL column falls back to 120 seconds, the same as the connection
                            // timeout.
                            _commandTimeout = 120;
                        }
                    }
                }

                return _commandTimeout;
            }
        }

        public static string Server { get { return _server; } }
        private static string _server;
        private static void SetServer(string server)
        {
            _server = server;
        }

        public static async Task<int> ExecuteNonQueryAsync(string query, SqlParameter[] parametri = null, CommandType commandType = CommandType.Text, SqlConnection sqlConnection = null, int commandTimeout = -1)
        {
            // A connection passed in by the caller stays owned by the caller and is never disposed
            // here. A closed one is opened and left open.
            SqlConnection connection = sqlConnection ?? new SqlConnection(ConnectionString);
            try
            {
                if (connection.State != ConnectionState.Open)
                {
                    await connection.OpenAsync().ConfigureAwait(false);
                }
                using (SqlCommand command = connection.CreateCommand())
                {
                    // A negative argument, including the default -1, takes the timeout configured
                    // in AdmMain. An explicit 0 passes through as no limit.
                    command.CommandTimeout = commandTimeout < 0 ? CommandTimeout : commandTimeout;
                    command.CommandType = CommandType.Text;
                    // Runs on the same command and connection before the real query, so the
                    // session setting is already in effect when that query executes.
                    command.CommandText = "SET ARITHABORT ON";

                    await command.ExecuteNonQueryAsync().ConfigureAwait(false);

                    command.CommandType = commandType;
                    command.CommandText = query;

                    // The parameter objects are attached to this command, so the same SqlParameter
                    // instances cannot be passed to another command at the same time. They are
                    // released when the call ends, so a later call can take them again.
                    if (parametri != null)
                    {
                        command.Parameters.AddRange(parametri);
                    }

                    try
                    {
                        return await command.ExecuteNonQueryAsync().ConfigureAwait(false);
                    }
                    finally
                    {
                        // Clearing in a finally detaches the parameters even when execution
                        // throws.
                        command.Parameters.Clear();
                    }
                }
            }
            finally
            {
                // Only connections this method created are disposed, and only if they reached the
                // open state.
                if (sqlConnection == null && connection.State == ConnectionState.Open)
                {
                    connection.Dispose();
                }
            }
        }

        public static async Task<DataTable> ExecuteQueryAsync(string query, SqlParameter[] parametri = null, CommandType commandType = CommandType.Text, SqlConnection sqlConnection = null, int commandTimeout = -1)
        {
            // The table is filled in memory and returned after the connection is released. A query
            // with no result set yields an empty table.
            DataTable dataTable = new DataTable();

            SqlConnection connection = sqlConnection ?? new SqlConnection(ConnectionString);
            try
            {
                if (connection.State != ConnectionState.Open)
                {
                    await connection.OpenAsync().ConfigureAwait(false);
                }

                using (SqlCommand command = connection.CreateCommand())
                {
                    command.CommandTimeout = commandTimeout < 0 ? CommandTimeout : commandTimeout;
                    command.CommandType = CommandType.Text;
                    command.CommandText = "SET ARITHABORT ON";

                    await command.ExecuteNonQueryAsync().ConfigureAwait(false);

                    command.CommandType = commandType;
                    command.CommandText = query;

                    if (parametri != null)
                    {
                        command.Parameters.AddRange(parametri);
                    }

                    try
                    {
                        using (SqlDataReader dataReader = await command.ExecuteReaderAsync().ConfigureAwait(false))
                        {
                            // Load reads the whole first result set into the table before the
                            // reader is closed.
                            dataTable.Load(dataReader);
                        }
                    }
                    finally
                    {
                        command.Parameters.Clear();
                    }
                }
            }
            finally
            {
                // Same ownership rule as the non-query helper: a caller's connection is left open
                // for reuse.
                if (sqlConnection == null && connection.State == ConnectionState.Open)
                {
                    connection.Dispose();
                }
            }

            return dataTable;
        }

        public static async Task<T> ExecuteScalarAsync<T>(string query, SqlParameter[] parametri = null, CommandType commandType = CommandType.Text, SqlConnection sqlConnection = null, int commandTimeout = -1)
        {
            // Stays null if no row comes back. After the DBNull mapping below, it is also null
            // when the value is SQL NULL.
            object result = null;

            SqlConnection connection = sqlConnection ?? new SqlConnection(ConnectionString);
            try
            {
                if (connection.State != ConnectionState.Open)
                {
                    await connection.OpenAsync().ConfigureAwait(false);
                }

                using (SqlCommand command = connection.CreateCommand())
                {
                    command.CommandTimeout = commandTimeout < 0 ? CommandTimeout : commandTimeout;
                    command.CommandType = CommandType.Text;
                    command.CommandText = "SET ARITHABORT ON";

                    await command.ExecuteNonQueryAsync().ConfigureAwait(false);

                    command.CommandType = commandType;
                    command.CommandText = query;

                    if (parametri != null)
                    {
                        command.Parameters.AddRange(parametri);
                    }

                    try
                    {
                        result = await command.ExecuteScalarAsync().ConfigureAwait(false);
                    }
                    finally
                    {
                        command.Parameters.Clear();
                    }
                }
            }
            finally
            {
                if (sqlConnection == null && connection.State == ConnectionState.Open)
                {
                    connection.Dispose();
                }
            }

            // Maps SQL NULL to null so that NULL and no row are handled the same way in the
            // conversion below.
            if (result == DBNull.Value)
            {
                result = null;
            }

            var targetType = typeof(T);
            var nullableUnderlyingType = Nullable.GetUnderlyingType(targetType);

            // For a Nullable<T> target, a null result returns null. Otherwise the value converts
            // to the underlying type, for example a bigint 5 with T = int? goes through int and
            // returns 5.
            if (nullableUnderlyingType != null)
            {
                if (result == null)
                {
                    return default(T);
                }
                targetType = nullableUnderlyingType;
            }

            // Uses the invariant culture so numeric and date strings convert the same on any host.
            // A null result with a non-nullable value type such as int makes ChangeType throw
            // InvalidCastException, while a reference type such as string yields null.
            return (T)Convert.ChangeType(result, targetType, System.Globalization.CultureInfo.InvariantCulture);
        }
    }
}
