/*
 * Reads, adds and removes rows of tbl_templates that are keyed by product and conformance level,
 * using the DbHelper given to the constructor. Each method builds its SQL by formatting escaped
 * values into quoted literals. For example, the value it's becomes it''s and stays inside its
 * literal.
 */
using System;
using System.Data;
using Torvirix.DatabaseHelper.DatabaseHelper;

namespace Torvirix.CDAValidation.Bal
{
    public class TemplateBa
    {
        readonly DbHelper _dbHelper;
        public TemplateBa(DbHelper dbHelper)
        {
            _dbHelper = dbHelper;
        }
        /// <summary>
        /// Returns every column of the rows whose product equals messageType and whose conformance
        /// level matches too.
        /// </summary>
        public DataSet Get(string messageType, string conformanceLevel)
        {
            return _dbHelper.Fill(String.Format(@"SELECT * FROM tbl_templates WHERE product = '{0}' AND conformance_level = '{1}'"
                , Escape(messageType), Escape(conformanceLevel)));
        }
        /// <summary>
        /// Nothing here checks for an existing row, so inserting the same pair twice adds two rows
        /// unless the table rejects it.
        /// </summary>
        public void Insert(string messageType, string conformanceLevel, string templateLoc)
        {
            _dbHelper.ExecuteNonQuery(String.Format(@"INSERT INTO tbl_templates (product, conformance_level, path) VALUES ('{0}','{1}','{2}')"
                , Escape(messageType), Escape(conformanceLevel), Escape(templateLoc)));
        }
        /// <summary>
        /// Removes every row for the pair, and deletes nothing if none match.
        /// </summary>
        public void Delete(string messageType, string conformanceLevel)
        {
            _dbHelper.ExecuteNonQuery(String.Format(@"DELETE FROM tbl_templates WHERE product = '{0}' and conformance_level = '{1}'"
                , Escape(messageType), Escape(conformanceLevel)));
        }

        // Doubles single quotes so a value cannot end its SQL string literal.
        static string Escape(string value)
        {
            // A null passes through, and String.Format renders it as empty, so a null argument
            // becomes '' in the SQL.
            return value == null ? null : value.Replace("'", "''");
        }
    }
}
