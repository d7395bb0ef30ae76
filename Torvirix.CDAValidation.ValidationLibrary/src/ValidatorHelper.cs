/*
 * Helpers used during CDA validation: they map media types to file extensions, pull identifiers
 * and template ids out of a ClinicalDocument file, compare document values with expected strings,
 * dates, date ranges and addresses, and build XPath namespace managers. MarkUpResults turns a
 * validation report into viewable output. It adds a signature result, bookmarks each issue's
 * context element inside the report's copy of the ClinicalDocument, then swaps those bookmarks for
 * styled HTML blocks in the serialized text. GetCdaPackage extracts a package with a signature
 * check and falls back to extraction without one. Every member is static and no state is kept
 * between calls, so callers may use them in any order; each file-based helper loads the file again
 * on every call.
 */
using Ionic.Zip;

using Torvirix.CDAValidation.Entity;
using Torvirix.Utilities.XmlHelper;
using Torvirix.VendorLibrary.CDAPackage;
using Torvirix.VendorLibrary.Common;
using Torvirix.VendorLibrary.MHR.Common;

using System;
using System.Collections.Generic;
using System.Globalization;
using DateTimeStyles = System.Globalization.DateTimeStyles;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;
using System.Xml.Serialization;
using System.Xml.XPath;
using static Torvirix.CDAValidation.Entity.Constants;

namespace Torvirix.CDAValidation.ValidationLibrary
{
    /// <summary>
    /// This class provides a list of helper functions that are needed for the validation
    /// </summary>
    public class ValidatorHelper
    {
        /// <summary>
        /// Inline CSS written into each issue block that MarkUpResults puts in place of a bookmark,
        /// for both the block and its heading link.
        /// </summary>
        private const string MarkupStyle = "background: #FF6A6A; color: #000000; font-size:12px; font-family:Verdana; padding: 2px; width: 100%;";
        /// <summary>
        /// Template ids compared with the root attribute of the ClinicalDocument's templateId
        /// children. IsCDAStyleRenderingTemplate looks only for the first one; GetTemplateId skips
        /// both so that it returns some other document template id.
        /// </summary>
        private const string CdaRenderingTemplateId = "1.2.36.1.2001.1001.100.149";
        private const string CdaCoreLevelOneTemplateId = "1.2.36.1.2001.1001.100.1002.218";

        /// <summary>
        /// Builds a new list on every get: the extension lists of all restricted media types are
        /// flattened into one sequence, and Distinct drops extensions that appear under more than
        /// one media type.
        /// </summary>
        public static List<string> PcehrRestrictedFileExtensions
        {
            get
            {
                // The result selector returns each extension as it is, so this is a plain flatten
                // of the dictionary's value lists.
                var allPcehrRestrictedExtns =
                    Constants.PcehrRestrictedMediaTypes
                        .Values
                        .SelectMany(extns => extns, (extns, extn) => extn)
                        .Distinct();

                return allPcehrRestrictedExtns.ToList();
            }
        }

        /// <summary>
        /// Same flatten-and-dedupe as PcehrRestrictedFileExtensions, applied to the executable
        /// media type table; each read allocates a new list.
        /// </summary>
        public static List<string> ExecutableFileExtensions
        {
            get
            {
                var allExecutableExtns =
                    Constants.ExecutableMediaTypes
                        .Values
                        .SelectMany(extns => extns, (extns, extn) => extn)
                        .Distinct();

                return allExecutableExtns.ToList();
            }
        }

        /// <summary>
        /// Gets a list of file extensions associated with the given PCEHR restricted media type.
        /// </summary>
        /// <param name="mime">
        /// A media type.
        /// </param>
        /// <returns>
        /// A list of file extensions.
        /// </returns>
        /// <exception cref="ValidatorHelperMediaTypeException">
        /// The PCEHR does not restrict or allow the given media type.
        /// </exception>
        public static List<string> PcehrMediaTypeToFileExtension(string mime)
        {
            try
            {
                // The returned list is the instance held in the constants table, not a copy, so a
                // caller that changes it changes later lookups too.
                return Constants.PcehrRestrictedMediaTypes[mime];
            }
            catch (KeyNotFoundException ex)
            {
                // A media type missing from the restricted table comes out as the library's own
                // exception type, carrying the lookup's message, so callers can tell it apart from
                // other KeyNotFoundExceptions.
                throw new ValidatorHelperMediaTypeException(ex.Message);
            }
        }

        /// <summary>
        /// Gets a list of file extensions associated with the given unrestricted media type.
        /// </summary>
        /// <param name="mime">
        /// A media type.
        /// </param>
        /// <returns>
        /// A list of file extensions.
        /// </returns>
        public static List<string> UnrestrictedMediaTypeToFileExtension(string mime)
        {
            // An unknown media type here is not an error: the caller gets an empty list, and the
            // media type is checked somewhere else.
            try
            {
                return Constants.UnRestrictedMediaTypes[mime];
            }
            catch (KeyNotFoundException)
            {
                // validated explicitly elsewhere
                return new List<string>();
            }
        }
        #region Media Types

        /// <summary>
        /// Gets a list of file extensions associated with the given media type.
        /// </summary>
        /// <param name="mime">
        /// A media type.
        /// </param>
        /// <param name="isPcehr">
        /// True if the intended usage context is the PCEHR.
        /// </param>
        /// <returns>
        /// A list of file extensions.
        /// </returns>
        public static List<string> MediaTypeToFileExtension(string mime, bool isPcehr)
        {
            // Picks the table by context. Outside the PCEHR an unknown media type gives an empty
            // list; in the PCEHR context the same input throws ValidatorHelperMediaTypeException.
            if (!isPcehr)
            {
                return UnrestrictedMediaTypeToFileExtension(mime);
            }

            return PcehrMediaTypeToFileExtension(mime);
        }

        #endregion

        /// <summary>
        /// Returns the file name of the a file computed by looking at the last '/' in the FileName property of the ZipEntry
        /// </summary>
        public static string ZipFileName(ZipEntry file)
        {
            // Zip entry names use '/' as the separator, so the last segment is the bare name:
            // "docs/attach/img.png" gives "img.png", and a name with no '/' comes back unchanged.
            string[] parts = file.FileName.Split('/');
            return parts[parts.Length - 1];
        }

