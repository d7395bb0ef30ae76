/*
 * Declares operations for terminology reference data: checking for reference sets and code system
 * versions, reading version numbers and file names from folders, loading data from files, bulk
 * inserting CSV or XML into named tables, and copying data.
 */
namespace Torvirix.CDAValidation.Bal
{
    public interface ITermManagement
    {
        bool RefSetsExist(string type, string selectedPath);

        string GetVersionNumber(string datasetType, string folder);

        bool GetFileNames(string datasetType, string folder);

        bool LoadData(string dataType, string fileFolderName);

        string GetLatestSnomedVersion();

        void BulkInsertFromCSV(string file_path, string table_name, char splitter, int columns,
            bool ignorefirstrow, int activeField, bool hasRefsetField = false);

        void BulkInsertFromXML(string file_path, string table_name, string xpath, string nodeName, string titleName, string effectiveName, int minLength);

        void AddNewVersion(string codeSystemName, string codeSystem);

        bool CheckVersionExists(string codesystemname);

        void LoadSingleFile(string folder);

        void CopyData();
    }
}
