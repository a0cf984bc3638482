/*
 * Wraps a SQL Server Compact database file and runs parameterized queries, returning a DataTable
 * or every cell flattened into a string list. The constructor resolves the DatabasePath setting,
 * building a relative path from the current directory, and creates a connection. The first time in
 * the process that the connection opens, it also tries to create four LeaseLog indices. Each Query
 * call opens the connection, loads all rows and closes it again, so no connection stays open
 * between calls. Errors in the constructor and in Query are written to debug and console output
 * rather than thrown, so a failed query comes back as an empty or partly filled table.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data.SqlServerCe;
using System.IO;
using System.Data;
using Microsoft.Extensions.Caching.Memory;
using System.Configuration;

namespace LicenseStatsAPI.Data
{
    public class Database : IDisposable
    {        
        private readonly IMemoryCache cache;
        private readonly SqlCeConnection connection;
        /// <summary>
        /// A process-wide lock shared by all instances, held while the one-time index creation
        /// runs.
        /// </summary>
        private static object globalLock = new object();
        /// <summary>
        /// Set as soon as the first connection opens, whether or not the index statements then
        /// succeed. Later instances skip index creation; if Open throws, it stays false and the
        /// next instance tries again.
        /// </summary>
        private static bool attemptedToCreateIndicesOnce = false;

        /* Initialize a connection to the database*/
        public Database(IMemoryCache cache)
        {
            this.cache = cache;
            bool pathIsAbsolute = false;
            string path = ConfigurationManager.AppSettings["DatabasePath"];
            Uri pathTest;
            // An absolute path such as a rooted drive path parses as an absolute file Uri. A
            // relative path such as "data\\stats.sdf" gives a relative Uri or fails to parse, and
            // either way pathIsAbsolute stays false.
            if (Uri.TryCreate(path, UriKind.RelativeOrAbsolute, out pathTest))
            {
                pathIsAbsolute = pathTest.IsAbsoluteUri;
            }

            if (!pathIsAbsolute)
            {
                // Relative paths are resolved against the process working directory, not the
                // content root or the web root.
                path = Path.Combine(Environment.CurrentDirectory, path);
            }

            // SQL Server Compact checks this AppDomain flag before it allows itself to be used
            // inside web hosting, so the flag must be set before the connection is created.
            AppDomain.CurrentDomain.SetData("SQLServerCompactEditionUnderWebHosting", true);
            try
            {
                string connectionString = $"Data Source={path}; Persist Security Info=False;";
                connection = new SqlCeConnection(connectionString);

                if (!attemptedToCreateIndicesOnce)
                {
                    try
                    {
                        lock (globalLock)
                        {
                            connection.Open();
                            attemptedToCreateIndicesOnce = true;

                            //Create indices if they don't already exist
                            try
                            {
                                // Each CREATE INDEX has its own try block. An index that already
                                // exists, or a missing table, only skips that one statement, and
                                // the remaining statements still run.
                                var action = new SqlCeCommand("CREATE INDEX [Idx_Action] ON [LeaseLog] ([Action] ASC)", connection);
                                action.ExecuteNonQuery();
                            }
                            catch
                            {

                            }
                            try
                            {
                                var licenseType = new SqlCeCommand("CREATE INDEX [Idx_LicenseType] ON [LeaseLog] ([LicenseType] ASC)", connection);
                                licenseType.ExecuteNonQuery();
                            }
                            catch
                            {
                            }
                            try
                            {
                                var timestamp = new SqlCeCommand("CREATE INDEX [Idx_TimeStamp] ON [LeaseLog] ([TimeStamp] ASC)", connection);
                                timestamp.ExecuteNonQuery();

                            }
                            catch
                            {
                            }
                            try
                            {
                                var license = new SqlCeCommand("CREATE INDEX [Idx_License] ON [LeaseLog] ([License] ASC)", connection);
                                license.ExecuteNonQuery();
                            }
                            catch
                            {
                            }
                        }
                    }
                    finally
                    {
                        // Closes the connection even if Open or a statement throws, so Query
                        // always starts from a closed connection that it can open.
                        connection.Close();
                    }
                }
            }
            catch (Exception e)
            {
                // If creating the connection throws, the connection field stays null. Dispose
                // handles that through ?., and Query logs the resulting exception and returns an
                // empty table.
                System.Diagnostics.Debug.WriteLine(e);
                Console.WriteLine(e);
            }
        }

        public void Dispose()
        {
            try
            {
                // Close errors are ignored. Query already closes the connection after every call,
                // so this only matters when the connection was left open.
                connection?.Close();
            }
            catch
            {
                
            }
        }

        /// <summary>
        /// Run the given query with the given parameters
        /// </summary>
        /// <param name="query">A valid SQL query</param>
        /// <param name="parameters">SQL Query Parameters</param>
        /// <returns></returns>
        public DataTable Query(string query, params SqlCeParameter[] parameters)
        {
            DataTable results = new DataTable();
            try
            {
                // Locking on the connection serializes queries made through this instance; calling
                // Open on a connection that is already open would throw.
                lock (connection)
                {
                    connection.Open(); //open the connection
                    SqlCeCommand command = null;
                    SqlCeDataReader reader = null;
                    try
                    {
                        command = new SqlCeCommand(query, connection);
                        command.Parameters.AddRange(parameters);
                        command.Prepare();
                        reader = command.ExecuteReader();
                        // Load builds the columns from the reader's schema and reads every row, so
                        // the whole result is in memory before the connection closes.
                        results.Load(reader);
                    }
                    finally
                    {
                        // Closes the reader first, then disposes the command, then closes the
                        // connection. The reader or the command may still be null if creating or
                        // executing the command threw.
                        reader?.Close();
                        command?.Dispose();
                        connection.Close();
                    }
                }
            }
            catch (Exception e)
            {
                System.Diagnostics.Debug.WriteLine(e);
                Console.WriteLine(e);
            }
            return results;
        }

        public DataTable Query(string query, params Tuple<string, object>[] parameters)
        {
            List<SqlCeParameter> sqlParameters = new List<SqlCeParameter>();
            foreach (var parameter in parameters)
            {
                // Every tuple becomes a parameter declared as NVarChar, whatever the runtime type
                // of Item2 is. Item1 must match the parameter name as it is written in the query
                // text.
                SqlCeParameter sqlParameter = new SqlCeParameter(parameter.Item1, SqlDbType.NVarChar);
                sqlParameter.Value = parameter.Item2;
                sqlParameters.Add(sqlParameter);
            }
            return Query(query, sqlParameters.ToArray());
        }

        /// <summary>
        /// Run the given query
        /// </summary>
        /// <param name="query">A valid SQL Query</param>
        /// <returns></returns>
        public DataTable Query(string query)
        {
            // Forwards to the array overload with one default-constructed parameter as the
            // parameter list.
            return Query(query, new SqlCeParameter[] { new SqlCeParameter() });
        }

        /// <summary>
        /// Run the given query with the given parameters
        /// </summary>
        /// <param name="query">A valid SQL query</param>
        /// <param name="parameters">SQL Query Parameters</param>
        /// <returns></returns>
        public List<string> QueryReturnList(string query, params SqlCeParameter[] parameters)
        {
            DataTable res = Query(query, parameters);
            return DataTableToList(res);

        }

        public List<string> QueryReturnList(string query, params Tuple<string, object>[] parameters)
        {
            DataTable res = Query(query, parameters);
            return DataTableToList(res);
        }

        /// <summary>
        /// Run the given query
        /// </summary>
        /// <param name="query">A valid SQL Query</param>
        /// <returns></returns>
        public List<string> QueryReturnList(string query)
        {
            DataTable res = Query(query);
            return DataTableToList(res);
        }

        /// <summary>
        /// Flattens the table row by row, then column by column. For example, a result with rows
        /// [a, b] and [c, d] becomes a, b, c, d. Database nulls become empty strings, because
        /// DBNull.ToString returns "".
        /// </summary>
        private List<string> DataTableToList(DataTable table)
        {
            var results = new List<string>();
            foreach (DataRow r in table.Rows)
            {
                foreach (DataColumn c in table.Columns)
                {
                    results.Add(r[c].ToString());
                }
            }
            return results;
        }
    }
}
