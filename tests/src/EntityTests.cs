/*
 * The entities a validation run fills (report fields, results, test cases, the context) and the
 * XML utilities.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Linq;
using Torvirix.CDAValidation.Entity;
using Torvirix.Utilities.XmlHelper;
using Xunit;

namespace Torvirix.CDAValidation.Tests
{
    /// <summary>
    /// Checks the entity classes and XML utilities that a validation run fills and reads.
    /// ReportFields round-trips through an XML file in the working folder. Result derives its
    /// counts from TestCases, with an override taking precedence over the status. ValidationContext
    /// loads the CDA and signature documents and caches them until Reset. XmlHelper edits, locates
    /// and names nodes, and XmlTextFileUncommentor turns commented-out markup back into XML. Each
    /// test writes its own inputs under folders made by TestData.
    /// </summary>
    public class EntityTests
    {
        [Fact]
        public void ReportFieldsAreSavedAndLoaded()
        {
            // With the saved file deleted, loading gives an empty object with a null Name instead
            // of throwing.
            File.Delete("report-stub.xml");
            Assert.Null(ReportFields.LoadFromXml().Name);

            new ReportFields { Name = "Referral check", TesterName = "Jan" }.SaveToXml();

            var loaded = ReportFields.LoadFromXml();
            Assert.Equal("Referral check", loaded.Name);
            Assert.Equal("Jan", loaded.TesterName);
        }

        [Fact]
        public void ResultRollsUpFinalGrades()
        {
            var failOverriddenToPass = new TestCaseResult { Status = TestCaseStatus.Fail, OverrideResult = "Pass" };
            var cases = new List<TestCaseResult>
            {
                new TestCaseResult { Status = TestCaseStatus.Fail },
                new TestCaseResult { Status = TestCaseStatus.Warning, AssessmentComments = "seen" },
                failOverriddenToPass,
                new TestCaseResult { Status = TestCaseStatus.Pass, OverrideResult = "Fail" },
                new TestCaseResult { Status = TestCaseStatus.NotRun }
            };
            // Before any test cases are set, CountErrors returns the count assigned directly, and
            // there are no results.
            var result = new Result { TotalErrorCount = 7 };
            Assert.Equal(7, result.CountErrors());
            Assert.False(result.HasResults());

            result.TestCases = cases;

            // Once TestCases is set, the totals come from it. The plain Fail and the Pass
            // overridden to Fail give 2 errors, and the Fail overridden to Pass does not count.
            // The single Warning gives 1 warning, and only the Fail overridden to Pass counts as a
            // pass.
            Assert.Equal(2, result.TotalErrorCount);
            Assert.Equal(1, result.TotalWarningCount);
            Assert.Equal(1, result.TotalPassCount());
            Assert.Equal(2, result.CountOverrides());
            Assert.True(result.HasOverriddenFails());
            // Three cases carry a comment or an override: the commented Warning and the two
            // overridden cases.
            Assert.Equal(3, result.TestsWithAssesmentOrOverride().Count);
            Assert.True(result.HasResults());

            // A blank override reads back as empty, and the case falls back to its own Fail
            // status.
            failOverriddenToPass.OverrideResult = " ";
            Assert.Equal("", failOverriddenToPass.OverrideResult);
            Assert.True(failOverriddenToPass.IsFail());
        }

        [Fact]
        public void ContextLoadsDocumentsAndResets()
        {
            var folder = TestData.Folder("context");
            var context = new ValidationContext(folder) { LocalFileToValidate = Path.Combine(folder, "missing.xml") };
            // A file that does not exist gives a null document rather than an exception.
            Assert.Null(context.XMLDocument());

            // A file that does not load gives its error on every call, not an empty document.
            context.LocalFileToValidate = TestData.Write(Path.Combine(folder, "broken.xml"), "<ClinicalDocument>");
            context.SignatureFileToValidate = context.LocalFileToValidate;
            for (var call = 0; call < 2; call++)
            {
                Assert.ThrowsAny<XmlException>(() => context.XMLDocument());
                Assert.ThrowsAny<XmlException>(() => context.XmlSignDoc());
            }

            context.LocalFileToValidate = TestData.Cda(Path.Combine(folder, "cda.xml"));
            // SignFile is a format string, filled here with an empty argument.
            context.SignatureFileToValidate = TestData.Write(Path.Combine(folder, "sign.xml"), string.Format(TestData.SignFile, ""));
            var document = context.XMLDocument();
            Assert.Equal("ClinicalDocument", document.DocumentElement.LocalName);
            Assert.Equal("signedPayload", context.XmlSignDoc().DocumentElement.LocalName);

            // Changing the path alone does not reload; the cached document comes back until Reset
            // clears it.
            context.LocalFileToValidate = context.SignatureFileToValidate;
            Assert.Same(document, context.XMLDocument());
            context.Reset();
            Assert.Equal("signedPayload", context.XMLDocument().DocumentElement.LocalName);
            // Reset also clears the Schematron result.
            Assert.False(context.SchematronValidationResult.HasResults());

            Assert.Contains("pdf", Constants.PcehrRestrictedMediaTypeFileExtensions);
        }

        [Fact]
        public void XmlHelperEditsAndLocatesNodes()
        {
            // The cda prefix used by SelectNodes below resolves to urn:hl7-org:v3, the namespace
            // the entries are created in.
            var doc = XmlHelper.CreateClinicalDocument();
            var root = doc.DocumentElement;
            root.AppendChild(doc.CreateElement("entry", "urn:hl7-org:v3"));
            // DuplicateNode places the copy beside the original, which is why the copy's path ends
            // in entry[2]. A node with no parent gives null.
            var entry = XmlHelper.DuplicateNode(root.FirstChild);
            Assert.Null(XmlHelper.DuplicateNode(doc.CreateElement("detached")));

            XmlHelper.AddAttribute(entry, "code", "1");
            // Adding an attribute that already exists replaces its value, so code reads 2.
            XmlHelper.AddAttribute(entry, "code", "2");
            Assert.True(XmlHelper.IsAttributeXpathFoundInNode(entry, "@code='2'"));
            // Without the @ sign, code names a child element, and the node has none.
            Assert.False(XmlHelper.IsAttributeXpathFoundInNode(entry, "code"));
            Assert.True(XmlHelper.ChangeNodeValue(entry, "text"));
            // FindXPath numbers each step among same-named siblings and writes no namespace
            // prefixes.
            Assert.Equal("/ClinicalDocument[1]/entry[2]/@code", XmlHelper.FindXPath(entry.Attributes["code"]));

            var nodes = new List<XmlNode>();
            XmlHelper.SelectNodes(doc, "cda:entry", ref nodes);
            Assert.Equal(2, nodes.Count);

            // Renaming with an empty namespace puts the node in the HL7 v3 namespace, and the new
            // node keeps its attributes and text.
            var renamed = XmlHelper.RenameNode(entry, "", "cda", "section");
            Assert.Equal("urn:hl7-org:v3", renamed.NamespaceURI);
            Assert.Equal("2", renamed.Attributes["code"].Value);
            Assert.Equal("text", renamed.InnerText);

            var items = XElement.Parse("<root><item/><item/><item/></root>");
            // GetPath gives a 1-based index among same-named siblings, starts without a slash and
            // leaves the namespace out.
            Assert.Equal("root/item[3]", XmlHelper.GetPath(items.Elements().Last()));
            var entries = XElement.Parse("<ClinicalDocument xmlns='urn:hl7-org:v3'><entry/><entry/></ClinicalDocument>");
            Assert.Equal("ClinicalDocument/entry[2]", XmlHelper.GetPath(entries.Elements().Last()));
        }

        [Fact]
        public void UncommentorRestoresCommentedXmlOnly()
        {
            // The first block holds XML whose inner comment is written with -\- escapes, the
            // second holds text that is not well-formed XML, and the third sits on one line.
            var file = TestData.Write(Path.Combine(TestData.Folder("uncomment"), "in.xml"),
                "<root>\n<!--\n<a>\n<!-\\- note -\\->\n</a>\n-->\n<!--\nplain < text\n-->\n<!-- one line -->\n</root>\n");
            var output = Path.GetDirectoryName(file) + "\\out\\in.xml";

            XmlTextFileUncommentor.UncommentXmlFile(file, output);

            var text = File.ReadAllText(output);
            // Only the first block is restored: its marker lines become spaces of the same length
            // (4 for the opening marker, 3 for the closing one), and the escapes become a real
            // comment, while the other two blocks stay as they were.
            Assert.Equal("<root>\n    \n<a>\n<!-- note -->\n</a>\n   \n<!--\nplain < text\n-->\n<!-- one line -->\n</root>\n", text);
            var restored = new XmlDocument();
            restored.LoadXml(text);
            Assert.NotNull(restored.SelectSingleNode("/root/a"));

            // A block left open at the end of the file is kept; a missing file writes nothing.
            File.WriteAllText(file, "<root/>\n<!--\n<a/>\n");
            // Called with the input path alone, the file keeps its unclosed block as it was.
            XmlTextFileUncommentor.UncommentXmlFile(file);
            Assert.Equal("<root/>\n<!--\n<a/>\n", File.ReadAllText(file));
            var missing = Path.Combine(Path.GetDirectoryName(file), "missing.xml");
            Assert.ThrowsAny<IOException>(() => XmlTextFileUncommentor.UncommentXmlFile(missing));
            // The failed read leaves no output file behind.
            Assert.False(File.Exists(missing));
        }
    }
}
