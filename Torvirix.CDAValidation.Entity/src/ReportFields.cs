/*
 * Persists a test report's descriptive text fields by XML-serializing the whole object to a fixed
 * file name, relative to the process's current directory. SaveToXml writes that file and replaces
 * any earlier one. LoadFromXml reads it back, and returns an instance with all properties null
 * when the file does not exist.
 */
using System.IO;
using System.Xml.Serialization;

namespace Torvirix.CDAValidation.Entity
{
    public class ReportFields
    {
        #region Fields
        /// <summary>
        /// Relative name, so save and load must run with the same current directory to reach the
        /// same file.
        /// </summary>
        private const string FileName = "report-stub.xml";

        public string Name { get; set; }
        public string Organisation { get; set; }
        public string ReportId { get; set; }
        public string TypeOfDocument { get; set; }
        public string DeveloperName { get; set; }
        public string NameOfImpl { get; set; }
        public string VersionOfImpl { get; set; }
        public string TestEnvironment { get; set; }
        public string LocationOfAssessment { get; set; }
        public string TesterName { get; set; }
        public string TesterOrganisation { get; set; }
        public string OtherInformation { get; set; }
        #endregion

        public void SaveToXml()
        {
            var serializer = new XmlSerializer(typeof(ReportFields));
            var streamWriter = new StreamWriter(FileName);
            serializer.Serialize(streamWriter, this);
            streamWriter.Close();
        }

        public static ReportFields LoadFromXml()
        {
            var serializer = new XmlSerializer(typeof(ReportFields));
            try
            {
                using (var streamReader = new StreamReader(FileName))
                {
                    var reportFields = (ReportFields)serializer.Deserialize(streamReader);
                    streamReader.Close();
                    return reportFields;
                }
            }
            catch (FileNotFoundException)
            {
                // Only a missing file is handled here; a malformed file lets the deserializer's
                // exception reach the caller.
                return new ReportFields();
            }
        }
    }
}
