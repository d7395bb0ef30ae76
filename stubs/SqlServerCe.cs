/*
 * STAND-IN for System.Data.SqlServerCe (SQL Server Compact), which no package registry serves.
 * Only the members the project calls are here. Each one hands on to SQLite through Mono's
 * Mono.Data.Sqlite: the .sdf file named by "Data Source" is a SQLite database file, and the few
 * SQL Server Compact forms the project's SQL uses (information_schema.tables, NONCLUSTERED) are
 * rewritten to SQLite's before a command runs.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Mono.Data.Sqlite;

namespace System.Data.SqlServerCe
{
    public enum ResultSetOptions { None = 0, Updatable = 1, Scrollable = 2, Sensitive = 4, Insensitive = 8 }

    public class SqlCeConnection : IDisposable
    {
        internal SqliteConnection Inner;

        /// <summary>
        /// Rows inserted through result sets are batched in one transaction, committed when a
        /// result set closes or the connection is disposed, as SQL Server Compact keeps them.
        /// </summary>
        internal SqliteTransaction Pending;

        public SqlCeConnection() { }

        public SqlCeConnection(string connectionString) { ConnectionString = connectionString; }

        public string ConnectionString { get; set; }

        public void Open()
        {
            var builder = new DbConnectionStringBuilder { ConnectionString = ConnectionString };
            var file = ((string)builder["Data Source"]).Trim().Replace('\\', Path.DirectorySeparatorChar);
            if (!File.Exists(file))
                throw new InvalidOperationException("The database file cannot be found. [ Data Source = " + file + " ]");
            Inner = new SqliteConnection("Data Source=" + file + ";Version=3");
            Inner.Open();
        }

        internal void Commit()
        {
            Pending?.Commit();
            Pending = null;
        }

        public void Close() { Commit(); Inner?.Close(); }

        public void Dispose() { Close(); Inner?.Dispose(); }
    }

    public class SqlCeParameter : DbParameter
    {
        public SqlCeParameter() { }

        public SqlCeParameter(string name, SqlDbType type) { ParameterName = name; SqlDbType = type; }

        public SqlCeParameter(string name, object value) { ParameterName = name; Value = value; }

        public SqlDbType SqlDbType { get; set; }
        public override DbType DbType { get; set; }
        public override ParameterDirection Direction { get; set; }
        public override bool IsNullable { get; set; }
        public override string ParameterName { get; set; }
        public override string SourceColumn { get; set; }
        public override object Value { get; set; }
        public override bool SourceColumnNullMapping { get; set; }
        public override int Size { get; set; }
        public override void ResetDbType() { }
    }

    public class SqlCeParameterCollection : List<DbParameter>
    {
        public void AddRange(Array values) { AddRange(values.Cast<DbParameter>()); }

        public SqlCeParameter AddWithValue(string name, object value)
        {
            var p = new SqlCeParameter(name, value);
            Add(p);
            return p;
        }
    }

    public class SqlCeCommand : IDisposable
    {
        public SqlCeCommand() { }

        public SqlCeCommand(string commandText, SqlCeConnection connection)
        {
            CommandText = commandText;
            Connection = connection;
        }

        public SqlCeConnection Connection { get; set; }
        public string CommandText { get; set; }
        public CommandType CommandType { get; set; } = CommandType.Text;
        public int CommandTimeout { get; set; }
        public SqlCeParameterCollection Parameters { get; } = new SqlCeParameterCollection();

        /// <summary>
        /// Builds the SQLite command, with the SQL Server Compact forms the project uses rewritten.
        /// DateTime values are bound in the text form SQLite compares and sorts.
        /// </summary>
        internal SqliteCommand ToSqlite()
        {
            var sql = Regex.Replace(CommandText, @"information_schema\.tables", "(SELECT name COLLATE NOCASE AS table_name FROM sqlite_master WHERE type = 'table')", RegexOptions.IgnoreCase);
            sql = Regex.Replace(sql, @"\bNONCLUSTERED\s+", "", RegexOptions.IgnoreCase);
            var cmd = new SqliteCommand(sql, Connection.Inner);
            foreach (var p in Parameters)
            {
                var value = p.Value is DateTime d ? d.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) : p.Value;
                cmd.Parameters.Add(new SqliteParameter(p.ParameterName, value ?? DBNull.Value));
            }
            return cmd;
        }

        public int ExecuteNonQuery() { return ToSqlite().ExecuteNonQuery(); }

        public DbDataReader ExecuteReader() { return ToSqlite().ExecuteReader(); }

        /// <summary>
        /// SQLite keeps dates as text, so a scalar in the stored date form is handed back as the
        /// DateTime SQL Server Compact would return.
        /// </summary>
        public object ExecuteScalar()
        {
            var value = ToSqlite().ExecuteScalar();
            return value is string s && DateTime.TryParseExact(s, "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture, DateTimeStyles.None, out var d) ? d : value;
        }

        /// <summary>
        /// Only CommandType.TableDirect is called: CommandText names the table to insert into.
        /// </summary>
        public SqlCeResultSet ExecuteResultSet(ResultSetOptions options)
        {
            var columns = new List<string>();
            using (var info = new SqliteCommand("PRAGMA table_info(" + CommandText + ")", Connection.Inner))
            using (var reader = info.ExecuteReader())
                while (reader.Read())
                    columns.Add(reader.GetString(1));
            if (columns.Count == 0)
                throw new InvalidOperationException("The specified table does not exist. [ " + CommandText + " ]");
            return new SqlCeResultSet(this, columns);
        }

        public void Dispose() { }
    }

    public class SqlCeUpdatableRecord
    {
        internal readonly object[] Values;

        internal SqlCeUpdatableRecord(int fieldCount) { Values = new object[fieldCount]; }

        public void SetString(int ordinal, string value) { Values[ordinal] = value; }

        public void SetValue(int ordinal, object value) { Values[ordinal] = value; }
    }

    public class SqlCeResultSet : IDisposable
    {
        private readonly SqlCeCommand _command;
        private readonly List<string> _columns;
        internal SqlCeResultSet(SqlCeCommand command, List<string> columns)
        {
            _command = command;
            _columns = columns;
            var connection = command.Connection;
            connection.Pending = connection.Pending ?? connection.Inner.BeginTransaction();
        }

        public SqlCeUpdatableRecord CreateRecord() { return new SqlCeUpdatableRecord(_columns.Count); }

        /// <summary>
        /// Inserts the fields that were set; the others take the table's defaults.
        /// </summary>
        public void Insert(SqlCeUpdatableRecord record)
        {
            var set = Enumerable.Range(0, _columns.Count).Where(i => record.Values[i] != null).ToList();
            var sql = "INSERT INTO " + _command.CommandText + " (" + string.Join(", ", set.Select(i => "[" + _columns[i] + "]")) +
                      ") VALUES (" + string.Join(", ", set.Select(i => "@p" + i)) + ")";
            using (var cmd = new SqliteCommand(sql, _command.Connection.Inner))
            {
                foreach (var i in set)
                    cmd.Parameters.Add(new SqliteParameter("@p" + i, record.Values[i]));
                cmd.ExecuteNonQuery();
            }
        }

        public void Close() { _command.Connection.Commit(); }

        public void Dispose() { Close(); }
    }

    public class SqlCeDataAdapter
    {
        public SqlCeDataAdapter(string selectCommandText, SqlCeConnection connection)
        {
            SelectCommand = new SqlCeCommand(selectCommandText, connection);
        }

        public SqlCeCommand SelectCommand { get; }

        public int Fill(DataSet dataSet)
        {
            return new SqliteDataAdapter(SelectCommand.ToSqlite()).Fill(dataSet);
        }
    }
}