        /// <summary>
        /// Returns the file extension of the a file computed by looking at the last '.' in the file name of the ZipEntry
        /// </summary>
        public static string ZipFileExtension(ZipEntry file)
        {
            string s = ZipFileName(file);
            // Takes the text after the last dot: "img.png" gives "png" and "a.tar.gz" gives "gz".
            // With no dot, LastIndexOf returns -1, so Substring(0) returns the whole name, e.g.
            // "README".
            return s.Substring(s.LastIndexOf('.') + 1);
        }

        /// <summary>
        /// Gets a namespace prefix in the specified namespace manager associated with a given namespace URI. A new mapping
        /// is added if one does not yet exist, using the specified prefix.
        /// </summary>
        /// <param name="xnm">
        /// A namespace manager.
        /// </param>
        /// <param name="nsUri">
        /// A namespace URI.
        /// </param>
        /// <param name="suggestedPrefix">
        /// A suggested prefix if a mapping must be created.
        /// </param>
        /// <returns>
        /// A prefix for the given namespace URI.
        /// </returns>
        private static string GetNamespacePrefix(
            XmlNamespaceManager xnm, string nsUri, string suggestedPrefix)
        {
            // The URI is first resolved through the manager's name table and the prefix already
            // bound to it is reused, so XPath built by callers matches how the document declared
            // it.
            string prefix = xnm.LookupPrefix(xnm.NameTable.Get(nsUri));

            // An empty prefix counts as missing because XPath 1.0 cannot match element names
            // through a default namespace. For example, ParseCdaDocNamespaces binds ExtNs to "",
            // so GetExtNamespacePrefix on that manager adds and returns "_cca_ext". The "_cca_"
            // lead keeps the new prefix apart from prefixes the document declares itself.
            if (string.IsNullOrEmpty(prefix))
            {
                // ensure unique prefix when adding namespace with suggested
                prefix = "_cca_" + suggestedPrefix;
                xnm.AddNamespace(prefix, nsUri);
            }

            return prefix;
        }

        /// <summary>
        /// These wrappers each pair one fixed namespace URI with its suggested prefix. They return
        /// a prefix that can be used in XPath, and they change the given manager when no usable
        /// prefix is bound yet.
        /// </summary>
        public static string GetHl7NamespacePrefix(XmlNamespaceManager xnm)
        {
            return GetNamespacePrefix(xnm, Hl7Ns, "hl7");
        }

        public static string GetExtNamespacePrefix(XmlNamespaceManager xnm)
        {
            return GetNamespacePrefix(xnm, ExtNs, "ext");
        }

        public static string GetSplNamespacePrefix(XmlNamespaceManager xnm)
        {
            return GetNamespacePrefix(xnm, SplNs, "spl");
        }

        public static string GetDSigNamespacePrefix(XmlNamespaceManager xnm)
        {
            return GetNamespacePrefix(xnm, DSigNs, "dsig");
        }

        public static string GetESigNamespacePrefix(XmlNamespaceManager xnm)
        {
            return GetNamespacePrefix(xnm, ESigNs, "esig");
        }

          
        /// <summary>
        /// Only used in Xpath
        /// </summary>
        public static bool ValidateInteger(string attr)
        {
            // Uses int.TryParse with the current culture. Null, empty or non-numeric text returns
            // false, and so does a value outside the Int32 range such as "2147483648"; surrounding
            // whitespace and a leading sign are accepted.
            int parsedValue;
            return (int.TryParse(attr, out parsedValue));
        }

