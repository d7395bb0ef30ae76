/*
 * Schematron validation with its report, the remote validation service, the template package
 * check, terminology validation with its report, and the CSV run reports.
 */
using System.Collections.Generic;
using System.Data.Common;
using System.Data.SqlServerCe;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using System.Xml;
using Torvirix.CDAValidation.Entity;
using Torvirix.CDAValidation.ValidationLibrary;
using Torvirix.DatabaseHelper.DatabaseHelper;
using Torvirix.Stubs;
using Xunit;

namespace Torvirix.CDAValidation.Tests
{
    /// <summary>
    /// These tests write into the shared terminology database and into folders under testdata, and
    /// they rely on the template package and CDA documents built by TestData.
    /// </summary>
    public class ValidationTests
    {
        [Fact]
        public void SchematronValidationWritesTheReport()
        {
            var package = TestData.TemplatePackage("schematron");
            var cda = TestData.Cda(Path.Combine(package, "case1_CDA.xml"));
            // The file holds the entity "&amp;", so the attribute value is "42 & 43", and the
            // report file must escape it again for the check further down.
            File.WriteAllText(cda, File.ReadAllText(cda).Replace("extension='42'", "extension='42 &amp; 43'"));
            var reportFile = Path.Combine(package, "report.xml");
            // Level "1A" makes the validator pick ccd-1A.sch from the package.
            var validator = new ValidatorBase("Referral", package, reportFile, cda, "1A");

            // A document held open against writers is still read, with no message box.
            var boxes = new List<string>();
            // A WinForms timer only ticks while a message loop runs, and a modal message box runs
            // one, so any box shown during Validate is recorded and closed instead of hanging the
            // test.
            var closer = new Timer { Interval = 500 };
            closer.Tick += (sender, args) => Application.OpenForms.Cast<Form>().ToList().ForEach(form => { boxes.Add(form.Text); form.Close(); });
            closer.Start();
            // FileShare.Read lets other readers in but refuses writers, so Validate has to open
            // the document for reading only to succeed.
            using (new FileStream(cda, FileMode.Open, FileAccess.Read, FileShare.Read))
                Assert.True(validator.Validate(true));
            closer.Stop();
            Assert.Empty(boxes);

            // The three come from two failed asserts, effectiveTime and the observation code, and
            // one fired report, which the header splits into two issues and one warning.
            Assert.Equal(3, validator.Result.TotalErrorCount);
            var header = validator.Result.ResultXml.SelectSingleNode("/Report/ReportHeader");
            Assert.Equal("1", header["WarningCount"].InnerText);
            Assert.Equal("2", header["IssuesCount"].InnerText);
            Assert.Equal("False", header["ResultOfTest"].InnerText);
            Assert.Contains("Id extension 42 &amp; 43 is set", File.ReadAllText(reportFile));

            // MarkUpResults rewrites each issue into display markup, numbered with its test
            // expression, and the message stays escaped inside the content div.
            ValidatorHelper.MarkUpResults(validator.Result.ResultXml, "Signature valid");
            Assert.Contains("Issue #1 - cda:effectiveTime", validator.Result.ResultXml.OuterXml);
            Assert.Contains("<div class=\"content\">Id extension 42 &amp; 43 is set</div>", validator.Result.ResultXml.OuterXml);
        }

        [Fact]
        public void SchematronValidationWithoutRuleFileFails()
        {
            var package = TestData.TemplatePackage("schematron-missing");
            var cda = TestData.Cda(Path.Combine(package, "case1_CDA.xml"));
            // Level "3B" names ccd-3B.sch, which the template package does not contain.
            var validator = new ValidatorBase("Referral", package, Path.Combine(package, "report.xml"), cda, "3B");

            // Without the rule file Validate returns false, sets a result string and leaves
            // ResultXml null.
            Assert.False(validator.Validate(false));
            Assert.NotNull(validator.Result.ResultString);
            Assert.Null(validator.Result.ResultXml);
        }

        [Fact]
        public void ValidationServiceChecksThePostedDocument()
        {
            var package = TestData.TemplatePackage("service");
            var cda = TestData.Cda(Path.Combine(package, "case1_CDA.xml"));
            // The stub listens on this local URL and answers from the template package; disposing
            // it at the end of the using block stops it.
            using (var service = new ValidationServiceStub("http://localhost:8785/ValidationService/Api/CheckCDA/", package))
            {
                service.Start();

                // "ccd-1A" names the schematron to run, giving the same three results as the local
                // run, with the fired report as the second issue.
                var result = ValidationService.ValidateCdaUsingValidationService(cda, "ccd-1A");
                Assert.Equal(3, result.SchematronErrors.Count);
                Assert.Equal("WARNING", result.SchematronResults.SelectSingleNode("/issues/issue[2]/flag").InnerText);

                // An unknown schematron name makes the call return null rather than an empty
                // result.
                Assert.Null(ValidationService.ValidateCdaUsingValidationService(cda, "ccd-9Z"));
            }
        }

        [Fact]
        public void TemplatePackageCheck()
        {
            var package = TestData.TemplatePackage("template");

            Assert.True(new TemplateValidation(package).Validate("1A"));

            var otherLevel = new TemplateValidation(package);
            // The package holds only a 1A rule file, so asking for 3A fails with a "does not
            // support" message.
            Assert.False(otherLevel.Validate("3A"));
            Assert.Contains("does not support", otherLevel.Result.ResultString);

            // The TEMPLATE folder lacks the layout that TemplatePackage builds above it, so it is
            // reported as an invalid directory structure.
            var notAPackage = new TemplateValidation(Path.Combine(package, "TEMPLATE"));
            Assert.False(notAPackage.Validate("1A"));
            Assert.Contains("Directory structure is invalid", notAPackage.Result.ResultString);
        }

