/*
 * Lists the test case results held in an in-memory Result, and through SQL reads a document's
 * latest run time or saves an edited result. Each constructor sets only one field. An instance
 * built from a Result supports only GetAll, and one built from a DbHelper supports only
 * GetRunDateTime and Update.
 */
using System;
using System.Collections.Generic;
using Torvirix.DatabaseHelper.DatabaseHelper;
using Torvirix.CDAValidation.Entity;

namespace Torvirix.CDAValidation.Bal
{
    public class TermDataResolutionBa
    {
        readonly DbHelper _dbHelper;

        Result _result;

        public TermDataResolutionBa(DbHelper dbHelper)
        {
            _dbHelper = dbHelper;
        }

        public TermDataResolutionBa(Result validationResult)
        {
            _result = validationResult;
        }

        public IEnumerable<TestCaseResult> GetAll()
        {
            if (_result.TestCases == null)
            {
                // A Result without test cases yields an empty list rather than null.
                return new List<TestCaseResult>();
            }
            
            return _result.TestCases;
        }
        
        public DateTime GetRunDateTime(string documentRootId)
        {
            string sql = "select max(runDateTime) from TermDataResolution where RootId = '" + Escape(documentRootId) + "'";
            object runDateTime = _dbHelper.ExecuteScalar(sql);
            // MAX over no matching rows gives DBNull, whose ToString is empty, so an unknown root
            // id falls through to the current time.
            if (runDateTime != null && runDateTime.ToString() != "")
            {
                return (DateTime)runDateTime;
            }
            else
            {
                return DateTime.Now; // Not sure why you'd get here but ok
            }
        }

        // Save the overriden test case result to DB.
        public void Update(TestCaseResult res)
        {
            // Overwrites all three columns of the row whose id matches. Each value goes through
            // Escape, while Id is appended without quotes.
            string sql = "update TermDataResolution set actual_result = '" + Escape(res.ActualResult) + "', " +
                                  "assessment_comments = '" + Escape(res.AssessmentComments) + "', " +
                                  "override_result = '" + Escape(res.OverrideResult) + "' " + 
                             "where id = " + res.Id.ToString();
            _dbHelper.ExecuteNonQuery(sql);
        }

        // Doubles single quotes so a value cannot end its SQL string literal.
        static string Escape(string value)
        {
            return value == null ? null : value.Replace("'", "''");
        }
    }
}