        #region cda Helper methods
        /// <summary>
        ///  This method takes a file and checks if it uses the CDA style rendering template - if it does return true - otherwise return false
        /// </summary>
        public static bool IsCDAStyleRenderingTemplate(string fileToValidate)
        {
            // The file is loaded into an XmlDocument and then read into an XElement tree; load or
            // parse errors are not caught and reach the caller.
            XmlDocument doc = new XmlDocument();
            doc.Load(fileToValidate);
            XElement datafile = XElement.Load(doc.CreateNavigator().ReadSubtree());
            // Only templateId elements whose parent is an HL7-namespaced ClinicalDocument count.
            // Descendants() leaves out the root itself, so Parent is never null here. The method
            // returns true at the first matching root attribute and ignores the rest.
            var tid = (from cde in datafile.Descendants()
                       where cde.Parent.Name == HL7NS + "ClinicalDocument" &&
                             cde.Name == HL7NS + "templateId"
                       select cde);
            foreach (XElement el in tid)
            {
                XAttribute root = el.Attributes().FirstOrDefault(a => a.Name == "root");
                if (root != null && CdaRenderingTemplateId.Equals(root.Value))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        ///  This method takes a file and returns the first document template id that is not a rendering or core level one template id - otherwise returns an empty string
        /// </summary>
        public static string GetTemplateId(string fileToValidate)
        {
            // Unlike the other id getters, this one uses XPath against the absolute
            // /ClinicalDocument path, so only the document element's own templateId children are
            // looked at. Load errors are not caught.
            XmlDocument doc = new XmlDocument();
            doc.Load(fileToValidate);
            var ns = new XmlNamespaceManager(doc.NameTable);
            ns.AddNamespace("cda", Hl7Ns);
            var roots = doc.SelectNodes("/cda:ClinicalDocument/cda:templateId/@root", ns);
            // Nodes are scanned in document order. The first root value that is neither of the two
            // excluded ids is returned, and "" is returned when every templateId is excluded or
            // none exists.
            if (roots != null)
                foreach (XmlNode root in roots)
                    if (root.Value != CdaRenderingTemplateId && root.Value != CdaCoreLevelOneTemplateId)
                        return root.Value;
            return "";
        }

        /// <summary>
        /// Returns the root attribute of the ClinicalDocument's first id child, or "" when anything
        /// fails.
        /// </summary>
        public static string GetRootId(string fileToValidate)
        {
            string rootID = "";
            try
            {
                XmlDocument doc = new XmlDocument();
                doc.Load(fileToValidate);
                XElement datafile = XElement.Load(doc.CreateNavigator().ReadSubtree());
                // The chain has no null checks. A missing id element or a missing root attribute
                // raises NullReferenceException, and the catch below turns that, along with file
                // load errors, into "".
                rootID = (from cde in datafile.Descendants()
                          where cde.Parent.Name == HL7NS + "ClinicalDocument" &&
                                cde.Name == HL7NS + "id"
                          select cde).FirstOrDefault().Attributes().FirstOrDefault(a => a.Name == "root").Value;
            }
            catch (Exception)
            {
                return "";
            }

            return rootID;
        }

        /// <summary>
        /// Same lookup as GetRootId, but for the id's extension attribute.
        /// </summary>
        public static string GetExtId(string fileToValidate)
        {
            string extID = "";

            try
            {
                XmlDocument doc = new XmlDocument();
                doc.Load(fileToValidate);
                XElement datafile = XElement.Load(doc.CreateNavigator().ReadSubtree());
                XAttribute extIdEl = (from cde in datafile.Descendants()
                                      where cde.Parent.Name == HL7NS + "ClinicalDocument" &&
                                            cde.Name == HL7NS + "id"
                                      select cde).FirstOrDefault().Attributes().FirstOrDefault(a => a.Name == "extension");
                // A missing extension attribute gives "" without an exception. A missing id
                // element still throws inside the chain and is caught as "".
                extID = extIdEl == null ? "" : extIdEl.Value;
            }
            catch (Exception)
            {
                return "";
            }

            return extID;
        }

        /// <summary>
        /// Returns the code attribute of the ClinicalDocument's code child. A missing element, a
        /// missing attribute or an unreadable file all give "".
        /// </summary>
        public static string GetDocTypeCode(string fileToValidate)
        {
            string docType;

            try
            {
                XmlDocument doc = new XmlDocument();
                doc.Load(fileToValidate);
                docType = (from cde in
                               XElement.Load(doc.CreateNavigator().ReadSubtree()).Descendants()
                           where cde.Parent.Name == HL7NS + "ClinicalDocument" &&
                                 cde.Name == HL7NS + "code"
                           select cde).FirstOrDefault().Attributes().FirstOrDefault(a => a.Name == "code").Value;
            }
            catch (Exception)
            {
                return "";
            }

            return docType;
        }
        #endregion cda Helper methods

        #region XPath Validation Methods

        /// <summary>
        /// Handles the validation of String values, 
        /// Used By XPath Checker
        /// </summary>
        public static bool ValidateString(string attr, string val, bool exactMatch, XElement el)
        {
            // Compares a document value (attr) with an expected value (val). A null attr always
            // fails. Both sides lose all whitespace before comparing, so "12 Main St" and
            // "12MainSt" are treated as equal.
            bool result = false;

            if (attr != null)
            {
                // The literal "{DOB}" placeholder in the expected value is replaced with "??"
                // before any comparison.
                val = val.Replace("{DOB}", "??");

                // remove whitespace from attr and val
                attr = Regex.Replace(attr, @"\s", "");
                val = Regex.Replace(val, @"\s", "");
                if (exactMatch)
                {
                    // Exact mode ignores case and leading or trailing dots. For example, attr " 12
                    // Main St. " and val "12 main st" become "12MAINST." and "12MAINST"; trimming
                    // the dot makes them equal, so the result is true.
                    if (attr.ToUpper().Trim('.').Equals(val.ToUpper().Trim('.')))
                    {
                        result = true;
                    }
                    else
                    {
                        // An expected value of "*" means "any non-empty value" and only fails when
                        // attr is empty.
                        if (val == "*" && attr.Length > 0)
                        {
                            result = true;
                        }
                    }
                }
                else
                {
                    // collapse whitespace in values before comparison
                    string escapedAttr = Regex.Replace(attr, @"(\s|\t|\r|\n|\f|\v)+", " ");
                    string escapedVal = Regex.Replace(val, @"(\s|\t|\r|\n|\f|\v)+", " ");

                    // Non-exact mode is a case-insensitive substring test: val "main" matches attr
                    // "12 Main St".
                    if (escapedAttr.ToUpper().Contains(escapedVal.ToUpper()))
                    {
                        result = true;
                    }
                    else
                    {
                        // When the substring test fails, the check still passes if the given
                        // element has any child elements, whatever its text is.
                        if ((escapedVal == "*" && attr.Length > 0) || (el != null && el.Descendants().Count() > 0))
                        {
                            result = true;
                        }
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Handles the validation of a Single Address, this Function is needed to ignore ordering of the subelements of the Address element when validating
        /// Used By XPath Checker
        /// </summary>
        public static bool ValidateAddress(XElement el, string val, XPathNode xpn)
        {
            // Builds one string from the address parts in a fixed order and compares it with the
            // expected value, so the order of the parts in the document does not matter. A null
            // element returns false and records nothing.
            bool result = false;
            string current = "";
            if (el != null)
            {
                // For each named part, only the first matching descendant is used. All
                // streetAddressLine elements are kept, in document order.
                var attr = el.Attributes().FirstOrDefault(a => a.Name == "use");
                var country = el.Descendants().FirstOrDefault(a => a.Name == HL7NS + "country");
                var state = el.Descendants().FirstOrDefault(a => a.Name == HL7NS + "state");
                var city = el.Descendants().FirstOrDefault(a => a.Name == HL7NS + "city");
                var postCode = el.Descendants().FirstOrDefault(a => a.Name == HL7NS + "postalCode");
                var houseNumber = el.Descendants().FirstOrDefault(a => a.Name == HL7NS + "houseNumber");
                var streetName = el.Descendants().FirstOrDefault(a => a.Name == HL7NS + "streetName");
                var streetNameType = el.Descendants().FirstOrDefault(a => a.Name == HL7NS + "streetNameType");
                var streetAddressLine = (from a in el.Descendants() where a.Name == HL7NS + "streetAddressLine" select a).ToList();

                // The concatenation order is: "(@use|" + use + ")", each street line, houseNumber,
                // streetName, streetNameType, city, state, postalCode. The expected value has to
                // be written in this order.
                if (attr != null)
                {
                    current = current + "(@use|" + attr.Value + ")";
                }
                if (streetAddressLine != null)
                {
                    foreach (XElement l in streetAddressLine)
                    {
                        current = current + l.Value;
                    }
                }
                if (houseNumber != null)
                {
                    current = current + houseNumber.Value;
                }
                if (streetName != null)
                {
                    current = current + streetName.Value;
                }
                if (streetNameType != null)
                {
                    current = current + streetNameType.Value;
                }
                if (city != null)
                {
                    current = current + city.Value;
                }
                if (state != null)
                {
                    current = current + state.Value;
                }
                if (postCode != null)
                {
                    current = current + postCode.Value;
                }

                // The raw concatenation, before normalizing, is added to the node's
                // ComparisonStrings list, so the recorded text keeps its spaces and punctuation.
                xpn.ComparisonStrings.Add(current);
                current = Regex.Replace(current, @"\s", "");
                current = current.Replace(",", "").Replace(".", "");
                val = Regex.Replace(val, @"\s", "");
                val = val.Replace(",", "").Replace(".", "");
                // Whitespace, commas and periods are removed from both sides, then they are
                // compared ignoring case. For example, use "H", line "1 Smith St", city "Sydney",
                // state "NSW" and postcode "2000" build "(@USE|H)1SMITHSTSYDNEYNSW2000", which
                // matches val "(@use|H)1 Smith St, Sydney NSW 2000".
                if (current.ToUpper().Equals(val.ToUpper()))
                {
                    result = true;
                }
            }
            return result;
        }

        /// <summary>
        /// Compares date-times parsed with the Constants.DateTimeStyles formats under en-US
        /// culture. An expected value that neither parses nor is "*" fails at once, even if attr is
        /// null.
        /// </summary>
        public static bool ValidateDateTime(string attr, string val)
        {
            var provider = CultureInfo.CreateSpecificCulture("en-US");
            var dates = DateTimeStyles.None;
            DateTime d1;
            bool result = false;
            // When val is "*", d1 is left at default and is never used, because every later branch
            // checks for "*" first.
            if (!DateTime.TryParseExact(val, Constants.DateTimeStyles, provider, dates, out d1) && val != "*")
            {
                return false;
            }

            if (attr != null)
            {
                DateTime d2;
                if (val != "*" && DateTime.TryParseExact(attr, Constants.DateTimeStyles, provider, dates, out d2))
                {
                    if (d2 == d1)
                    {
                        result = true;
                    }
                }
                else
                {
                    // The wildcard passes any non-empty attr, even one that does not parse as a
                    // date-time. A parsable val with an unparsable attr falls through here and
                    // stays false.
                    if (val == "*" && attr.Length > 0)
                    {
                        result = true;
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Format check only: true when attr parses with one of the date-time formats under en-US
        /// culture. Null or empty attr returns false.
        /// </summary>
        public static bool ValidateDateTime(string attr)
        {
            var provider = CultureInfo.CreateSpecificCulture("en-US");
            var dates = DateTimeStyles.None;
            DateTime d1;

            if (!DateTime.TryParseExact(attr, Constants.DateTimeStyles, provider, dates, out d1))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// True when attr parses as a date-time equal to one of the precondition values.
        /// Precondition values that do not parse are skipped quietly, so an empty or fully
        /// unparsable list always gives false.
        /// </summary>
        public static bool ValidateDateTimeFromPreRequisite(string attr, List<string> preConditionValues)
        {
            var provider = CultureInfo.CreateSpecificCulture("en-US");
            var dates = DateTimeStyles.None;
            DateTime d1;
            List<DateTime> dts = new List<DateTime>();

            // All precondition values are parsed first, then attr is compared with the parsed set.
            foreach (string precondVal in preConditionValues)
            {
                DateTime df;
                if (DateTime.TryParseExact(precondVal, Constants.DateTimeStyles, provider, dates, out df))
                {
                    dts.Add(df);
                }
            }

            if (DateTime.TryParseExact(attr, Constants.DateTimeStyles, provider, dates, out d1))
            {
                foreach (DateTime precondValDate in dts)
                {
                    if (precondValDate == d1)
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Matches attr against each precondition value, ignoring case and leading or trailing
        /// dots. Unlike ValidateString, whitespace is kept, so "Main St" and "MainSt" differ. With
        /// a non-empty list, attr must not be null.
        /// </summary>
        public static bool ValidateStringFromPreRequisite(string attr, List<string> preConditionValues)
        {
            foreach (string precondVal in preConditionValues)
            {
                // Returns on the first match, so duplicate precondition values make no difference.
                // An empty list gives false.
                if (attr.ToUpper().Trim('.').Equals(precondVal.ToUpper().Trim('.')))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Same rules as ValidateDateTime(attr, val), but both sides use the date-only DateStyles
        /// formats: "*" passes any non-empty attr, and an expected value that is neither parsable
        /// nor "*" fails.
        /// </summary>
        public static bool ValidateDate(string attr, string val)
        {

            var provider = CultureInfo.CreateSpecificCulture("en-US");
            var dates = DateTimeStyles.None;
            DateTime d1;
            bool result = false;
            if (!DateTime.TryParseExact(val, DateStyles, provider, dates, out d1) && val != "*")
            {
                return false;
            }

            if (attr != null)
            {
                DateTime d2;
                if (val != "*" && DateTime.TryParseExact(attr, DateStyles, provider, dates, out d2))
                {
                    if (d2 == d1)
                    {
                        result = true;
                    }
                }
                else
                {
                    if (val == "*" && attr.Length > 0)
                    {
                        result = true;
                    }
                }
            }

            return result;
        }

        public static bool ValidateDate(string attr)
        {
            var provider = CultureInfo.CreateSpecificCulture("en-US");
            var dates = DateTimeStyles.None;
            DateTime d1;

            if (!DateTime.TryParseExact(attr, DateStyles, provider, dates, out d1))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Checks that attr falls inside the range written in val as "begin-end". Both ends must
        /// parse with DateStyles, or the result is false whatever attr is.
        /// </summary>
        public static bool ValidateDateRange(string attr, string val)
        {
            bool result = false;
            CultureInfo provider = CultureInfo.CreateSpecificCulture("en-US");
            DateTimeStyles dates = DateTimeStyles.None;
            DateTime beginDate;
            DateTime endDate;

            // The range is split on every '-', so exactly two parts are needed. Any date format
            // that uses '-' itself splits into more parts and is rejected. Spaces around the dash
            // are allowed because each part is trimmed.
            string[] dateRange = val.Split('-');

            if (dateRange.Length != 2)
            {
                return false;
            }

            string begin = dateRange[0].Trim();
            string end = dateRange[1].Trim();

            if (!DateTime.TryParseExact(begin, DateStyles, provider, dates, out beginDate))
            {
                return false;
            }

            if (!DateTime.TryParseExact(end, DateStyles, provider, dates, out endDate))
            {
                return false;
            }

            DateTime actualDate;

            if (attr != null)
            {
                if (DateTime.TryParseExact(attr, DateStyles, provider, dates, out actualDate))
                {
                    // Both bounds are inclusive: attr equal to begin or to end passes. A range
                    // whose begin is after its end matches nothing.
                    if (actualDate >= beginDate &&
                        actualDate <= endDate)
                    {
                        result = true;
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Checks that attr itself is a well-formed date range, not that a value lies within one.
        /// It needs two '-'-separated parts, both parsable with DateStyles, and begin on or before
        /// end, so a one-day range passes. A null attr throws on Split.
        /// </summary>
        public static bool ValidateDateRange(string attr)
        {
            bool result = false;
            CultureInfo provider = CultureInfo.CreateSpecificCulture("en-US");
            DateTimeStyles dates = DateTimeStyles.None;
            DateTime beginDate;
            DateTime endDate;

            string[] dateRange = attr.Split('-');

            if (dateRange.Length != 2)
            {
                return false;
            }

            string begin = dateRange[0].Trim();
            string end = dateRange[1].Trim();

            if (!DateTime.TryParseExact(begin, DateStyles, provider, dates, out beginDate))
            {
                return false;
            }

            if (!DateTime.TryParseExact(end, DateStyles, provider, dates, out endDate))
            {
                return false;
            }

            // Equal bounds count as valid; only a begin later than end is rejected.
            if (beginDate <= endDate)
            {
                result = true;
            }

            return result;
        }

        /// <summary>
        /// Date-time version of ValidateDateRange(attr). Each end is parsed with
        /// Constants.DateTimeStyles, and the same two-part '-' split rule applies.
        /// </summary>
        public static bool ValidateDateTimeRange(string attr)
        {
            bool result = false;
            CultureInfo provider = CultureInfo.CreateSpecificCulture("en-US");
            DateTimeStyles dates = DateTimeStyles.None;
            DateTime beginDate;
            DateTime endDate;

            string[] dateRange = attr.Split('-');

            if (dateRange.Length != 2)
            {
                return false;
            }

            string begin = dateRange[0].Trim();
            string end = dateRange[1].Trim();

            if (!DateTime.TryParseExact(begin, Constants.DateTimeStyles, provider, dates, out beginDate))
            {
                return false;
            }

            if (!DateTime.TryParseExact(end, Constants.DateTimeStyles, provider, dates, out endDate))
            {
                return false;
            }

            if (beginDate <= endDate)
            {
                result = true;
            }

            return result;
        }
        #endregion XPath Validation Methods

        /// <summary>
        /// Finds the message type whose TemplateId equals the root of one of the ClinicalDocument's
        /// templateId children. It returns null when none match; file load errors propagate.
        /// </summary>
        public static CDAMessageType GetProduct(string fileToValidate, List<CDAMessageType> cdaMessageTypes)
        {
            CDAMessageType product = null;
            XmlDocument doc = new XmlDocument();
            doc.Load(fileToValidate);
            List<XElement> tid = (from cde in
                                      XElement.Load(doc.CreateNavigator().ReadSubtree()).Descendants()
                                  where cde.Parent.Name == HL7NS + "ClinicalDocument" &&
                                        cde.Name == HL7NS + "templateId"
                                  select cde).ToList();
            // The break only leaves the inner loop, and the outer loop goes on over later
            // templateIds. When several templateIds match, the one that comes last in the document
            // decides the result.
            foreach (XElement el in tid)
            {
                XAttribute root = el.Attributes().FirstOrDefault(a => a.Name == "root");
                foreach (CDAMessageType p in cdaMessageTypes)
                {
                    if (root != null && root.Value == p.TemplateId)
                    {
                        product = p;
                        break;
                    }
                }
            }
            return product;
        }

        /// <summary>
        /// Reads a level from the input file name by substring tests in a fixed priority order, and
        /// the first hit wins. "x_1A-2-.xml" gives "1A" because the 1A test runs first. The tests
        /// are case-sensitive, and a name matching none of them gives "??".
        /// </summary>
        public static string GetConformanceLevel(string inputFileName)
        {
            string confLevel = "??";
            // The "2" case needs a separator or dot on both sides, such as "-2-" or "_2.", so a
            // "2" inside other text is not picked up. The lettered levels only need the leading
            // separator.
            if (inputFileName.Contains("-1A") || inputFileName.Contains("_1A"))
            {
                confLevel = "1A";
            }
            else if (inputFileName.Contains("-1B") || inputFileName.Contains("_1B"))
            {
                confLevel = "1B";
            }
            else if (inputFileName.Contains("-2-") ||
                     inputFileName.Contains("_2_") ||
                     inputFileName.Contains("_2.") ||
                     inputFileName.Contains("-2."))
            {
                confLevel = "2";
            }
            else if (inputFileName.Contains("-3A") ||
                     inputFileName.Contains("_3A"))
            {
                confLevel = "3A";
            }
            else if (inputFileName.Contains("-3B") ||
                     inputFileName.Contains("_3B"))
            {
                confLevel = "3B";
            }

            return confLevel;
        }

        #region namespace and signdoc parsing
        /// <summary>
        /// Adds the XML Namespaces that are declared on the ClinicalDocument element of the CDADoc
        /// </summary>
        /// <param name="xmlDoc">
        /// The cda document
        /// </param>
        /// <returns>
        /// An xpath namespace manager.
        /// </returns>
        public static XmlNamespaceManager ParseCdaDocNamespaces(XmlDocument xmlDoc)
        {
            // Builds a manager from the document's name table. The empty prefix is bound to ExtNs
            // first, then every prefixed declaration on the first HL7 ClinicalDocument element is
            // added.
            XmlNamespaceManager curmgr = new XmlNamespaceManager(xmlDoc.NameTable);
            curmgr.AddNamespace("", ExtNs);

            // An out-of-range index on XmlNodeList gives null, so a document with no HL7
            // ClinicalDocument returns a manager holding only the ExtNs default mapping.
            var cldoc = xmlDoc.GetElementsByTagName("ClinicalDocument", Hl7Ns)[0] as XmlElement;
            if (cldoc != null)
            {
                foreach (XmlAttribute att in cldoc.Attributes)
                {
                    // Only xmlns:p attributes have the prefix "xmlns". The document's own default
                    // xmlns declaration is skipped, so the default binding to ExtNs stays.
                    if (att.Prefix == "xmlns")
                    {
                        curmgr.AddNamespace(att.LocalName, att.Value);
                    }
                }
            }

            return curmgr;
        }

        /// <summary>
        /// Adds the XML Namespaces that are in the SignDoc as NS "[prefix]"
        /// </summary>
        /// <param name="signDoc"></param>
        /// <returns>Namespace Manager</returns>
        public static XmlNamespaceManager ParseSignDocNamespaces(XmlDocument signDoc)
        {
            // Unlike ParseCdaDocNamespaces, this walks every element in the signature document and
            // collects prefixed declarations made anywhere in it, not only on the root.
            XmlNamespaceManager curmgr = new XmlNamespaceManager(signDoc.NameTable);
            foreach (XmlNode node in signDoc.GetElementsByTagName("*"))
            {
                if (node is XmlElement)
                {
                    foreach (XmlAttribute att in node.Attributes)
                    {
                        // A default declaration has the local name "xmlns" and is left out, so
                        // only xmlns:p attributes are added, under their own prefix p.
                        if (att.Name.StartsWith("xmlns") && att.LocalName != "xmlns")
                        {
                            curmgr.AddNamespace(att.LocalName, att.Value);
                        }
                    }
                }
            }
            return curmgr;
        }

        #endregion namespace and signdoc parsing

        #region markupResults
        /// <summary>
        /// Marks up the results xml document to create the output for Validate and Report
        /// </summary>
        /// <param name="xmlDoc"></param>
        /// <param name="sigval"></param>
        public static void MarkUpResults(XmlDocument xmlDoc, string sigval)
        {
            // Rewrites xmlDoc in place. A SignatureValidation element goes under the report
            // header; each issue with a context gets a numbered bookmark near its context element
            // and a "Go to Issue" link on its test. The report's ClinicalDocument is then copied
            // in as escaped text, and the escaped bookmarks in that text are swapped for styled
            // HTML blocks. Any failure is wrapped as "Markup Error".
            try
            {
                List<string> messages = new List<string>();
                List<string> tests = new List<string>();
                var rootEl = XElement.Load(xmlDoc.CreateNavigator().ReadSubtree());
                XDocument doc = new XDocument(rootEl);
                XmlNamespaceManager curmgr = ParseCdaDocNamespaces(xmlDoc);
                var nsPrefix = GetHl7NamespacePrefix(curmgr);
                // The report header is assumed to exist. If it is missing, report is null and the
                // Add below throws, which ends up as the "Markup Error" exception.
                XElement report = rootEl.XPathSelectElement("/Report/ReportHeader", curmgr);
                XElement sigVal = new XElement("SignatureValidation");
                sigVal.Value = sigval;
                report.Add(sigVal);
                // Issues are read from the XmlDocument, while all edits go to the separate
                // XElement tree rootEl. The edits only reach xmlDoc through the final LoadXml, and
                // only when a ClinicalDocument copy is made.
                foreach (var item in xmlDoc.GetElementsByTagName("Results"))
                {
                    XmlNodeList issues = ((XmlElement)item).GetElementsByTagName("issue");
                    XElement results = rootEl.XPathSelectElement("/Report/Results", curmgr);
                    // The AnchorTop target is what each issue block's "Top" link points to. It is
                    // set to an empty namespace and placed just before the Results element.
                    XElement anchortop = new XElement("a");
                    anchortop.Add(new XAttribute("name", "AnchorTop"));
                    anchortop.Add(new XAttribute("xmlns", ""));
                    results.AddBeforeSelf(anchortop);
                    int issueNumber = 0;
                    foreach (XmlElement m in issues)
                    {
                        string path = XmlHelper.FindXPath(m);
                        XmlNodeList context = m.GetElementsByTagName("context");
                        XmlNodeList isocontext = m.GetElementsByTagName("isocontext");
                        // Issues without a context element are skipped entirely: they get no
                        // number, no message or test entry, and no link.
                        if (context.Count != 0)
                        {
                            string con = context.Item(0).InnerText;
                            string isocon = isocontext.Item(0).InnerText;
                            messages.Add(m.GetElementsByTagName("message").Item(0).InnerText.Trim());
                            tests.Add(m.GetElementsByTagName("test").Item(0).InnerText);
                            string[] steps = con.Split('/');
                            string xpath = "./";
                            if (isocon != "true")
                            {
                                foreach (String step in steps)
                                {
                                    if (!string.IsNullOrEmpty(step))
                                    {
                                        string stepName = "";
                                        int elEnd = step.IndexOf('[');
                                        stepName = elEnd > 0 ? step.Substring(0, elEnd) : step;
                                        string predicate = elEnd > 0 ? step.Substring(elEnd, step.Length - elEnd) : "";
                                        // A colon at position 0 is not treated as a prefix
                                        // separator; only a prefix of at least one character is
                                        // removed.
                                        int nsPos = stepName.IndexOf(":");
                                        if (nsPos > 0)
                                        {
                                            stepName = stepName.Substring(nsPos + 1, stepName.Length - nsPos - 1);
                                        }
                                        xpath = xpath + "/*[local-name()='" + stepName + "']" + predicate;
                                    }
                                }
                            }
                            else
                            {
                                // When isocontext is "true", the context is appended as it is,
                                // without the prefix rewrite, so it must already work as relative
                                // XPath without a namespace manager.
                                xpath = xpath + con;
                            }

                            issueNumber += 1;
                            // XPathSelectElement returns the first match in document order. When
                            // nothing matches, the issue still gets a number and a link, but no
                            // bookmark is placed.
                            XElement contextElement = rootEl.XPathSelectElement(xpath);
                            var bookmark = new XElement("a");
                            bookmark.Add(new XAttribute("name", "yyy" + issueNumber.ToString()));

                            if (contextElement != null)
                            {
                                // For a ClinicalDocument context the bookmark goes in as its first
                                // child, so it ends up inside the document text that is copied
                                // later. For any other element it goes just before that element.
                                if (contextElement.Name.LocalName.Equals("ClinicalDocument"))
                                {
                                    contextElement.AddFirst(bookmark);
                                }
                                else
                                {
                                    contextElement.AddBeforeSelf(bookmark);
                                }
                            }
                            // The issue's own report path, taken from the XmlDocument, finds its
                            // test element in rootEl. If that element is not found, test is null
                            // and Add throws.
                            XElement test = rootEl.XPathSelectElement(path + "/test", curmgr);
                            var link = new XElement("a");
                            link.Add(new XAttribute("href", "#" + "yyy" + issueNumber.ToString()));
                            link.Value = "Go to Issue";
                            test.Add(link);
                        }
                    }
                }
                // Built with the HL7 prefix from curmgr, since XPath cannot match a namespaced
                // element without one.
                XElement clinicalDocument = rootEl.XPathSelectElement("/Report[1]/TestObject[1]/" + nsPrefix + ":ClinicalDocument", curmgr);
                if (clinicalDocument != null)
                {
                    // ToString makes the ClinicalDocument, bookmarks included, into text. Storing
                    // it as a value escapes it, so each bookmark shows up as "&lt;a name=..." in
                    // the serialized report, and the loop below searches for exactly that text.
                    XElement clinicalDocumentNew = new XElement("ClinicalDocumentNew");
                    string clinicalDocumentText = clinicalDocument.ToString();
                    clinicalDocumentNew.Value = clinicalDocumentText;
                    clinicalDocument.Parent.Add(clinicalDocumentNew);

                    // The whole report tree is serialized to one string so the escaped bookmarks
                    // can be replaced with real HTML markup.
                    string xml = Serialize(rootEl);
                    // Bookmark i is paired with messages[i - 1] and tests[i - 1], because issues
                    // are numbered from 1 in the same order those lists are filled.
                    for (int i = 1; i <= messages.Count; i++)
                    {
                        // The bookmark text shows up either with or without the xmlns=""
                        // attribute, so both forms are searched for. The test text has only '<'
                        // escaped, while the message is fully XML-escaped.
                        if (xml.Contains("&lt;a name=\"yyy" + i.ToString() + "\" xmlns=\"\" /&gt;"))
                        {
                            xml = xml.Replace("&lt;a name=\"yyy" + i.ToString() + "\" xmlns=\"\" /&gt;", "<div style=\"" + MarkupStyle + "\"><a class=\"ErrorHeading\" name=\"" + "yyy" + i.ToString() + "\" style=\"" + MarkupStyle + "\" >Issue #" + i.ToString() + " - " + tests[i - 1].Replace("<", "&lt;") + "</a><br/><div class=\"content\">" + System.Security.SecurityElement.Escape(messages[i - 1]) + "</div><a href=\"#AnchorTop\">Top</a></div>");
                        }
                        else
                        {
                            xml = xml.Replace("&lt;a name=\"yyy" + i.ToString() + "\" /&gt;", "<div style=\"" + MarkupStyle + "\"><a class=\"ErrorHeading\" name=\"" + "yyy" + i.ToString() + "\" style=\"" + MarkupStyle + "\" >Issue #" + i.ToString() + " - " + tests[i - 1].Replace("<", "&lt;") + "</a><br/><div class=\"content\">" + System.Security.SecurityElement.Escape(messages[i - 1]) + "</div><a href=\"#AnchorTop\">Top</a></div>");
                        }
                    }

                    // The report is reloaded from the edited string, which replaces the caller's
                    // document contents. When no ClinicalDocument copy exists, xmlDoc is left as
                    // it was.
                    xmlDoc.LoadXml(xml);
                }
            }
            catch (Exception e)
            {
                // Any failure during markup is wrapped in a general Exception, with the original
                // kept as the inner exception.
                throw new Exception("Markup Error", e);
            }
        }

        /// <summary>
        /// Serializes the generic type to a string
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="value"></param>
        /// <returns></returns>
        public static string Serialize<T>(T value)
        {
            // A null value gives null instead of an empty document. Otherwise XmlSerializer writes
            // the value with an XML declaration and no indentation.
            if (value == null)
            {
                return null;
            }
            var serializer = new XmlSerializer(typeof(T));

            var settings = new XmlWriterSettings
            {
                Encoding = new UnicodeEncoding(false, false), // no BOM in a .NET string
                Indent = false,
                OmitXmlDeclaration = false
            };

            // The string writer gathers the XML text. The inner XmlWriter is disposed first so all
            // output is flushed before ToString reads it.
            using (var textWriter = new Utf8StringWriter())
            {
                using (var xmlWriter = XmlWriter.Create(textWriter, settings))
                {
                    serializer.Serialize(xmlWriter, value);
                }
                return textWriter.ToString();
            }
        }
        #endregion markupResults

        #region CdaPackage
        /// <summary>
        /// Extracts the contents of a package file. 
        /// Attempts signature verification. If this fails then signature verification is ignored.
        /// </summary>
        /// <param name="zipFileBytes"></param>
        /// <param name="inputFileName"></param>
        /// <returns>CDA Package</returns>
        public static CDAPackage GetCdaPackage(byte[] zipFileBytes, string inputFileName)
        {
            CDAPackage package = null;

            // A null byte array means the package is read from the path in inputFileName; when
            // bytes are given, they are used and the path is ignored. The first attempt passes
            // VerifyCertificate as the certificate check.
            try
            {
                // try validating cda message signature
                if (zipFileBytes == null)
                {
                    package = CDAPackageUtility.Extract(inputFileName, VerifyCertificate);
                }
                else
                {
                    package = CDAPackageUtility.Extract(zipFileBytes, VerifyCertificate);
                }
            }
            catch (ArgumentException e)
            {
                // CDA root element not found in cda message
                throw new ValidatorHelperCdaRootMissingException(e.Message);
            }
            catch (Exception)
            {
                // Any failure other than ArgumentException leads to a second attempt that skips
                // signature checking. ArgumentNullException is an ArgumentException, so it also
                // becomes the root-missing exception instead of reaching this fallback.
                try
                {
                    if (zipFileBytes == null)
                    {
                        package = CDAPackageUtility.ExtractAndIgnoreSignatureVerification(File.ReadAllBytes(@inputFileName));
                    }
                    else
                    {
                        package = CDAPackageUtility.ExtractAndIgnoreSignatureVerification(zipFileBytes);
                    }
                }
                catch (Exception ex)
                {
                    // When the failure is the vendor ValidationException, its gathered messages
                    // are written to the console before the general error line.
                    Torvirix.VendorLibrary.Common.ValidationException vex = ex as Torvirix.VendorLibrary.Common.ValidationException;

                    if (vex != null)
                    {
                        Console.WriteLine(vex.GetMessagesString(), "File error");
                    }

                    Console.WriteLine("Error: Can't open message file.", "File Error");
                    // When both attempts fail, null is returned instead of throwing, so callers
                    // have to check for a null package.
                    return null;
                }

                return package;
            }

            return package;
        }

        public static void VerifyCertificate(X509Certificate2 certificate)
        {
        }

        /// <summary>
        /// Determines whether the given certificate is a Contracted Service Provider Organization certificate.
        /// </summary>
        /// <param name="cert">
        /// The certificate to check.
        /// </param>
        public static bool IsContractedServiceProviderOrganizationCertificate(X509Certificate2 cert)
        {
            // O=MEDICARE AUSTRALIA - ECLIPSE TEST,DC=ELECTRONICHEALTH,DC=NET,DC=AU
            string organizationPattern = "O=(?<organization>[^,]*),\\s*DC=ELECTRONICHEALTH,\\s*DC=NET,\\s*DC=AU";
            // Looks for an organization name followed by the three DC components anywhere in the
            // subject distinguished name. The match is case-sensitive, and \s* allows a space or
            // none after each comma.
            return Regex.Match(cert.SubjectName.Name, organizationPattern).Success;
        }

        /// <summary>
        /// Determines whether the given certificate is a Healthcare Service Provider Organization certificate.
        /// </summary>
        /// <param name="cert"></param>
        /// <returns></returns>
        public static bool IsHealthcareServiceProviderOrganizationCertificate(X509Certificate2 cert)
        {
            // Example: CN=general.8003627000000295.id.electronichealth.net.au, OU=TORVIRIX, O=AUEHR, L=NSW, S=Australia, C=AU
            string organizationPattern = @"general\.(?<HPIO>800362\d{10,})\.id\.electronichealth\.net\.au"; // HPIO = 800362{15}

            // Looks anywhere in the subject name for a host label of the form
            // general.<digits>.id.electronichealth.net.au, where the digits are the fixed
            // six-digit lead followed by at least ten more. The dots are escaped, so they must be
            // real dots.
            return Regex.Match(cert.SubjectName.Name, organizationPattern).Success;
        }

        /// <summary>
        /// Returns the HPI-O for the given End Entity Organization certificate.
        /// </summary>
        public static string GetHpioFromHealthcareServiceProviderOrganizationCertificate(X509Certificate2 cert)
        {
            // Uses the same pattern as IsHealthcareServiceProviderOrganizationCertificate, and the
            // two must stay in step. When there is no match the group value is an empty string, so
            // a certificate that is not a healthcare organization certificate gives "".
            string hpio = Regex.Match(cert.SubjectName.Name, @"general\.(?<HPIO>800362\d{10,})\.id\.electronichealth\.net\.au").Groups["HPIO"].Value;
            return hpio;
        }
        #endregion CdaPackage

        /// <summary>
        ///  makes the xml file name in the WORKING DIR
        /// </summary>
        public static string MakeXmlFileName(string inputFileName, string wkdir)
        {
            // The input's full name, extension included, gets ".xml" appended: "doc.zip" becomes
            // "doc.zip.xml" in the working directory.
            return MakeFileName(inputFileName, wkdir, ".xml");
        }

        /// <summary>
        ///  makes the signature file name in the WORKING DIR
        /// </summary>
        public static string MakeSignatureFileName(string inputFileName, string wkdir)
        {
            // Appends "_Signature.xml" to the input file name and places it in the working
            // directory, for example "doc.zip_Signature.xml".
            return MakeFileName(inputFileName, wkdir, "_Signature.xml");
        }

        /// <summary>
        /// Keeps only the text after the last backslash, then joins the working directory, a
        /// backslash, that name and the third argument. For example, "C:\in\doc.zip" with "C:\work"
        /// and ".xml" gives "C:\work\doc.zip.xml". Forward-slash paths are not split, and a wkdir
        /// ending in a backslash produces a doubled separator.
        /// </summary>
        public static string MakeFileName(string inputFileName, string wkdir, string fileName)
        {
            // Get file name with out path
            string tempFile = inputFileName.Substring(inputFileName.LastIndexOf("\\") + 1);

            // and combine with the working dir and suffix
            tempFile = wkdir + "\\" + tempFile + fileName;

            return tempFile;
        }

    }
}
