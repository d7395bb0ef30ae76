/*
 * The terminology checker that CodeValidator and OtherTerminologyValidator run. Each
 * ValidationItem names an XPath (cda and ext prefixes) and the code systems allowed there; every
 * element the XPath selects is read as a coded value (code, codeSystem, codeSystemName,
 * displayName, originalText; for II items extension and root) and looked up in tbl_conceptqry of
 * the terminology database through DbCodeChecker.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.SqlServerCe;
using System.Linq;
using System.Xml;
using System.Xml.XPath;
using Torvirix.CDAValidation.Entity;
using Torvirix.DatabaseHelper.DatabaseHelper;
using Torvirix.Utilities.XmlHelper;

namespace TerminologyChecker
{
    /// <summary>
    /// Chooses which attributes Validate reads. CD reads code, codeSystem and codeSystemName; II
    /// reads extension, root and assigningAuthorityName into the same CodedText fields.
    /// </summary>
    public enum ValidationItemType
    {
        CD,
        II
    }

    /// <summary>
    /// NotFound (the item is not in the document) matches no branch of CodeValidator, so it is
    /// reported as NotRun.
    /// </summary>
    public enum ValidationStatus
    {
        Pass,
        /// <summary>
        /// Validate sets Fail when the code attribute is absent or no concept remains after the
        /// lookup and reference-set filter.
        /// </summary>
        Fail,
        Warning,
        Info,
        /// <summary>
        /// Set only when an item's XPath cannot be compiled. Such a result carries no CodedText or
        /// CalculatedXpath.
        /// </summary>
        Invalid,
        /// <summary>
        /// Set when the database lookup throws. Only that element's result is affected; later
        /// elements and items still run.
        /// </summary>
        Error,
        NotFound
    }

    /// <summary>
    /// A field is null when its attribute is absent and "" when the attribute is present but empty,
    /// because Validate reads attributes through Attribute.
    /// </summary>
    public class CodedText
    {
        public string Code { get; set; }
        public string CodeSystem { get; set; }
        public string CodeSystemName { get; set; }
        public string CodeSystemVersion { get; set; }
        public string DisplayName { get; set; }
        public string OriginalText { get; set; }
    }

    public class ValidationItem
    {
        public string Name { get; set; }
        public string ItemName { get; set; }
        public string Xpath { get; set; }
        public ValidationItemType ItemType { get; set; }
        /// <summary>
        /// Compared exactly with the element's codeSystem (root for II). An empty list turns every
        /// coded element into a Warning before any lookup.
        /// </summary>
        public List<string> CodeSystems { get; set; } = new List<string>();
        /// <summary>
        /// When not empty, a code passes only as a member of one of these reference sets.
        /// </summary>
        public List<string> RefSets { get; set; } = new List<string>();
    }

    public class ValidationResult
    {
        public ValidationItem ValidationItem { get; set; }
        public CodedText CodedText { get; set; }
        public string CalculatedXpath { get; set; }
        public ValidationStatus Status { get; set; }
        public string ErrorMessage { get; set; }
    }

    public class Concept
    {
        public string DisplayName { get; set; }
        public string ReferenceSet { get; set; }
        public bool CaseSensitive { get; set; }
    }

    public class DbCodeChecker
    {
        private readonly DbHelper _dbHelper;

        public DbCodeChecker(DbHelper dbHelper)
        {
            _dbHelper = dbHelper;
        }

        /// <summary>
        /// The concepts stored for a code in a code system, of the given version when one is given.
        /// </summary>
        public IList<Concept> FindConcepts(string code, string codeSystem, string codeSystemVersion)
        {
            // Code and code system are always filtered. The version filter is added only for a
            // non-empty version, so "" matches every stored version.
            var sql = "SELECT displayName, referenceSet, caseSensitive FROM tbl_conceptqry WHERE code = @code AND codesystem = @codesystem";
            var parameters = new List<DbParameter> { new SqlCeParameter("@code", code), new SqlCeParameter("@codesystem", codeSystem) };
            if (!string.IsNullOrEmpty(codeSystemVersion))
            {
                sql += " AND codesystemversion = @version";
                parameters.Add(new SqlCeParameter("@version", codeSystemVersion));
            }
            // Tables[0] is the result of the single SELECT. CaseSensitive is true only for column
            // text "1" or "true" in any case; DBNull gives "" through ToString and so false, and
            // "as string" turns a DBNull name or reference set into null.
            return _dbHelper.Fill(sql, parameters).Tables[0].Rows.Cast<DataRow>().Select(row => new Concept
            {
                DisplayName = row["displayName"] as string,
                ReferenceSet = row["referenceSet"] as string,
                CaseSensitive = row["caseSensitive"].ToString() == "1" || row["caseSensitive"].ToString().Equals("true", StringComparison.OrdinalIgnoreCase)
            }).ToList();
        }
    }

    public class TerminologyValidator
    {
        private readonly DbCodeChecker _checker;

        public TerminologyValidator(DbCodeChecker checker)
        {
            _checker = checker;
        }

        /// <summary>
        /// One result per selected element, in document order, or one NotFound result for an item
        /// that selects nothing. With checkVersion the document's codeSystemVersion must match.
        /// </summary>
        public IList<ValidationResult> ValidateTerminologyItems(XmlDocument document, IList<ValidationItem> items, bool checkVersion)
        {
            // Item XPaths must use these prefixes, because under XPath 1.0 an unprefixed step
            // matches only elements in no namespace.
            var ns = new XmlNamespaceManager(document.NameTable);
            ns.AddNamespace("cda", Constants.Hl7Ns);
            ns.AddNamespace("ext", Constants.ExtNs);
            var results = new List<ValidationResult>();
            foreach (var item in items)
            {
                XmlNodeList nodes;
                try
                {
                    nodes = document.SelectNodes(item.Xpath, ns);
                }
                catch (XPathException ex)
                {
                    results.Add(new ValidationResult { ValidationItem = item, Status = ValidationStatus.Invalid, ErrorMessage = "Invalid XPath '" + item.Xpath + "': " + ex.Message });
                    continue;
                }
                // NotFound comes only from an empty selection. An XPath that selects only
                // attributes or text nodes has a nonzero Count, but OfType keeps none of them, so
                // that item adds no result.
                if (nodes.Count == 0)
                    results.Add(new ValidationResult { ValidationItem = item, Status = ValidationStatus.NotFound, ErrorMessage = item.ItemName + " not found in the document" });
                foreach (XmlElement element in nodes.OfType<XmlElement>())
                    results.Add(Validate(element, item, checkVersion, ns));
            }
            return results;
        }

        private ValidationResult Validate(XmlElement element, ValidationItem item, bool checkVersion, XmlNamespaceManager ns)
        {
            var isId = item.ItemType == ValidationItemType.II;
            var codedText = new CodedText
            {
                Code = Attribute(element, isId ? "extension" : "code"),
                CodeSystem = Attribute(element, isId ? "root" : "codeSystem"),
                CodeSystemName = Attribute(element, isId ? "assigningAuthorityName" : "codeSystemName"),
                CodeSystemVersion = Attribute(element, "codeSystemVersion"),
                DisplayName = Attribute(element, "displayName"),
                OriginalText = element.SelectSingleNode("cda:originalText", ns)?.InnerText
            };
            var result = new ValidationResult { ValidationItem = item, CodedText = codedText, CalculatedXpath = XmlHelper.FindXPath(element) };
            // The version sent to the lookup is "" unless checkVersion is set and the document
            // gives codeSystemVersion. So with checkVersion off, any stored version can match.
            var version = checkVersion ? codedText.CodeSystemVersion ?? "" : "";

            // The checks run in this order and the first one that applies decides the status. A
            // missing code therefore wins over an unexpected code system.
            if (codedText.Code == null)
                return Set(result, ValidationStatus.Fail, item.ItemName + " has no code");
            // A missing codeSystem attribute gives null, which matches only if CodeSystems itself
            // contains null.
            if (!item.CodeSystems.Contains(codedText.CodeSystem))
                return Set(result, ValidationStatus.Warning, item.ItemName + " code '" + codedText.Code + "' has an unexpected code system");

            IList<Concept> concepts;
            try
            {
                concepts = _checker.FindConcepts(codedText.Code, codedText.CodeSystem, version);
            }
            catch (Exception ex)
            {
                return Set(result, ValidationStatus.Error, "Terminology lookup failed: " + ex.Message);
            }
            // The filter runs after the lookup. A concept whose ReferenceSet is null never
            // survives a non-empty RefSets list.
            if (item.RefSets != null && item.RefSets.Any())
                concepts = concepts.Where(c => item.RefSets.Contains(c.ReferenceSet)).ToList();
            if (concepts.Count == 0)
                return Set(result, ValidationStatus.Fail, item.ItemName + " code '" + codedText.Code + "' not found with code system version '" + version + "'");
            // The display name is checked only when the document gives one. It passes if any
            // remaining concept matches under that concept's own case rule. For example, stored
            // "Asthma" that is not case-sensitive accepts "asthma". The message quotes the first
            // concept only.
            if (codedText.DisplayName != null && !concepts.Any(c => string.Equals(c.DisplayName, codedText.DisplayName,
                    c.CaseSensitive ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase)))
                return Set(result, ValidationStatus.Info, "Display name '" + codedText.DisplayName + "' does not match '" + concepts[0].DisplayName + "'");
            return Set(result, ValidationStatus.Pass, null);
        }

        private static string Attribute(XmlElement element, string name)
        {
            // GetAttribute returns "" for a missing attribute, so HasAttribute keeps absence
            // (null) apart from an empty value.
            return element.HasAttribute(name) ? element.GetAttribute(name) : null;
        }

        /// <summary>
        /// Changes the given result and returns it, so each outcome in Validate is a single return
        /// statement.
        /// </summary>
        private static ValidationResult Set(ValidationResult result, ValidationStatus status, string message)
        {
            result.Status = status;
            result.ErrorMessage = message;
            return result;
        }
    }
}
