/*
 * Runs the DbHelper calls against a SQL Server Compact database. Each call opens its own
 * connection, builds a command from the text, applies the optional timeout and parameters, runs
 * it, and disposes the connection when the using block ends. The connection string is the only
 * state kept between calls.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.SqlServerCe;

namespace Torvirix.DatabaseHelper.DatabaseHelper
{
    public class SqlCeHelper : DbHelper
    {
        /// <summary>
        /// Stored as given and not checked here; a bad string fails at the first Open.
        /// </summary>
        private readonly string _connectionString;

        public SqlCeHelper(string connectionString)
        {
            _connectionString = connectionString;
        }

        public override DataSet Fill(string commandString, List<DbParameter> parameters, int? timeout)
        {
            var dataSet = new DataSet();

            using (var connection = new SqlCeConnection { ConnectionString = _connectionString })
            {
                // The connection is open before Fill runs, so the adapter leaves it open and the
                // using block closes it.
                connection.Open();

                var sqlCeDataAdapter = new SqlCeDataAdapter(commandString, connection);

                if (timeout != null)
                    sqlCeDataAdapter.SelectCommand.CommandTimeout = timeout.Value;

                if (parameters != null)
                    sqlCeDataAdapter.SelectCommand.Parameters.AddRange(parameters.ToArray());

                // Each result set becomes one table in the DataSet, named Table, Table1 and so on.
                sqlCeDataAdapter.Fill(dataSet);
            }

            return dataSet;
        }

        public override void ExecuteNonQuery(string commandString, List<DbParameter> parameters, int? timeout)
        {
            using (var connection = new SqlCeConnection { ConnectionString = _connectionString })
            {
                connection.Open();

                var sqlCeCommand = new SqlCeCommand
                {
                    Connection = connection,
                    CommandText = commandString
                };

                if (timeout != null)
                    sqlCeCommand.CommandTimeout = timeout.Value;

                if (parameters != null)
                    sqlCeCommand.Parameters.AddRange(parameters.ToArray());

                // The affected-row count is dropped, so callers can't tell how many rows changed.
                sqlCeCommand.ExecuteNonQuery();
            }
        }

        public override void ExecuteReader(string commandString, Action<DbDataReader> result, List<DbParameter> parameters,
            int? timeout)
        {
            using (var connection = new SqlCeConnection { ConnectionString = _connectionString })
            {
                connection.Open();

                var sqlCeCommand = new SqlCeCommand
                {
                    Connection = connection,
                    CommandText = commandString
                };

                if (timeout != null)
                    sqlCeCommand.CommandTimeout = timeout.Value;

                if (parameters != null)
                    sqlCeCommand.Parameters.AddRange(parameters.ToArray());

                var sqlCeDataReader = sqlCeCommand.ExecuteReader();

                // Only the first result set is read; rows from later result sets of a batch never
                // reach the callback.
                while (sqlCeDataReader.Read())
                {
                    // The same reader is passed for every row, positioned on the current one; it
                    // must not be kept past this call, because the connection closes when the
                    // method returns.
                    result(sqlCeDataReader);
                }
            }
        }

        public override object ExecuteScalar(string commandString, List<DbParameter> parameters, int? timeout)
        {
            using (var connection = new SqlCeConnection { ConnectionString = _connectionString })
            {
                connection.Open();

                var sqlCeCommand = new SqlCeCommand
                {
                    Connection = connection,
                    CommandText = commandString
                };

                if (timeout != null)
                    sqlCeCommand.CommandTimeout = timeout.Value;

                if (parameters != null)
                    sqlCeCommand.Parameters.AddRange(parameters.ToArray());

                // Read before the using block disposes the connection; no rows gives null and a
                // SQL NULL gives DBNull.Value.
                return sqlCeCommand.ExecuteScalar();
            }
        }
    }
}
