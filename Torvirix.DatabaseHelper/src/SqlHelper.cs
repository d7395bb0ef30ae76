/*
 * Runs the DbHelper calls against SQL Server through SqlClient, in the same way as the compact
 * helper. Each call opens a fresh connection from the stored string, prepares a command or adapter
 * with the optional timeout and parameters, runs it, and disposes the connection on leaving the
 * using block.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.SqlClient;

namespace Torvirix.DatabaseHelper.DatabaseHelper
{
    public class SqlHelper : DbHelper
    {
        /// <summary>
        /// Passed to every connection this helper opens; nothing else is kept between calls.
        /// </summary>
        private readonly string _connectionString;

        public SqlHelper(string connectionString)
        {
            _connectionString = connectionString;
        }

        public override DataSet Fill(string commandString, List<DbParameter> parameters, int? timeout)
        {
            var dataSet = new DataSet();

            using (var connection = new SqlConnection { ConnectionString = _connectionString })
            {
                // Opened here, so the adapter doesn't open or close it itself; disposal at the end
                // of the using block closes it.
                connection.Open();

                var sqlDataAdapter = new SqlDataAdapter(commandString, connection);

                if (timeout != null)
                    sqlDataAdapter.SelectCommand.CommandTimeout = timeout.Value;

                if (parameters != null)
                    sqlDataAdapter.SelectCommand.Parameters.AddRange(parameters.ToArray());

                sqlDataAdapter.Fill(dataSet);
            }

            return dataSet;
        }

        public override void ExecuteNonQuery(string commandString, List<DbParameter> parameters, int? timeout)
        {
            using (var connection = new SqlConnection { ConnectionString = _connectionString })
            {
                connection.Open();

                var sqlCommand = new SqlCommand
                {
                    Connection = connection,
                    CommandText = commandString
                };

                if (timeout != null)
                    sqlCommand.CommandTimeout = timeout.Value;

                if (parameters != null)
                    sqlCommand.Parameters.AddRange(parameters.ToArray());

                // The returned row count is ignored.
                sqlCommand.ExecuteNonQuery();
            }
        }

        public override void ExecuteReader(string commandString, Action<DbDataReader> result, List<DbParameter> parameters,
            int? timeout)
        {
            using (var connection = new SqlConnection { ConnectionString = _connectionString })
            {
                connection.Open();

                var sqlCommand = new SqlCommand
                {
                    Connection = connection,
                    CommandText = commandString
                };

                if (timeout != null)
                    sqlCommand.CommandTimeout = timeout.Value;

                if (parameters != null)
                    sqlCommand.Parameters.AddRange(parameters.ToArray());

                var sqlDataReader = sqlCommand.ExecuteReader();

                // The loop stops after the first result set, because the code never moves on to
                // another one.
                while (sqlDataReader.Read())
                {
                    // The callback sees the reader only while its row is current; values must be
                    // copied out inside the callback.
                    result(sqlDataReader);
                }
            }
        }

        public override object ExecuteScalar(string commandString, List<DbParameter> parameters, int? timeout)
        {
            using (var connection = new SqlConnection { ConnectionString = _connectionString })
            {
                connection.Open();

                var sqlCommand = new SqlCommand
                {
                    Connection = connection,
                    CommandText = commandString
                };

                if (timeout != null)
                    sqlCommand.CommandTimeout = timeout.Value;

                if (parameters != null)
                    sqlCommand.Parameters.AddRange(parameters.ToArray());

                // Gives the first column of the first row, null when no row comes back, or
                // DBNull.Value for a SQL NULL.
                return sqlCommand.ExecuteScalar();
            }
        }
    }
}
