/*
 * Defines four kinds of database call: filling a DataSet, running a command for its effect,
 * passing rows to a callback, and reading one value. Each shortcut overload passes null for the
 * parameter list or timeout the caller leaves out, and ends in one abstract method that takes all
 * arguments, so a subclass overrides only those four.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;


namespace Torvirix.DatabaseHelper.DatabaseHelper
{
    public abstract class DbHelper
    {
        public DataSet Fill(string commandString)
        {
            return Fill(commandString, null, null);
        }

        public virtual DataSet Fill(string commandString, int? timeout)
        {
            return Fill(commandString, null, timeout);
        }

        public virtual DataSet Fill(string commandString, List<DbParameter> parameters)
        {
            return Fill(commandString, parameters, null);
        }

        /// <summary>
        /// Every Fill overload ends here; a null list means no parameters and a null timeout keeps
        /// the command's own default.
        /// </summary>
        public abstract DataSet Fill(string commandString, List<DbParameter> parameters, int? timeout);

        public void ExecuteNonQuery(string commandString)
        {
            ExecuteNonQuery(commandString, null, null);
        }

        public void ExecuteNonQuery(string commandString, int? timeout)
        {
            ExecuteNonQuery(commandString, null, timeout);
        }

        public void ExecuteNonQuery(string commandString, List<DbParameter> parameters)
        {
            ExecuteNonQuery(commandString, parameters, null);
        }

        /// <summary>
        /// The ExecuteNonQuery shortcuts are not virtual, unlike the one-option shortcuts of the
        /// other calls, so this is the only ExecuteNonQuery a subclass can change.
        /// </summary>
        public abstract void ExecuteNonQuery(string commandString, List<DbParameter> parameters, int? timeout);

        public void ExecuteReader(string commandString, Action<DbDataReader> result)
        {
            ExecuteReader(commandString, result, null, null);
        }

        public virtual void ExecuteReader(string commandString, Action<DbDataReader> result, int? timeout)
        {
            ExecuteReader(commandString, result, null, timeout);
        }

        public virtual void ExecuteReader(string commandString, Action<DbDataReader> result, List<DbParameter> parameters)
        {
            ExecuteReader(commandString, result, parameters, null);
        }

        /// <summary>
        /// Rows reach the caller only through the result action, which runs once per row, so all
        /// per-row work belongs inside it.
        /// </summary>
        public abstract void ExecuteReader(string commandString, Action<DbDataReader> result, List<DbParameter> parameters,
            int? timeout);

        public object ExecuteScalar(string commandString)
        {
            return ExecuteScalar(commandString, null, null);
        }

        public virtual object ExecuteScalar(string commandString, int? timeout)
        {
            return ExecuteScalar(commandString, null, timeout);
        }

        public virtual object ExecuteScalar(string commandString, List<DbParameter> parameters)
        {
            return ExecuteScalar(commandString, parameters, null);
        }

        /// <summary>
        /// Returns the provider's result untyped, so callers cast it and check for null or DBNull.
        /// </summary>
        public abstract object ExecuteScalar(string commandString, List<DbParameter> parameters, int? timeout);
    }
}
