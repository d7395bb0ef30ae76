/*
 * Plain data holder for one document type, with no logic: its message type, directory, template id
 * and a list of conformance level strings.
 */
using System.Collections.Generic;

namespace Torvirix.CDAValidation.Entity
{
    public class CDAMessageType
    {
        public string MessageType { get; set; }
        public string Directory { get; set; }
        public string TemplateId { get; set; }
        public List<string> ConformanceLevels { get; set; }
    }
}
