/*
 * STAND-IN for the Torvirix.Rp.Schematron checker, which no package registry serves. Only the
 * members the project calls. It does the real check: ISO Schematron patterns, rules, asserts and
 * reports are evaluated with XPath 1.0 over the document, and the document is validated against
 * the XML Schema files of the template package whose target namespace is the document's.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using System.Xml.Schema;
using System.Xml.XPath;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Torvirix.Utilities.XmlHelper;

namespace Torvirix.Rp.Schematron
{
    public class SchemaError
    {
        public int Line { get; set; }
        public int Position { get; set; }
        public string Message { get; set; }
    }

    public class SchematronCheckResult
    {
        /// <summary>
        /// Root issues, one issue per failed assert or fired report, with message, test, context,
        /// isocontext and flag children.
        /// </summary>
        [JsonConverter(typeof(XmlNodeConverter))]
        public XmlDocument SchematronResults { get; set; }

        public List<SchemaError> SchemaErrors { get; set; } = new List<SchemaError>();

        public List<string> SchematronErrors { get; set; } = new List<string>();
    }

    public static class SchematronChecker
    {
        private const string IsoNs = "http://purl.oclc.org/dsdl/schematron";

        /// <summary>
        /// The rule file is runPath\TEMPLATE\VALDN\ccdFile unless ccdFile is a full path. The rules
        /// are read again on every call, so forceRecompile needs no work of its own.
        /// </summary>
        public static SchematronCheckResult CheckFromFile(string runPath, string ccdFile, string xmlFile, bool forceRecompile)
        {
            var ruleFile = Path.IsPathRooted(ccdFile) ? ccdFile : Path.Combine(runPath, "TEMPLATE", "VALDN", ccdFile);
            var rules = new XmlDocument();
            rules.Load(ruleFile);
            ResolveIncludes(rules.DocumentElement, ruleFile);

            var document = new XmlDocument();
            document.Load(xmlFile);

            var result = new SchematronCheckResult { SchematronResults = new XmlDocument() };
            result.SchematronResults.AppendChild(result.SchematronResults.CreateElement("issues"));
            result.SchemaErrors = CheckSchema(runPath, xmlFile, document);

            var ns = new XmlNamespaceManager(document.NameTable);
            foreach (var decl in Elements(rules, "ns"))
                ns.AddNamespace(decl.GetAttribute("prefix"), decl.GetAttribute("uri"));

            var navigator = document.CreateNavigator();
            foreach (var pattern in Elements(rules, "pattern"))
            {
                // Within a pattern a node is checked by the first rule whose context matches it.
                var fired = new HashSet<XmlNode>();
                foreach (var rule in Elements(pattern, "rule"))
                {
                    var context = rule.GetAttribute("context");
                    var path = Anchor(context);
                    foreach (XmlNode node in document.SelectNodes(path, ns))
                    {
                        if (!fired.Add(node))
                            continue;
                        var nodeNavigator = node.CreateNavigator();
                        foreach (var check in rule.ChildNodes.OfType<XmlElement>().Where(e => e.LocalName == "assert" || e.LocalName == "report"))
                        {
                            var test = check.GetAttribute("test");
                            var holds = (bool)nodeNavigator.Evaluate(Compile("boolean(" + test + ")", ns));
                            if (holds == (check.LocalName == "assert"))
                                continue;
                            var message = Message(check, nodeNavigator, ns);
                            result.SchematronErrors.Add(message);
                            AddIssue(result.SchematronResults, message, test, XmlHelper.FindXPath(node),
                                     check.HasAttribute("flag") ? check.GetAttribute("flag") : check.GetAttribute("role"));
                        }
                    }
                }
            }
            return result;
        }

        private static IEnumerable<XmlElement> Elements(XmlNode parent, string localName)
        {
            return parent.SelectNodes(".//*[local-name()='" + localName + "']").OfType<XmlElement>()
                         .Where(e => e.NamespaceURI == IsoNs || e.NamespaceURI == "http://www.ascc.net/xml/schematron").ToList();
        }

        /// <summary>
        /// Replaces each include with the root element of the file it names, relative to the file
        /// that holds it.
        /// </summary>
        private static void ResolveIncludes(XmlElement root, string file)
        {
            foreach (var include in Elements(root, "include"))
            {
                var path = Path.Combine(Path.GetDirectoryName(file), include.GetAttribute("href").Replace('\\', '/'));
                var included = new XmlDocument();
                included.Load(path);
                ResolveIncludes(included.DocumentElement, path);
                include.ParentNode.ReplaceChild(root.OwnerDocument.ImportNode(included.DocumentElement, true), include);
            }
        }

        /// <summary>
        /// Makes a rule context a path from the root: each branch of a union that is not already
        /// absolute matches its elements anywhere in the document.
        /// </summary>
        private static string Anchor(string context)
        {
            var branches = new List<string>();
            int depth = 0, start = 0;
            char quote = '\0';
            for (int i = 0; i < context.Length; i++)
            {
                var c = context[i];
                if (quote != '\0')
                    quote = c == quote ? '\0' : quote;
                else if (c == '\'' || c == '"')
                    quote = c;
                else if (c == '[' || c == '(')
                    depth++;
                else if (c == ']' || c == ')')
                    depth--;
                else if (c == '|' && depth == 0)
                {
                    branches.Add(context.Substring(start, i - start));
                    start = i + 1;
                }
            }
            branches.Add(context.Substring(start));
            return string.Join(" | ", branches.Select(b => b.Trim()).Select(b => b.StartsWith("/") ? b : "//" + b));
        }

        private static XPathExpression Compile(string xpath, XmlNamespaceManager ns)
        {
            var expression = XPathExpression.Compile(xpath);
            expression.SetContext(ns);
            return expression;
        }

        /// <summary>
        /// The assert's text, with name elements giving the context node's name and value-of
        /// elements the string value of their select expression.
        /// </summary>
        private static string Message(XmlElement check, XPathNavigator node, XmlNamespaceManager ns)
        {
            var text = new StringBuilder();
            foreach (XmlNode part in check.ChildNodes)
            {
                if (part is XmlText || part is XmlWhitespace || part is XmlCDataSection)
                    text.Append(part.Value);
                else if (part.LocalName == "name")
                    text.Append(node.Name);
                else if (part.LocalName == "value-of")
                    text.Append(node.Evaluate(Compile("string(" + ((XmlElement)part).GetAttribute("select") + ")", ns)));
                else
                    text.Append(part.InnerText);
            }
            return text.ToString().Trim();
        }

        private static void AddIssue(XmlDocument results, string message, string test, string context, string flag)
        {
            var issue = results.CreateElement("issue");
            foreach (var field in new[] { new[] { "message", message }, new[] { "test", test }, new[] { "context", context }, new[] { "isocontext", "false" }, new[] { "flag", flag } })
                issue.AppendChild(results.CreateElement(field[0])).InnerText = field[1];
            results.DocumentElement.AppendChild(issue);
        }

        private static List<SchemaError> CheckSchema(string runPath, string xmlFile, XmlDocument document)
        {
            var errors = new List<SchemaError>();
            var schemas = new XmlSchemaSet();
            foreach (var xsd in Directory.GetFiles(runPath, "*.xsd", SearchOption.AllDirectories))
            {
                using (var reader = XmlReader.Create(xsd))
                {
                    var schema = XmlSchema.Read(reader, null);
                    if (schema.TargetNamespace == document.DocumentElement.NamespaceURI)
                        schemas.Add(schema.TargetNamespace, xsd);
                }
            }
            if (schemas.Count == 0)
                return errors;

            var settings = new XmlReaderSettings { ValidationType = ValidationType.Schema, Schemas = schemas };
            settings.ValidationEventHandler += (sender, e) => errors.Add(new SchemaError { Line = e.Exception.LineNumber, Position = e.Exception.LinePosition, Message = e.Message });
            using (var reader = XmlReader.Create(xmlFile, settings))
                while (reader.Read()) { }
            return errors;
        }
    }
}
