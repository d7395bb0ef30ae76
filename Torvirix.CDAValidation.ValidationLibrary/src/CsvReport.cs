/*
 * Records one validation run in tab-separated report files kept in the folder of the run's text
 * output file. Every call adds a summary row to report.tsv. That row holds error and warning
 * counts per validation stage and an overall Pass or Fail. On request, the call also adds to
 * analysis.tsv one row per issue read from the template schematron, additional-rule and packaging
 * result XML. A file gets its header row only when it does not yet exist, so rows build up across
 * runs. Missing stage results on the context are replaced with empty Result objects before use,
 * which changes the context passed in.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Linq;
using System.Xml.XPath;
using Torvirix.CDAValidation.Entity;
using Torvirix.VendorLibrary.PCEHR;
using System.Text.RegularExpressions;

namespace Torvirix.CDAValidation.ValidationLibrary {
    public class CsvReport {

        private static readonly string delimiter = "\t";

        /// <summary>
        /// Returns false if either write throws. report.tsv is written first, so a failure while
        /// writing analysis.tsv still leaves the summary row in place.
        /// </summary>
        public static bool AppendResults(ValidationContext ctx, bool doAnalysisReport) {
            var retval = true;

            try {
                // append on test report
                AppendResult("report.tsv", ctx,true);

                // optional - analysis report
                if (doAnalysisReport)
                    AppendResult("analysis.tsv", ctx, false);

            }
            catch (Exception) {
                retval = false;
            }
            return retval;
        }

        /// <summary>
        /// CsvFile arrives as a bare file name and is placed in the directory of ctx.TxtFileName.
        /// For example, C:\out\run.txt with report.tsv gives C:\out\report.tsv. The header step
        /// must run before any row is appended.
        /// </summary>
        public static void AppendResult(string CsvFile, ValidationContext ctx, bool report) {

            var fi = new FileInfo(ctx.TxtFileName);
            CsvFile = fi.DirectoryName + "\\" + CsvFile;
            CreateCsvIfNeeded(CsvFile, report);

            // A summary row is written as one string. The newline is joined as the last field, so
            // the row ends with a tab before the line break. Analysis rows come back already
            // joined and are written one per line, and an empty list writes no text.
            if (report) {
                var data = CreateReportCsvLine(ctx);
                data.Add(Environment.NewLine);

                var csvData = string.Join(delimiter, data);
                File.AppendAllText(CsvFile, csvData);
            }

            else {
                var data = CreateAnalysisCsvLine(ctx);
                File.AppendAllLines(CsvFile, data);
            }
        }

        /// <summary>
        /// Writes the header only when the file is absent. An existing file is appended to as it
        /// is, and its header is never compared with the current columns.
        /// </summary>
        public static void CreateCsvIfNeeded(string file, bool report) {

            if (File.Exists(file))
                return;

            var headers = report ? CreateReportHeaders() : CreateAnalysisHeaders();
            headers.Add(Environment.NewLine);

            var csvHeaders = string.Join(delimiter, headers);
            File.AppendAllText(file, csvHeaders);

        }

        /// <summary>
        /// Field order matches CreateReportHeaders. The schematron counts fill the Template columns
        /// and the terminology counts fill the Reference Set columns. The other-terminology result
        /// gets no default above, so it must already be set on the context.
        /// </summary>
        private static IList<string> CreateReportCsvLine(ValidationContext ctx) {

            // just in case...
            if (ctx.PackageValidationResult == null)
                ctx.PackageValidationResult = new Result();
            if (ctx.SchematronValidationResult == null)
                ctx.SchematronValidationResult = new Result();
            if (ctx.TerminologyValidationResult == null)
                ctx.TerminologyValidationResult = new Result();
            if (ctx.AdditonalRulesValidationResult == null)
                ctx.AdditonalRulesValidationResult = new Result();

            var file = GetLocalFileName(ctx);
            // Summary is Fail when CountErrors finds any error or warning. CountErrors leaves out
            // the other-terminology counts that this same row reports.
            var summary = CountErrors(ctx) > 0 ? "Fail" : "Pass";

            var csvFields = new List<string> {
                file,
                DateTime.Now.ToString(),
                ctx.TemplateName,
                ctx.TemplateId,
                ctx.TemplateVersion,
                ctx.TemplateEffectiveDate,
                ctx.ConformanceLevel,
                ctx.TestContext,
                ctx.PackageValidationResult.TotalErrorCount.ToString(),
                ctx.PackageValidationResult.TotalWarningCount.ToString(),
                ctx.SchematronValidationResult.TotalErrorCount.ToString(),
                ctx.SchematronValidationResult.TotalWarningCount.ToString(),
                ctx.AdditonalRulesValidationResult.TotalErrorCount.ToString(),
                ctx.AdditonalRulesValidationResult.TotalWarningCount.ToString(),
                ctx.TerminologyValidationResult.TotalErrorCount.ToString(),
                ctx.TerminologyValidationResult.TotalWarningCount.ToString(),
                ctx.OtherTerminologyValidationResult.TotalErrorCount.ToString(),
                ctx.OtherTerminologyValidationResult.TotalWarningCount.ToString(),
                summary
            };

            return csvFields;

        }

        /// <summary>
        /// Builds analysis rows from the three result XML blocks in a fixed order: template
        /// schematron, then additional rules, then packaging. Any exception ends the build and
        /// reaches AppendResults, which then writes no analysis rows and returns false.
        /// </summary>
        private static IList<string> CreateAnalysisCsvLine(ValidationContext ctx) {
            var retval = new List<string>();

            // just in case...
            if (ctx.PackageValidationResult == null)
                ctx.PackageValidationResult = new Result();
            if (ctx.SchematronValidationResult == null)
                ctx.SchematronValidationResult = new Result();
            if (ctx.TerminologyValidationResult == null)
                ctx.TerminologyValidationResult = new Result();
            if (ctx.AdditonalRulesValidationResult == null)
                ctx.AdditonalRulesValidationResult = new Result();

            // The document is reloaded from its InnerXml into a fresh XmlDocument. The cda
            // prefix is bound to the HL7 namespace so that the XPath queries below can match
            // its namespaced elements.
            var originalDocument = new XmlDocument();
            originalDocument.LoadXml(ctx.XMLDocument().InnerXml);
            var ns = new XmlNamespaceManager(originalDocument.NameTable);
            ns.AddNamespace("cda", Constants.Hl7Ns);

            // get creation date and organisation name
            var nDate = originalDocument.SelectSingleNode("/cda:ClinicalDocument/cda:effectiveTime/@value", ns);
            // The organisation column falls back to 'Not Specified' when the custodian
            // organisation name is absent.
            var nOrg = originalDocument.SelectSingleNode("/cda:ClinicalDocument/cda:custodian/cda:assignedCustodian/cda:representedCustodianOrganization/cda:name", ns);
            var org = nOrg != null ? nOrg.InnerText : "Not Specified";

            // The document root id is converted for the second document id column. When the
            // extension id is non-empty, it is appended to both ids after '^'.
            XdsMetadataHelper.IdType? idUid;
            var oid = XdsMetadataHelper.UuidToOid(ctx.DocumentRootId,out idUid);


            // Report - template schematron errors
            if (ctx.SchematronValidationResult.ResultXml != null) {
                // Each issue element gives one row built from its first message, flattened to
                // one line. Tabs and line breaks become spaces, and a single pass turns each
                // double space into one.
                var xml = XElement.Load(ctx.SchematronValidationResult.ResultXml.CreateNavigator().ReadSubtree());
                var issues = xml.Descendants("issue").ToList();
                foreach (var issue in issues) {
                    var message = issue.Descendants("message").Select(cd => cd.Value).FirstOrDefault();
                    var comment = message.Replace(Environment.NewLine," ").Replace("\t"," ").Replace("\r"," ").Replace("\n"," ").Replace("  ", " ").Trim();
                    // These are nineteen fields in header order. Template rows are fixed at
                    // priority HIGH, type Template and classification ERROR. The date and time
                    // columns split effectiveTime after its eighth character; a 14-digit
                    // value, for example, gives 8 date digits and 6 time digits, and a shorter
                    // value leaves the time empty. Both columns read NA when the attribute is
                    // missing.
                    var fields = new List<string> {
                        "'" + (nDate!=null?nDate.Value.Substring(0,Math.Min(8,nDate.Value.Length)):"NA"),
                        "'" + (nDate!=null?nDate.Value.Substring(Math.Min(8,nDate.Value.Length)):"NA"),
                        "", "HIGH", "Template", "ERROR", ctx.TemplateName, ctx.ConformanceLevel, ctx.TemplateId,
                        ctx.DocumentRootId + (ctx.DocumentExtId!=""?"^" + ctx.DocumentExtId:""),
                        oid + (ctx.DocumentExtId!=""?"^" + ctx.DocumentExtId:""),
                        org,"'" + comment + "'","","","","","",""};
                    var line = string.Join(delimiter, fields);
                    retval.Add(line);
                }
            }

            // report - schematron information quality rules
            if (ctx.AdditonalRulesValidationResult.ResultXml != null) {
                var xml = XElement.Load(ctx.AdditonalRulesValidationResult.ResultXml.CreateNavigator().ReadSubtree());
                var issues = xml.Descendants("issue").ToList();
                // The service name is taken from the first ServiceName element anywhere in the
                // result, or is empty when there is none.
                var serviceName = xml.Descendants("ServiceName").ToList();
                var firstServiceName = serviceName.Count > 0 ? serviceName[0].Value : "";

                foreach (var issue in issues) {
                    var message = issue.Descendants("message").Select(cd => cd.Value).FirstOrDefault();
                    var flag = issue.Descendants("flag").Select(cd => cd.Value).FirstOrDefault();
                    var comment = message.Replace(Environment.NewLine, " ").Replace("\t", " ").Replace("\r", " ")
                        .Replace("\n", " ").Replace("  ", " ").Trim();
                    var impact = "";
                    // Priority is taken from a word in parentheses followed by a colon, with 1
                    // to 20 characters before the parenthesis. For example, 'Rule 7 (MEDIUM):
                    // text' gives MEDIUM.
                    var m = Regex.Match(comment, @"^.{1,20}\((\w+?)\)\:");
                    if (m.Success && m.Groups.Count > 1) {
                        impact = m.Groups[1].Value;
                    }
                    // The length guard keeps Substring(0, 10) in range. A comment whose first
                    // ten characters contain '(Line:' is set to HIGH, overriding the regex
                    // match.
                    if (comment.Length > 9 && comment.Substring(0, 10).Contains("(Line:"))
                        impact = "HIGH";
                    // Classification is the issue's flag, or ERROR when the flag is missing or
                    // empty. The conformance and template id columns stay empty for these
                    // rows.
                    var fields = new List<string> {
                        "'" + (nDate!=null?nDate.Value.Substring(0,Math.Min(8,nDate.Value.Length)):"NA"),
                        "'" + (nDate!=null?nDate.Value.Substring(Math.Min(8,nDate.Value.Length)):"NA"), 
                        "", impact ?? "", "Conformance", string.IsNullOrEmpty(flag)?"ERROR":flag, ctx.TemplateName, "", "",
                        ctx.DocumentRootId + (ctx.DocumentExtId!=""?"^" + ctx.DocumentExtId:""),
                        oid + (ctx.DocumentExtId!=""?"^" + ctx.DocumentExtId:""),
                        org,"'" + comment + "'","","","","","",""};
                    var line = string.Join(delimiter, fields);
                    // A row is dropped only when the service name starts with 'Information
                    // Quality Rules' and the comment also starts with the incomplete
                    // ClinicalDocument message. Every other issue is kept.
                    if (!firstServiceName.StartsWith("Information Quality Rules") || (!comment.StartsWith("(Line:2 Pos:2) The element 'ClinicalDocument' in namespace 'urn:hl7-org:v3' has incomplete content")))
                        retval.Add(line);
                }
            }

            // Report - xml packager errors
            if (ctx.PackageValidationResult.ResultXml != null) {
                var xml = XElement.Load(ctx.PackageValidationResult.ResultXml.CreateNavigator().ReadSubtree());
                var testDataItems = xml.Descendants("TestDataItem").ToList();
                foreach (var issue in testDataItems) {
                    var reference = issue.Descendants("Reference").Select(cd => cd.Value).FirstOrDefault();
                    var description = issue.Descendants("Description").Select(cd => cd.Value).FirstOrDefault();
                    var message = issue.Descendants("Message").Select(cd => cd.Value).FirstOrDefault();
                    var rating = issue.Descendants("Rating").Select(cd => cd.Value).FirstOrDefault();
                    // A packaging item gives no row when it has no description or message, or
                    // when its message starts with Pass or Not Run.
                    if (description==null || message==null || message.StartsWith("Pass") || message.StartsWith("Not Run"))
                        continue;
                    // The comment reads 'reference: description: message', flattened to one
                    // line. A missing reference leaves the text before the first colon blank.
                    var comment = (reference + ": " + description + ": " + message).Replace(Environment.NewLine, " ")
                    .Replace("\t", " ").Replace("\r", " ").Replace("\n", " ").Replace("  ", " ").Trim();
                    // Priority is the item's Rating, or empty when there is none. Type is
                    // Packaging.
                    var fields = new List<string> {
                        "'" + (nDate!=null?nDate.Value.Substring(0,Math.Min(8,nDate.Value.Length)):"NA"),
                        "'" + (nDate!=null?nDate.Value.Substring(Math.Min(8,nDate.Value.Length)):"NA"),
                        "", rating ?? "", "Packaging", "ERROR", ctx.TemplateName, "", "",
                        ctx.DocumentRootId + (ctx.DocumentExtId!=""?"^" + ctx.DocumentExtId:""),
                        oid + (ctx.DocumentExtId!=""?"^" + ctx.DocumentExtId:""),
                        org,"'" + comment + "'","","","","","",""};
                    var line = string.Join(delimiter, fields);
                    retval.Add(line);
                }
            }

            return retval;
        }

        /// <summary>
        /// Order must match CreateReportCsvLine field for field, because rows are written
        /// positionally.
        /// </summary>
        public static IList<string> CreateReportHeaders() {

            var csvHeaders = new List<string> {
                "Input File Name","Test Date","Template Name","Template Id",
                "Template Version","Template Effective Date","Conformance Level","Test Context",
                "Package Errors","Package Warnings","Template Errors","Template Warnings",
                "Additional Rules Issues", "Additional Rules Warnings",
                "Reference Set Errors","Reference Set Warnings",
                "Other Terminology Errors","Other Terminology Warnings","Summary"
            };
            return csvHeaders;
        }

        /// <summary>
        /// Order must match the field lists built in CreateAnalysisCsvLine, which always leave the
        /// first ID column and the last six columns empty.
        /// </summary>
        public static IList<string> CreateAnalysisHeaders() {

            var csvHeaders = new List<string> {
                "Document Creation Date", "Document Creation Time", "Error ID", "Priority", 
               "Error Type",
               "Error Classification", "Document Type", "Conformance Level", "Template Package ID", 
               "CDA Document Id", "MyHR Document Id", "Site Impacted in Sample", "Error", 
               "Conformance Specification", "Guidance", "XML Evidence", "Proposed Vendor Action", 
               "Timeframe For Completion", "Expected Version Containing Fix"
            };

            return csvHeaders;
        }

        /// <summary>
        /// Takes the last backslash-separated segment of the path and removes its final four
        /// characters. For example, C:\in\doc1.xml gives doc1. A path ending in a backslash gives
        /// an empty string.
        /// </summary>
        private static string GetLocalFileName(ValidationContext ctx) {

            var file = ctx.LocalFileToValidate.Split('\\').LastOrDefault();
            if (file != "") {
                file = file.Remove(file.Length - 4);
            }
            return file;
        }


        /// <summary>
        /// Sums errors and warnings across the package, schematron, additional-rules and
        /// terminology results. Any non-zero total makes the summary Fail.
        /// </summary>
        private static int CountErrors(ValidationContext ctx) {
            return ctx.PackageValidationResult.TotalErrorCount
                   + ctx.PackageValidationResult.TotalWarningCount
                   + ctx.SchematronValidationResult.TotalErrorCount
                   + ctx.SchematronValidationResult.TotalWarningCount
                   + ctx.AdditonalRulesValidationResult.TotalErrorCount
                   + ctx.AdditonalRulesValidationResult.TotalWarningCount
                   + ctx.TerminologyValidationResult.TotalErrorCount
                   + ctx.TerminologyValidationResult.TotalWarningCount;
        }

    }
}
