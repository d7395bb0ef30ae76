/*
 * Templates, test and term data resolution, user settings and the SQL Server Compact helper on
 * the terminology database.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.SqlServerCe;
using System.Linq;
using Torvirix.CDAValidation.Bal;
using Torvirix.CDAValidation.Entity;
using Torvirix.DatabaseHelper.DatabaseHelper;
using Xunit;

namespace Torvirix.CDAValidation.Tests
{
    /// <summary>
    /// Exercises the business-access classes and the SQL Server Compact helper against the shared
    /// terminology database, which every test reaches through one SqlCeHelper field. Each test
    /// writes its own rows, keyed by fresh GUID root ids or by fixed names it deletes first, and
    /// reads them back through the same class, so no test depends on another's leftovers. Values
    /// containing apostrophes check that inserts and lookups survive quoting. The failing cases
    /// check the fallbacks: an unknown root gives the current time, and a missing database file
    /// gives defaults plus an error message.
    /// </summary>
    public class DatabaseTests
    {
        /// <summary>
        /// xUnit builds a new class instance for each test, so each test gets its own helper on the
        /// same database file.
        /// </summary>
        private readonly SqlCeHelper _db = new SqlCeHelper(TestData.TerminologyDb);

        [Fact]
        public void TemplatesInsertGetDelete()
        {
            var ba = new TemplateBa(_db);
            // Deleting first clears a row left by an earlier run that stopped before the final
            // Delete, so the Single check below holds.
            ba.Delete("O'Neil Summary", "1A");
            ba.Insert("O'Neil Summary", "1A", @"C:\templates\o'neil");
            var rows = ba.Get("O'Neil Summary", "1A").Tables[0].Rows;
            Assert.Single(rows.Cast<DataRow>());
            Assert.Equal(@"C:\templates\o'neil", rows[0]["path"]);
            // The same name with the second key changed to 3A must not match, so Get filters on
            // both values.
            Assert.Empty(ba.Get("O'Neil Summary", "3A").Tables[0].Rows.Cast<DataRow>());
            ba.Delete("O'Neil Summary", "1A");
            Assert.Empty(ba.Get("O'Neil Summary", "1A").Tables[0].Rows.Cast<DataRow>());
        }

        [Fact]
        public void TestDataResolutionKeepsTheLatestRun()
        {
            var ba = new TestDataResolutionBa(_db);
            // A fresh root id keeps these rows apart from rows written by earlier runs in the
            // shared database.
            var rootId = Guid.NewGuid().ToString();
            var first = new DateTime(2024, 1, 2, 3, 4, 5);
            var latest = first.AddHours(1);
            foreach (var run in new[] { first, latest })
                ba.Insert(new TestDataResolution
                {
                    RootId = rootId, XPath = "/cda:ClinicalDocument/cda:title", Value = "Mr O'Brien", TestSet = "Set 1",
                    ConfLevel = "1A", MessageType = "Discharge Summary", RefTitle = "DS-1", ActualResult = "Fail", RunDateTime = run
                });
            // A later run under another test set makes the root's overall latest run differ from
            // the latest Set 1 run, and the two GetRunDateTime calls below tell these apart.
            ba.Insert(new TestDataResolution { RootId = rootId, XPath = "", Value = "", TestSet = "Set 2", RunDateTime = latest.AddDays(1) });

            Assert.Equal(latest.AddDays(1), ba.GetRunDateTime(rootId));
            // With message type, level and set given, only the two Set 1 rows count, so the answer
            // is first plus one hour rather than the Set 2 row a day later.
            Assert.Equal(latest, ba.GetRunDateTime(rootId, "Discharge Summary", "1A", "Set 1"));

            var row = ba.GetAll(rootId, latest).Single();
            Assert.Equal("Mr O'Brien", row.Value);
            Assert.Equal("DS-1", row.RefTitle);
            row.OverrideResult = "Pass";
            row.AssessmentComments = "Checked by hand";
            ba.Update(row);

            var updated = ba.GetAll(rootId, latest).Single();
            Assert.Equal("Pass", updated.OverrideResult);
            Assert.Equal("Checked by hand", updated.AssessmentComments);
            // Update changed only the latest row; the earlier run's row reads back an empty
            // override, not null.
            Assert.Equal("", ba.GetAll(rootId, first).Single().OverrideResult);
        }

        [Fact]
        public void TermDataResolutionReadsRunTimesAndSavesOverrides()
        {
            var rootId = Guid.NewGuid().ToString();
            var run = new DateTime(2024, 5, 6, 7, 8, 9);
            // The row is written with plain SQL because the test then needs its generated id, read
            // back by root id, to pass to Update.
            _db.ExecuteNonQuery("INSERT INTO TermDataResolution (RootId, actual_result, runDateTime) VALUES (@root, 'Fail', @run)",
                new List<DbParameter> { new SqlCeParameter("@root", SqlDbType.NVarChar) { Value = rootId }, new SqlCeParameter("@run", SqlDbType.DateTime) { Value = run } });
            var id = Convert.ToInt32(_db.ExecuteScalar("SELECT id FROM TermDataResolution WHERE RootId = @root",
                new List<DbParameter> { new SqlCeParameter("@root", SqlDbType.NVarChar) { Value = rootId } }));

            var ba = new TermDataResolutionBa(_db);
            Assert.Equal(run, ba.GetRunDateTime(rootId));
            // A root with no rows yields the current time, so the check allows a one-minute margin
            // because the exact moment cannot be matched.
            Assert.True((DateTime.Now - ba.GetRunDateTime("unknown root")).TotalMinutes < 1);

            // A Fail status overridden to Pass is stored as the text Pass in override_result.
            ba.Update(new TestCaseResult { Id = id, Status = TestCaseStatus.Fail, OverrideStatus = TestCaseStatus.Pass, AssessmentComments = "Code is in the draft release" });
            var row = _db.Fill("SELECT actual_result, override_result, assessment_comments FROM TermDataResolution WHERE id = " + id).Tables[0].Rows[0];
            Assert.Equal("Pass", row["override_result"]);
            Assert.Equal("Code is in the draft release", row["assessment_comments"]);

            var cases = new[] { new TestCaseResult { Status = TestCaseStatus.Pass } };
            // When built on a Result instead of the database, GetAll hands back the very TestCases
            // collection, or an empty list when none is set.
            Assert.Same(cases, new TermDataResolutionBa(new Result { TestCases = cases }).GetAll());
            Assert.Empty(new TermDataResolutionBa(new Result()).GetAll());
        }

        [Fact]
        public void UserSettingsSaveAndFallBackToDefaults()
        {
            var ba = new UserDataBa(_db);
            // A blank temp folder and an empty acceptTC are saved so that Get must replace them
            // with the default folder and 0.
            ba.Save(new UserData { tempDir = " ", acceptTC = "", clientId = "client", clientSecret = "it's secret" });
            var read = ba.Get(@"C:\default");
            Assert.Equal(@"C:\default", read.tempDir);
            Assert.Equal("0", read.acceptTC);
            Assert.Equal("it's secret", read.clientSecret);
            Assert.Equal("", read.clientDownloadDir);
            Assert.Equal("", read.errorMessage);

            // A database file that does not exist still yields an object: Get reports the problem
            // in errorMessage and keeps the defaults.
            var missing = new UserDataBa(new SqlCeHelper("Data Source = Data\\Missing.sdf;")).Get(@"C:\default");
            Assert.NotEqual("", missing.errorMessage);
            Assert.Equal("0", missing.acceptTC);
        }

        [Fact]
        public void SqlCeHelperReadsWithParameters()
        {
            // Deleting the name first keeps the reader check at exactly one row across repeated
            // runs.
            _db.ExecuteNonQuery("DELETE FROM tbl_codeSystems WHERE CodeSystemName = 'Helper test'");
            _db.ExecuteNonQuery("INSERT INTO tbl_codeSystems (CodeSystemName, CodeSystemVersion, CodeSystem) VALUES ('Helper test', 'v1', '1.2.3')");
            var names = new List<string>();
            _db.ExecuteReader("SELECT CodeSystem FROM tbl_codeSystems WHERE CodeSystemName = @name",
                rdr => names.Add(rdr.GetString(0)), new List<DbParameter> { new SqlCeParameter("@name", SqlDbType.NVarChar) { Value = "Helper test" } });
            Assert.Equal(new[] { "1.2.3" }, names);
            // Database errors reach the caller as exceptions rather than being swallowed.
            Assert.ThrowsAny<Exception>(() => _db.ExecuteNonQuery("SELECT * FROM no_such_table"));
        }
    }
}
