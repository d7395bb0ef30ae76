/*
 * Pairs a reference-set code with a file name and a table name, all set through the constructor
 * and publicly settable afterwards.
 */
namespace Torvirix.CDAValidation.Bal
{
    public class RefSet
    {
        public string RefSetCode { get; set; }
        public string FileName { get; set; }
        public string TableName { get; set; }

        public RefSet(string refSetCode, string fileName, string tableName)
        {
            RefSetCode = refSetCode;
            FileName = fileName;
            TableName = tableName;
        }
    }
}
