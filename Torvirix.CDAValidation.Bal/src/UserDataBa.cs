/*
 * Reads and writes the user's settings held in tbl_userconfig. Get reads the first row, replaces
 * blank fields with defaults and reports most failures through errorMessage instead of throwing.
 * Save writes the same five columns.
 */
namespace Torvirix.CDAValidation.Bal
{
    using Entity;

    using System;
    using DatabaseHelper.DatabaseHelper;
    using System.Text;

    public class UserDataBa
    {
        private readonly DbHelper _dbHelper;

        public UserDataBa(DbHelper dbHelper)
        {
            _dbHelper = dbHelper;
        }

        /// <summary>
        /// Doubles single quotes for use inside a quoted SQL literal; null stays null.
        /// </summary>
        private static string Escape(string value)
        {
            return value == null ? null : value.Replace("'", "''");
        }

        public UserData Get(string defaultIfNotSet)
        {
            var userData = new UserData();
            try
            {               
                var ds = _dbHelper.Fill("SELECT * FROM tbl_userconfig");

                // Only the first row is used; an empty table makes Rows[0] throw, which the catch
                // below absorbs. The as cast yields null for a NULL column.
                var tempDir = ds.Tables[0].Rows[0]["tempDir"] as string;
                var acceptTC = ds.Tables[0].Rows[0]["acceptTC"] as string;
                var clientId = ds.Tables[0].Rows[0]["clientId"] as string;
                var clientSecret = ds.Tables[0].Rows[0]["clientSecret"] as string;
                var clientDownloadDir = ds.Tables[0].Rows[0]["clientDownloadDir"] as string;

                // Blank or whitespace values fall back: tempDir to the caller's default, acceptTC
                // to "0", the client fields to empty strings.
                userData.tempDir = string.IsNullOrWhiteSpace(tempDir) ? defaultIfNotSet : tempDir;
                userData.acceptTC = string.IsNullOrWhiteSpace(acceptTC) ? "0" : acceptTC;
                userData.clientId = string.IsNullOrWhiteSpace(clientId) ? "" : clientId;
                userData.clientSecret = string.IsNullOrWhiteSpace(clientSecret) ? "" : clientSecret;
                userData.clientDownloadDir = string.IsNullOrWhiteSpace(clientDownloadDir) ? "" : clientDownloadDir;
                userData.errorMessage = "";
            }
            catch (Exception ex)
            {
                // On failure acceptTC is forced to "0" and the other fields keep whatever a new
                // UserData holds.
                userData.errorMessage = ex.Message;
                userData.acceptTC = "0";
                // Only this exact message, about a database file from an earlier SQL Server
                // Compact version, is rethrown instead of returned.
                if (ex.Message == "The database file has been created by an earlier version of SQL Server Compact. Please upgrade using SqlCeEngine.Upgrade() method.")
                {
                    throw;
                }
            }

            return userData;
        }

        public void Save(UserData userData)
        {
            StringBuilder sqlBuilder = new StringBuilder();
            // With no where clause, every row of tbl_userconfig receives these values; a null
            // field is written as ''.
            sqlBuilder.AppendFormat("UPDATE tbl_userconfig SET tempDir = '{0}', acceptTC = '{1}', clientId = '{2}', clientSecret = '{3}', clientDownloadDir = '{4}'",
                                                                Escape(userData.tempDir), Escape(userData.acceptTC), Escape(userData.clientId), Escape(userData.clientSecret), Escape(userData.clientDownloadDir));

            _dbHelper.ExecuteNonQuery(sqlBuilder.ToString());
        }
    }
}
