/*
 * Small types ValidatorHelper uses: the XPath checker's node, which collects the strings an
 * address was compared as, and a StringWriter that reports UTF-8, so serialised XML declares it.
 */
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Torvirix.CDAValidation.ValidationLibrary
{
    public class XPathNode
    {
        public List<string> ComparisonStrings { get; } = new List<string>();
    }

    public class Utf8StringWriter : StringWriter
    {
        public override Encoding Encoding
        {
            get { return Encoding.UTF8; }
        }
    }
}
