/*
 * Stores and reads per-run rule results for a clinical document in the TestDataResolution table
 * through a shared DbHelper. Insert writes one row per result, stamped with its run time. The
 * GetRunDateTime overloads find the latest run time for a document, optionally narrowed by message
 * type, conformance level and test set. GetAll then loads the rows of that run, and Update
 * rewrites the assessor-editable fields of one row by id. String values are placed inside SQL text
 * after Escape doubles their single quotes.
 */
namespace Torvirix.CDAValidation.Bal
{
    using Entity;

    using System;
    using System.Collections.Generic;
    using System.Data;
    using System.Data.Common;
    using System.Data.SqlServerCe;

    using DatabaseHelper.DatabaseHelper;

    public class TestDataResolutionBa
    {
        private readonly DbHelper _dbHelper;

        public TestDataResolutionBa(DbHelper dbHelper)
        {
            _dbHelper = dbHelper;
        }

        /// <summary>
        /// Doubles each single quote so a value can sit inside a quoted SQL literal, e.g. O'Brien
        /// becomes O''Brien; null is returned as null.
        /// </summary>
        private static string Escape(string value)
        {
            return value == null ? null : value.Replace("'", "''");
        }

        public void Insert(TestDataResolution testDataResolution)
        {
            // XPath and Value call Replace directly, so they must not be null. A null from Escape
            // concatenates as an empty string, giving ''. The run time is written to the second,
            // so any fraction of a second is dropped.
            var sql = "insert into TestDataResolution (RootId, xpath, value, test_set, conf_level, message_type, ref, actual_result, runDateTime, override_result, assessment_comments) values ('" +
                 Escape(testDataResolution.RootId) + "','" + testDataResolution.XPath.Replace("'", "''") + "','" + testDataResolution.Value.Replace("'", "''") + "','" +
                 Escape(testDataResolution.TestSet) + "','" + Escape(testDataResolution.ConfLevel) + "','" + Escape(testDataResolution.MessageType) + "','" + Escape(testDataResolution.RefTitle) + "','" +
                Escape(testDataResolution.ActualResult) + "','" +
                testDataResolution.RunDateTime.ToString("yyyy-MM-dd HH:mm:ss") + "','" + Escape(testDataResolution.OverrideResult) + "','" + Escape(testDataResolution.AssessmentComments) + "')";

            _dbHelper.ExecuteNonQuery(sql);
        }

        public DateTime GetRunDateTime(string documentRootId)
        {
            var sql = "select max(runDateTime) from TestDataResolution where RootId = '" + Escape(documentRootId) + "'";
            // Expects at least one row for the document, since max over no rows is NULL rather
            // than a date.
            return (DateTime)_dbHelper.ExecuteScalar(sql);
        }

        public DateTime GetRunDateTime(string documentRootId, string message_type, string conf_level, string test_set)
        {
            // Same lookup, but only among rows with the given message type, conformance level and
            // test set.
            var sql = String.Format("select max(runDateTime) from TestDataResolution where RootId = '{0}' and message_type = '{1}' and conf_level = '{2}' and test_set = '{3}'", Escape(documentRootId), Escape(message_type), Escape(conf_level), Escape(test_set));
            return (DateTime)_dbHelper.ExecuteScalar(sql);
        }

        public List<TestDataResolution> GetAll(string documentRootId, DateTime runDateTime)
        {
            var result = new List<TestDataResolution>();
            // runDateTime is matched exactly through a typed parameter, so it must equal the
            // stored value to the second, e.g. one returned by GetRunDateTime.
            var sql = string.Format("select id, rootid, xpath, value, ref, conf_level, test_set, message_type, assessment_comments, actual_result, override_result from TestDataResolution where RootId = '{0}' and runDateTime = @p1", Escape(documentRootId));

            var parameters = new List<DbParameter>();
            var param = new SqlCeParameter("@p1", SqlDbType.DateTime) { Value = runDateTime };
            parameters.Add(param);

            // Maps one row by column position, in select-list order. ToString turns a NULL column
            // into an empty string, so text fields are never null here.
            Action<DbDataReader> action = rdr =>
            {  
                TestDataResolution res = new TestDataResolution()
                {
                    Id = int.Parse(rdr[0].ToString()),
                    RootId = rdr[1].ToString(),
                    XPath = rdr[2].ToString(),
                    Value = rdr[3].ToString(),
                    RefTitle = rdr[4].ToString(),
                    ConfLevel = rdr[5].ToString(),
                    TestSet = rdr[6].ToString(),
                    MessageType = rdr[7].ToString(),
                    AssessmentComments = rdr[8].ToString(),
                    ActualResult = rdr[9].ToString(),
                    OverrideResult = rdr[10].ToString()
                };

                result.Add(res);
            };

            _dbHelper.ExecuteReader(sql, action, parameters);
            return result;
        }

        public void Update(TestDataResolution res)
        {
            // Only actual_result, assessment_comments and override_result change; the row is
            // chosen by the integer id, appended unquoted.
            var sql = "update TestDataResolution set actual_result = '" + Escape(res.ActualResult) + "', assessment_comments = '" + Escape(res.AssessmentComments) + "', override_result = '" + Escape(res.OverrideResult) + "' where id = " +res.Id;
            _dbHelper.ExecuteNonQuery(sql);
        }
    }
}