        private static void AddConcept(DbHelper db, string code, string displayName, string caseSensitive)
        {
            // The row is deleted before it is inserted so that repeated runs leave a single row
            // per code.
            db.ExecuteNonQuery("DELETE FROM tbl_conceptqry WHERE code = @code", new List<DbParameter> { new SqlCeParameter("@code", code) });
            db.ExecuteNonQuery("INSERT INTO tbl_conceptqry (code, codesystem, codesystemname, codesystemversion, displayName, referenceSet, caseSensitive) " +
                               "VALUES (@code, '2.16.840.1.113883.6.96', 'SNOMED CT-AU', 'test', @display, '', @case)",
                new List<DbParameter> { new SqlCeParameter("@code", code), new SqlCeParameter("@display", displayName), new SqlCeParameter("@case", caseSensitive) });
        }

        /// <summary>The results of the items whose path finds something in the document.</summary>
        private static Result ValidateTerminology(string name, string code, string displayName)
        {
            var folder = TestData.Folder(name);
            var ctx = new ValidationContext(folder) { LocalFileToValidate = TestData.Cda(Path.Combine(folder, "case1_CDA.xml"), code, displayName), MessageType = "Referral" };
            var result = new OtherTerminologyValidator().Validate(ctx);
            // Items that did not run are dropped, which leaves one result for each of the
            // document's two value elements.
            result.TestCases = result.TestCases.Where(t => t.Status != TestCaseStatus.NotRun).ToList();
            return result;
        }

        [Fact]
        public void TerminologyValidationWritesTheReport()
        {
            // A caseSensitive value of "0" lets the display name match in any casing.
            AddConcept(new SqlCeHelper(TestData.TerminologyDb), "10001", "Heart attack", "0");

            var result = ValidateTerminology("terminology", "10001", "heart ATTACK");

            var run = result.TestCases.ToList();
            // The first value passes despite its casing; the second value's code is not in the
            // table and gives a warning.
            Assert.Equal(new TestCaseStatus?[] { TestCaseStatus.Pass, TestCaseStatus.Warning }, run.Select(t => t.Status));
            Assert.Contains("not found", run[1].ErrorMessage);
            // The result file name is derived from the "case1" document name.
            Assert.EndsWith("case1_Other_Terminology_Validations.xml", result.ResultFileName);
            Assert.True(File.Exists(result.ResultFileName));
            Assert.Contains("Other Terminology Validation", result.ResultXml.OuterXml);
            // The warning row is found through its Warning.png image, whose Result text reads
            // "Warning".
            Assert.Equal("Warning", result.ResultXml.SelectSingleNode("//Result[image/IMG/@src='Warning.png']/text()").Value);
        }

        [Fact]
        public void TerminologyDisplayNameChecks()
        {
            var db = new SqlCeHelper(TestData.TerminologyDb);
            // With caseSensitive "1", only the exact casing of the stored term passes.
            AddConcept(db, "10002", "Heart attack", "1");

            // A case-sensitive term with other casing, and a display name that differs.
            Assert.Equal(TestCaseStatus.Warning, ValidateTerminology("terminology-case", "10002", "heart attack").TestCases.First().Status);
            Assert.Equal(TestCaseStatus.Warning, ValidateTerminology("terminology-display", "10002", "Stroke").TestCases.First().Status);
            Assert.Equal(TestCaseStatus.Pass, ValidateTerminology("terminology-exact", "10002", "Heart attack").TestCases.First().Status);
        }

        [Fact]
        public void CsvReportsAppendOneRowPerRun()
        {
            var folder = TestData.Folder("csv");
            var ctx = new ValidationContext(folder) { TxtFileName = Path.Combine(folder, "run.txt"), DocumentRootId = "1.2.36.1", DocumentExtId = "42", LocalFileToValidate = TestData.Cda(Path.Combine(folder, "case1_CDA.xml")) };
            ctx.Reset();
            ctx.SchematronValidationResult.TotalErrorCount = 2;
            ctx.SchematronValidationResult.ResultXml = new XmlDocument();
            ctx.SchematronValidationResult.ResultXml.LoadXml("<Report><Results><issue><message>Missing title</message><test>cda:title</test><flag>WARNING</flag></issue></Results></Report>");

            // Two appends give three lines in report.tsv; the test expects the header line to come
            // with the first call, whose flag is true, and the second call to add only its own
            // row.
            Assert.True(CsvReport.AppendResults(ctx, true));
            Assert.True(CsvReport.AppendResults(ctx, false));

            var rows = File.ReadAllLines(Path.Combine(folder, "report.tsv"));
            Assert.Equal(3, rows.Length);
            // Field 18 of the first data row holds the overall outcome, "Fail" here because the
            // schematron error count is above zero.
            Assert.Equal("Fail", rows[1].Split('\t')[18]);
            Assert.Equal("2", rows[2].Split('\t')[10]);
            // The issue messages from the schematron result go into analysis.tsv, not into
            // report.tsv.
            Assert.Contains("Missing title", File.ReadAllText(Path.Combine(folder, "analysis.tsv")));
        }
    }
}
