/*
 * Validates a clinical document file against a Schematron rule set chosen by conformance level,
 * then builds and saves an XML report of the outcome. A caller constructs the object with the file
 * paths and level, calls Validate, and then reads Result. Validate loads the document, runs
 * SchematronChecker on a dedicated thread and waits for it, and passes the check result to
 * CreateResultFile. That method writes the report to disk and returns it, and Validate then copies
 * the report, its file name and its ErrorCount into the shared Result.
 */
using System;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using System.Xml;
using Torvirix.CDAValidation.Entity;
using Torvirix.Rp.Schematron;
using Torvirix.Utilities.XmlHelper;

namespace Torvirix.CDAValidation.ValidationLibrary
{
    public class ValidatorBase
    {
        /// <summary>
        /// Selects the rule file through CcdPath and also appears in the report's ServiceName.
        /// </summary>
        private readonly string _conformanceLevel;
        private readonly string _product;
        private readonly Result _result;

        /// <summary>
        /// Path the report is saved to, overwriting any existing file, and the name handed back in
        /// Result.ResultFileName.
        /// </summary>
        private readonly string _resultFilename;
        /// <summary>
        /// Template location passed to SchematronChecker as the first argument of every check.
        /// </summary>
        private readonly string _runPath;
        private readonly string _xmlValidateFileName;
        /// <summary>
        /// Set only by the six-argument constructor; when it is non-null, it replaces the
        /// level-based rule file from CcdPath.
        /// </summary>
        private string _specifiedCcdPath;

        /// <summary>
        /// Only stores its arguments; no file is read or checked until Validate runs.
        /// </summary>
        public ValidatorBase(string product,
                             string templateLocation,
                             string resultFileName,
                             string fileToValidate,
                             string conformanceLevel)
        {
            _result = new Result();
            _product = product;
            _conformanceLevel = conformanceLevel;
            _resultFilename = resultFileName;
            _runPath = templateLocation;
            _xmlValidateFileName = fileToValidate;
        }

        public ValidatorBase(string product,
                             string templateLocation,
                             string resultFileName,
                             string fileToValidate,
                             string conformanceLevel,
                             string ccdPath) : this(product,
                                                    templateLocation,
                                                    resultFileName,
                                                    fileToValidate,
                                                    conformanceLevel)
        {
            _specifiedCcdPath = ccdPath;
        }

        /// <summary>
        /// Maps the conformance level to a rule file name, and every branch yields "ccd-" + level +
        /// ".sch". For example, "3A" gives "ccd-3A.sch" and an unlisted "4" gives "ccd-4.sch"
        /// through the default branch. A null level also falls to default and gives "ccd-.sch".
        /// </summary>
        public string CcdPath
        {
            get
            {
                string newCcdPath;

                switch (_conformanceLevel)
                {
                    case "Schema":
                        newCcdPath = "ccd-schema.sch";
                        break;
                    case "1A":
                        newCcdPath = "ccd-1A.sch";
                        break;
                    case "1B":
                        newCcdPath = "ccd-1B.sch";
                        break;
                    case "2":
                        newCcdPath = "ccd-2.sch";
                        break;
                    case "3A":
                        newCcdPath = "ccd-3A.sch";
                        break;
                    case "3B":
                        newCcdPath = "ccd-3B.sch";
                        break;
                    default:
                        newCcdPath = "ccd-" + _conformanceLevel + ".sch";
                        break;
                }

                return newCcdPath;
            }
        }

        public Result Result
        {
            get
            {
                return _result;
            }
        }

