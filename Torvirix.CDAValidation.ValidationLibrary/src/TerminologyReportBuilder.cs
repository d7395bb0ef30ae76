/*
 * Turns a sequence of terminology test results into an XML report document to be displayed through
 * an XSLT stylesheet. CreateReport builds a Report root holding a Heading and a Results list. It
 * adds a TermDataItem for each test case with its coded value, then hands off by status to one of
 * four helpers. Each helper calls AddXmlIssue for the status text and message, then AddStatusImage
 * for a status icon. The document is returned unsaved, and callers such as
 * OtherTerminologyValidator save it.
 */
using System.Collections.Generic;
using System.Xml;
using Torvirix.CDAValidation.Entity;
using TerminologyChecker;

namespace Torvirix.CDAValidation.ValidationLibrary
{
    public class TerminologyReportBuilder
    {
        public static XmlDocument CreateReport(IEnumerable<TestCaseResult> results, string reportHeading)
        {
            var resultsXmlDoc = new XmlDocument();
            var xmlProcessingInstruction = resultsXmlDoc.CreateProcessingInstruction("xml", "version=\"1.0\"");
            // The href is relative, so the stylesheet file must sit beside the saved report for
            // the styling to apply.
            var xslProcessingInstruction = resultsXmlDoc.CreateProcessingInstruction("xml-stylesheet", "type=\"text/xsl\" href=\"TerminologyStyleSheet.xslt\"");


            // DocumentElement is still null at this point, so each InsertBefore appends at the
            // end. The xml instruction lands first and the stylesheet instruction second, both
            // ahead of the Report root appended next.
            resultsXmlDoc.InsertBefore(xmlProcessingInstruction, resultsXmlDoc.DocumentElement);
            resultsXmlDoc.InsertBefore(xslProcessingInstruction, resultsXmlDoc.DocumentElement);

            var resultsXml = resultsXmlDoc.CreateElement("Report");
            resultsXmlDoc.AppendChild(resultsXml);

            var headingXml = resultsXmlDoc.CreateElement("Heading");
            headingXml.InnerText = reportHeading;
            resultsXml.AppendChild(headingXml);

            var resultListXml = resultsXmlDoc.CreateElement("Results");
            resultsXml.AppendChild(resultListXml);

            foreach (var testCase in results)
            {
                string context = testCase.XPath;

                // TermDataItem has mixed content: its own text is the test case Name, followed by
                // a Name child holding the XPath and a Result child.
                var dataItemXml = resultsXmlDoc.CreateElement("TermDataItem");
                dataItemXml.InnerText = testCase.Name;
                resultListXml.AppendChild(dataItemXml);

                var nameXml = resultsXmlDoc.CreateElement("Name");
                nameXml.InnerText = testCase.XPath;
                var termXml = resultsXmlDoc.CreateElement("Result");
                dataItemXml.AppendChild(nameXml);
                dataItemXml.AppendChild(termXml);

                // ValidationResult is read without a null check, so every test case must have one
                // set.
                var codedText = testCase.ValidationResult.CodedText;
                // Code, CodeSystem and DisplayName are written only when a coded value exists.
                // Otherwise Result holds only the status parts added below.
                if (codedText != null)
                {
                    var codeXml = resultsXmlDoc.CreateElement("Code");
                    codeXml.InnerText = codedText.Code;
                    termXml.AppendChild(codeXml);

                    var codeSystemXml = resultsXmlDoc.CreateElement("CodeSystem");
                    codeSystemXml.InnerText = codedText.CodeSystem;
                    termXml.AppendChild(codeSystemXml);

                    var displayNameXml = resultsXmlDoc.CreateElement("DisplayName");
                    displayNameXml.InnerText = codedText.DisplayName;
                    termXml.AppendChild(displayNameXml);
                }

                switch (testCase.Status)
                {
                    case TestCaseStatus.Pass:
                        PassIssue(resultsXmlDoc, termXml, testCase.ErrorMessage, context);
                        break;
                    case TestCaseStatus.Fail:
                        FailIssue(resultsXmlDoc, termXml, testCase.ErrorMessage, context);
                        break;
                    case TestCaseStatus.Warning:
                        WarningIssue(resultsXmlDoc, termXml, testCase.ErrorMessage, context);
                        break;
                    case TestCaseStatus.NotRun:
                        NotRunIssue(resultsXmlDoc, termXml, testCase.ErrorMessage, context);
                        break;
                    // Any other status is only logged to the console, so Result gets no status
                    // text, message or image.
                    default:
                        System.Console.WriteLine("WARNING: unexpected test case status ->" + testCase.Status);
                        break;
                }
            }

            return resultsXmlDoc;
        }
        /// <summary>
        /// The four status helpers differ only in the status word and the icon file name. Each icon
        /// is referenced by a bare file name.
        /// </summary>
        private static void NotRunIssue(XmlDocument resultsXmlDoc, XmlElement termXml, string msg, string cntx)
        {
            AddXmlIssue(resultsXmlDoc, "Not Run", termXml, msg, cntx);
            AddStatusImage(resultsXmlDoc, termXml, "NA.png");
        }

        private static void FailIssue(XmlDocument resultsXmlDoc, XmlElement termXml, string msg, string cntx)
        {
            AddXmlIssue(resultsXmlDoc, "Fail", termXml, msg, cntx);
            AddStatusImage(resultsXmlDoc, termXml, "No.png");
        }

        private static void WarningIssue(XmlDocument resultsXmlDoc, XmlElement termXml, string msg, string cntx)
        {
            AddXmlIssue(resultsXmlDoc, "Warning", termXml, msg, cntx);
            AddStatusImage(resultsXmlDoc, termXml, "Warning.png");
        }

        private static void PassIssue(XmlDocument resultsXmlDoc, XmlElement termXml, string msg, string cntx)
        {
            AddXmlIssue(resultsXmlDoc, "Pass", termXml, msg, cntx);
            AddStatusImage(resultsXmlDoc, termXml, "Accept.png");
        }

        /// <summary>
        /// Appends to Result, in order, a ResultText element with the message, the status word as a
        /// bare text node, and an Issue element. The Issue holds the message again plus the context
        /// XPath.
        /// </summary>
        private static void AddXmlIssue(XmlDocument resultsXmlDoc, string node, XmlElement resultsXml, string msg, string cntx)
        {
            var resultTextXml = resultsXmlDoc.CreateElement("ResultText");
            resultsXml.AppendChild(resultTextXml);
            resultTextXml.InnerText = msg;
            resultsXml.AppendChild(resultsXmlDoc.CreateTextNode(node));

            var issueXml = resultsXmlDoc.CreateElement("Issue");
            var messageXml = resultsXmlDoc.CreateElement("Message");
            messageXml.InnerText = msg;
            var contextXml = resultsXmlDoc.CreateElement("Context");
            contextXml.InnerText = cntx;
            issueXml.AppendChild(messageXml);
            issueXml.AppendChild(contextXml);
            resultsXml.AppendChild(issueXml);
        }

        /// <summary>
        /// Wraps an IMG element, whose src is the given file name, in an image element placed after
        /// the issue.
        /// </summary>
        private static void AddStatusImage(XmlDocument resultsXmlDoc, XmlElement resultXml, string imgSrc)
        {
            var imageNode = resultsXmlDoc.CreateElement("image");
            var img = resultsXmlDoc.CreateElement("IMG");
            img.SetAttribute("src", imgSrc);
            imageNode.AppendChild(img);
            resultXml.AppendChild(imageNode);
        }
    }
}