        /// <summary>
        /// Returns false when the document does not load or the checker throws (with the message
        /// in Result.ResultString), or when the report's ErrorCount cannot be read or parsed.
        /// Otherwise it returns true even if errors were found, so callers must read
        /// Result.TotalErrorCount for the verdict.
        /// </summary>
        public bool Validate(bool forceRecompile)
        {
            // The parsed document is used only for the TestObject copy in the report; the checker
            // reads the file again by path.
            XmlDocument xmlDoc = null;

            if (File.Exists(_xmlValidateFileName))
            {
                try
                {
                    xmlDoc = new XmlDocument();

                    using (var fs = new FileStream(_xmlValidateFileName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                    {
                        xmlDoc.Load(fs);
                    }
                }
                catch (Exception loadException)
                {
                    // A load failure shows a modal message box, and Validate then returns false
                    // with the load error in Result.ResultString, writing no report.
                    _ = MessageBox.Show((_xmlValidateFileName + " is not a valid xml file"), "XML Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    _result.ResultString = loadException.Message;
                    return false;
                }
            }

            Exception schematronCheckerException = null;
            SchematronCheckResult validationResult = null;

            // The check runs on its own thread with a 2 MB maximum stack, and Join keeps the call
            // synchronous. An exception on that thread would not reach this method by itself, so
            // it is stored in a local and examined after Join.
            var schematronCheckerThread = new Thread(() =>
            {
                try
                {
                    if (_specifiedCcdPath != null)
                    {
                        validationResult = SchematronChecker.CheckFromFile(_runPath, _specifiedCcdPath, _xmlValidateFileName, forceRecompile);
                    }
                    else
                    {
                        validationResult = SchematronChecker.CheckFromFile(_runPath, CcdPath, _xmlValidateFileName, forceRecompile);
                    }
                }
                catch (Exception schematronCheckerThreadException)
                {
                    schematronCheckerException = schematronCheckerThreadException;
                }
            }, 2097152);

            schematronCheckerThread.Start();
            schematronCheckerThread.Join();

            // A checker failure leaves ResultXml, ResultFileName and TotalErrorCount unset and
            // writes no report.
            if (schematronCheckerException != null)
            {
                _result.ResultString = schematronCheckerException.Message;
                return false;
            }

            // Also saves the report to _resultFilename before Result is filled in.
            var resultXmlData = CreateResultFile(validationResult, xmlDoc);

            try
            {
                _result.ResultXml = resultXmlData;
                _result.ResultFileName = _resultFilename;

                try
                {
                    // The XmlNodeList indexer returns null when no ErrorCount element exists, so
                    // the null check below covers that case. A non-numeric value makes int.Parse
                    // throw, which is caught below.
                    var testElement = resultXmlData.GetElementsByTagName("ErrorCount")[0];
                    if (testElement != null)
                    {
                        _result.TotalErrorCount = int.Parse(testElement.InnerText);
                    }
                }
                catch (Exception ex1)
                {
                    Console.WriteLine("Error: XML Input is invalid!");
                    Console.WriteLine(ex1.Message);
                    return false;
                }

                return true;
            }
            catch (Exception ex)
            {
                _result.ResultString = ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Builds a Report element holding a ReportHeader, two Results sections and a TestObject.
        /// It saves the report, truncating any existing file, and then returns it.
        /// </summary>
        private XmlDocument CreateResultFile(SchematronCheckResult result, XmlDocument xmlDocumenttoValidate)
        {
            var xmlDoc = new XmlDocument();

            var report = xmlDoc.CreateElement("Report");

            _ = xmlDoc.AppendChild(report);

            var reportHeader = xmlDoc.CreateElement("ReportHeader");
            _ = report.AppendChild(reportHeader);

            var validationStatus = xmlDoc.CreateElement("ValidationStatus");

            validationStatus.InnerText = "Complete";

            _ = reportHeader.AppendChild(validationStatus);

            var serviceName = xmlDoc.CreateElement("ServiceName");

            serviceName.InnerText = $"{_product} - {_conformanceLevel}";

            _ = reportHeader.AppendChild(serviceName);

            var serviceProvider = xmlDoc.CreateElement("ServiceProvider");

            serviceProvider.InnerText = "Example Records Bureau";

            _ = reportHeader.AppendChild(serviceProvider);

            var standardType = xmlDoc.CreateElement("StandardType");

            standardType.InnerText = "CDA R2";

            _ = reportHeader.AppendChild(standardType);

            var currentDateTime = DateTime.Now;

            var dateOfTest = xmlDoc.CreateElement("DateOfTest");

            // The month abbreviation follows the current culture, because no culture is passed.
            dateOfTest.InnerText = $"{currentDateTime.ToString("dd-MMM-yyyy")}";

            _ = reportHeader.AppendChild(dateOfTest);

            var timeOfTest = xmlDoc.CreateElement("TimeOfTest");

            // "zzz" appends the local UTC offset in hours and minutes, such as +02:00.
            timeOfTest.InnerText = $"{currentDateTime.ToString("HH:mm:ss zzz")}";

            _ = reportHeader.AppendChild(timeOfTest);

            // Each XPath selects issue children of the Schematron results' root issues element
            // whose flag child equals the given text exactly, so case differences are not counted.
            var warningCount = result.SchematronResults.SelectNodes("./issues/issue[flag='WARNING']").Count;
            var recommendationCount = result.SchematronResults.SelectNodes("./issues/issue[flag='RECOMMENDATION']").Count;
            var hintCount = result.SchematronResults.SelectNodes("./issues/issue[flag='HINT']").Count;
            var findingCount = result.SchematronResults.SelectNodes("./issues/issue[flag='FINDING']").Count;

            // For example, 3 schema errors and 10 Schematron errors give errorCount 13. With 4
            // warnings and 1 hint flagged, issuesCount becomes 13 - 4 - 0 - 1 - 0 = 8.
            var errorCount = (result.SchemaErrors.Count + result.SchematronErrors.Count);
            var issuesCount = errorCount - warningCount - recommendationCount - hintCount - findingCount;

            var resultOfTest = xmlDoc.CreateElement("ResultOfTest");

            // "True" only when both the schema and Schematron error lists are empty; the flagged
            // counts do not affect it.
            resultOfTest.InnerText = (errorCount == 0) ? "True" : "False";

            _ = reportHeader.AppendChild(resultOfTest);

            var issuesCountNode = xmlDoc.CreateElement("IssuesCount");

            issuesCountNode.InnerText = issuesCount.ToString();

            _ = reportHeader.AppendChild(issuesCountNode);

            var errorCountNode = xmlDoc.CreateElement("ErrorCount");

            errorCountNode.InnerText = errorCount.ToString();

            _ = reportHeader.AppendChild(errorCountNode);

            var warningCountNode = xmlDoc.CreateElement("WarningCount");

            warningCountNode.InnerText = warningCount.ToString();

            _ = reportHeader.AppendChild(warningCountNode);

            var hintCountNode = xmlDoc.CreateElement("HintCount");

            hintCountNode.InnerText = hintCount.ToString();

            _ = reportHeader.AppendChild(hintCountNode);

            var recommendationCountNode = xmlDoc.CreateElement("RecommendationCount");

            recommendationCountNode.InnerText = recommendationCount.ToString();

            _ = reportHeader.AppendChild(recommendationCountNode);

            var findingCountNode = xmlDoc.CreateElement("FindingCount");

            findingCountNode.InnerText = findingCount.ToString();

            _ = reportHeader.AppendChild(findingCountNode);

            var schematronResultNode = xmlDoc.CreateElement("Results");

            var schematronSeverityAttribute = xmlDoc.CreateAttribute("severity");

            schematronSeverityAttribute.Value = "#ALL";

            _ = schematronResultNode.Attributes.Append(schematronSeverityAttribute);

            // Copies the children of the Schematron results' root, not the root itself, under a
            // Results element marked "#ALL".
            schematronResultNode.InnerXml = result.SchematronResults.DocumentElement.InnerXml;

            _ = report.AppendChild(schematronResultNode);

            var schemaViolationResultNode = xmlDoc.CreateElement("Results");

            var schemaViolationSeverityAttribute = xmlDoc.CreateAttribute("severity");

            schemaViolationSeverityAttribute.Value = "schemaViolation";

            _ = schemaViolationResultNode.Attributes.Append(schemaViolationSeverityAttribute);

            // Each schema error becomes an issue with one message, prefixed with its line and
            // position, for example "(Line:12 Pos:5) ...".
            foreach (SchemaError schemaError in result.SchemaErrors)
            {
                var issueX = xmlDoc.CreateElement("issue");
                var msgX = xmlDoc.CreateElement("message");
                msgX.InnerText = $"(Line:{schemaError.Line.ToString()} Pos:{schemaError.Position.ToString()}) {schemaError.Message}";
                _ = issueX.AppendChild(msgX);
                _ = schemaViolationResultNode.AppendChild(issueX);
            }

            _ = report.AppendChild(schemaViolationResultNode);

            var cdaDocumentNode = xmlDoc.CreateElement("TestObject");

            // Wraps a copy of the validated document's whole root element, so the report carries
            // the input alongside the findings.
            cdaDocumentNode.InnerXml = xmlDocumenttoValidate.DocumentElement.OuterXml;

            _ = report.AppendChild(cdaDocumentNode);

            using (var fs = new FileStream(_resultFilename, FileMode.Create, FileAccess.ReadWrite, FileShare.ReadWrite))
            {
                xmlDoc.Save(fs);
            }

            return xmlDoc;
        }
    }
}
