/*
 * Imports terminology release files into SQL Server staging tables, copies them into the shared
 * concept table, and keeps the tbl_codeSystems registry of loaded versions. A caller first derives
 * a version from the folder name with GetVersionNumber, which stores it in instance state. It then
 * locates files with GetFileNames, checks refsets and existing versions, and calls LoadData. Each
 * dataset type locates its own files, bulk-loads tab-separated or XML rows through parameterised
 * inserts, and runs resource SQL scripts after filling in their #version# and #tablename#
 * placeholders. Static methods list registered datasets as "name, version" strings and delete them
 * together with linked code systems.
 */
using System;
using System.Data.SqlClient;
using Torvirix.CDAValidation.Entity;
using Torvirix.DatabaseHelper.DatabaseHelper;
using System.Data;
using System.Text;
using System.Xml;
using System.IO;
using System.Text.RegularExpressions;
using System.Collections.Generic;
using System.Linq;

namespace Torvirix.CDAValidation.Bal
{
    /// <summary>
    /// Instance state ties the steps together: the version and file-path fields set by
    /// GetVersionNumber and the Get*Files methods are read later by the load and registry methods.
    /// Those calls must therefore happen on the same instance, in that order.
    /// </summary>
    public class TermManagementDRPBa : ITermManagement
    {
        /// <summary>
        /// Set by GetVersionNumber. It is read by CheckVersionExists and AddNewVersion and
        /// substituted for #version# in every copy script, so it must be set before any of those
        /// run.
        /// </summary>
        public string _currentVersion = string.Empty;
        /// <summary>
        /// The concept, description, relationship and language paths are filled by the Get*Files
        /// methods. GetFileNames treats the load as possible only when concept, description and
        /// language are all non-empty.
        /// </summary>
        public string _conceptFileName = string.Empty;
        public string _descriptionFileName = string.Empty;
        public string _relationshipFileName = string.Empty;
        public string _languageFile = string.Empty;
        private string _terminologyConnectionString = string.Empty;
        /// <summary>
        /// Used by the instance load methods. Static methods cannot reach it and build their own
        /// SqlHelper from a connection string.
        /// </summary>
        private readonly DbHelper _dbHelper;
        private const bool deleteImportedData = false;
        private const bool filesLoaded = true;

        public TermManagementDRPBa(string terminologyConnectionString)
        {
            // The raw connection string is kept as well, because the bulk-insert methods open
            // their own SqlConnection rather than going through the helper.
            _dbHelper = new SqlHelper(terminologyConnectionString);
            _terminologyConnectionString = terminologyConnectionString;
        }

        /// <summary>
        /// Reloads only the relationships staging table. It finds the release files, drops any
        /// existing Relationships table, and runs the creation script before streaming the rows in.
        /// </summary>
        public void LoadSingleFile(string folder)
        {
            DirectoryInfo dir = new DirectoryInfo(folder);
            GetSnomedFiles(dir);
            DropConceptsTableIfExists("Relationships");
            string strSQL = File.ReadAllText("Resources\\CreateSnomedTempTables4.sql");
            _dbHelper.ExecuteNonQuery(strSQL);
            // The relationship file is read as 10 tab-separated columns with its header line
            // skipped. A row is inserted only when its third column is "1".
            BulkInsertFromCSV(_relationshipFileName, "Relationships", '\t', 10, true, 3);
        }

        /// <summary>
        /// Builds one "name, version" string per registered code system, for example "ABC,
        /// 12345678". RemoveDataSet splits this format back apart. With no rows the result is an
        /// empty array.
        /// </summary>
        public static string[] GetDataSets(string connectionstring)
        {
            SqlHelper sqlHelper = new SqlHelper(connectionstring);
            List<string> list = new List<string>();

            var ds = sqlHelper.Fill("SELECT codesystemname, codesystemversion FROM tbl_codeSystems ORDER BY codesystemname, codesystemversion");

            if (ds.Tables.Count > 0 && ds.Tables[0].Rows.Count > 0)
            {
                for (int i = 0; i < ds.Tables[0].Rows.Count; i++)
                {
                    list.Add(ds.Tables[0].Rows[i]["codesystemname"].ToString() + ", " + ds.Tables[0].Rows[i]["codesystemversion"].ToString());
                }
            }

            return list.ToArray();
        }

        /// <summary>
        /// Only the first row of the descending sort is used, so the method returns the greatest
        /// version string by SQL string order. For a stored version ".../version/12345678" the text
        /// after the last '/' gives "12345678".
        /// </summary>
        public string GetLatestSnomedVersion()
        {
            SqlHelper sqlHelper = new SqlHelper(_terminologyConnectionString);

            var ds = sqlHelper.Fill("SELECT codesystemversion FROM tbl_codeSystems WHERE codesystemname = 'SNOMED CT-AU' ORDER BY codesystemversion DESC");

            if (ds.Tables.Count > 0 && ds.Tables[0].Rows.Count > 0)
            {
                for (int i = 0; i < ds.Tables[0].Rows.Count; i++)
                {
                    return ds.Tables[0].Rows[i]["codesystemversion"].ToString().Split('/').Last();
                }
            }

            // With nothing registered for "SNOMED CT-AU", today's date is returned in the same
            // eight-digit yyyyMMdd shape as a stored suffix.
            return DateTime.Now.ToString("yyyyMMdd");
        }

        /// <summary>
        /// Checks the given name against _currentVersion, so GetVersionNumber has to run first.
        /// Both values pass through EscapeSqlLiteral before being placed in the literal SQL.
        /// </summary>
        public bool CheckVersionExists(string codesystemname)
        {
            SqlHelper sqlHelper = new SqlHelper(_terminologyConnectionString);

            var ds = sqlHelper.Fill("SELECT COUNT(*) as total FROM tbl_codeSystems WHERE codesystemname= '" + EscapeSqlLiteral(codesystemname) +
                "' AND codesystemversion = '" + EscapeSqlLiteral(_currentVersion) + "'");
            bool ret = false;
            // The count comes back as an object and is compared as text. Any count other than "0"
            // means the name and version pair is already registered.
            if (ds.Tables.Count > 0 && ds.Tables[0].Rows.Count > 0 && ds.Tables[0].Rows[0]["total"].ToString() != "0")
            {
                ret = true;                
            }

            return ret;
        }

        /// <summary>
        /// Inserts one registry row for the version held in _currentVersion. No duplicate check is
        /// made here; CheckVersionExists is the separate test for that.
        /// </summary>
        public void AddNewVersion(string codeSystemName, string codeSystem)
        {
            string strSQL = string.Format(@"INSERT INTO tbl_codeSystems (CodeSystemName, CodeSystemVersion, CodeSystem) SELECT '{0}', '{1}', '{2}'",
                EscapeSqlLiteral(codeSystemName), EscapeSqlLiteral(_currentVersion), EscapeSqlLiteral(codeSystem));
            SqlHelper sqlHelper = new SqlHelper(_terminologyConnectionString);
            sqlHelper.ExecuteNonQuery(strSQL);
        }

        /// <summary>
        /// Expects the "name, version" format produced by GetDataSets. For example "ABC, 12345678"
        /// splits on the first comma into "ABC" and "12345678", each trimmed.
        /// </summary>
        public static void RemoveDataSet(string connectionstring, string dataset)
        {
            string[] lst = dataset.Split(',');
            string codesystemname = lst[0].Trim();
            string codesystemversion = lst[1].Trim();

            RemoveDataset(connectionstring, codesystemname, codesystemversion);

            // Some code systems are removed in pairs. Deleting a PBS code dataset also deletes the
            // manufacturer-code dataset with the same version, and deleting SNOMED CT-AU also
            // deletes the AMT dataset with the same version.
            if (codesystemname == "Australian PBS Code")
            {
                RemoveDataset(connectionstring, "Australian PBS Manufacturer Code", codesystemversion);
            }
            if (codesystemname == "SNOMED CT-AU")
            {
                RemoveDataset(connectionstring, "Australian Medicines Terminology (AMT)", codesystemversion);
            }
        }

        /// <summary>
        /// Removes every version of a code system: first its concept rows, then its registry rows.
        /// </summary>
        public static void RemoveAllCodeSystemDatasets(string connection, string codesystemname)
        {
            SqlHelper dbHelper = new SqlHelper(connection);

            string strSql = string.Format("DELETE FROM tbl_conceptqry WHERE codesystemname = '{0}'",
                EscapeSqlLiteral(codesystemname));
            dbHelper.ExecuteNonQuery(strSql);

            strSql = string.Format("DELETE FROM tbl_codeSystems WHERE codesystemname = '{0}'",
                EscapeSqlLiteral(codesystemname));
            dbHelper.ExecuteNonQuery(strSql);
        }

        /// <summary>
        /// Deletes the concept rows before the tbl_codeSystems entry, so the registry still lists
        /// the version while its concepts are being removed.
        /// </summary>
        public static void RemoveDataset(string connection, string codesystemname, string codesystemversion)
        {
            DbHelper dbHelper = new SqlHelper(connection);

            string strSql = string.Format("DELETE FROM tbl_conceptqry WHERE codesystemname = '{0}' AND codesystemversion = '{1}'",
                EscapeSqlLiteral(codesystemname), EscapeSqlLiteral(codesystemversion));
            dbHelper.ExecuteNonQuery(strSql);

            // For SNOMED, the AMT rows that the SNOMED load stamped with the same version go too;
            // other loaded SNOMED versions keep theirs.
            if (codesystemname == "SNOMED CT-AU")
            {
                strSql = "DELETE FROM tbl_conceptqry WHERE codesystemname = 'Australian Medicines Terminology (AMT)' AND codeSystemVersion = @version";
                dbHelper.ExecuteNonQuery(strSql, new List<System.Data.Common.DbParameter> { new SqlParameter("@version", codesystemversion) });
            }

            strSql = string.Format("DELETE FROM tbl_codeSystems WHERE codesystemname = '{0}' AND codesystemversion = '{1}'",
                EscapeSqlLiteral(codesystemname), EscapeSqlLiteral(codesystemversion));
            dbHelper.ExecuteNonQuery(strSql);
        }

        /// <summary>
        /// Doubles single quotes so a value can sit inside a SQL string literal, for example a'b
        /// becomes a''b. A null value gives null.
        /// </summary>
        private static string EscapeSqlLiteral(string value)
        {
            return value?.Replace("'", "''");
        }

        private const decimal ExpectedSnomedRefsetCount = 17;
        /// <summary>
        /// The AMT refset folders must yield exactly these counts for RefSetsExist to succeed.
        /// </summary>
        private const decimal ExpectedAMTv2RefsetCount = 7;
        private const decimal ExpectedAMTv3RefsetCount = 9;

        /// <summary>
        /// "SNOMED" needs at least 24 refset entries, while "AMTv2" needs exactly 7 and "AMTv3"
        /// exactly 9 (its seven content refsets, UUQ and ARTGID). Any other type string gives
        /// false.
        /// </summary>
        public bool RefSetsExist(string type, string selectedPath)
        {
            if ("SNOMED".Equals(type))
            {
                return (GetSnomedRefSetList(selectedPath).Count >= 24);
            }
            else if ("AMTv2".Equals(type))
            {
                return (GetAmtv2RefSetList(selectedPath).Count == ExpectedAMTv2RefsetCount);
            }
            else if ("AMTv3".Equals(type))
            {
                return (GetAmtv3RefSetList(selectedPath).Count == ExpectedAMTv3RefsetCount);
            }

            return false;
        }

        /// <summary>
        /// Derives the version from the folder path and stores it in _currentVersion as well as
        /// returning it. If the pattern for the type does not match, _currentVersion keeps its
        /// earlier value for the PBS and AMTv2 branches.
        /// </summary>
        public string GetVersionNumber(string datasetType, string folder)
        {
            if (datasetType == "PBS")
            {
                // For PBS, the first date-shaped group in the path has its dashes removed, so
                // "...1234-56-78" gives "12345678".
                Match spec = Regex.Match(folder, @"(\d\d\d\d-\d\d-\d\d)");
                if (spec.Success)
                {
                    _currentVersion = spec.Groups[0].Value.Replace("-", "");
                }
            }
            else if (datasetType == "AMTv2")
            {
                // For AMTv2, the greedy ".*" makes the last 'v' followed by a digit, any character
                // and two digits win. For example "...v3.12" gives "3.12".
                Match spec = Regex.Match(folder, @"^.*v(\d.\d\d)");
                if (spec.Success)
                {
                    _currentVersion = spec.Groups[1].Value;
                }
            }
            else
            {
                // All other types need the path to end in eight digits. The digits are appended to
                // a module URI prefix: the AMT prefix for "AMT" and the SNOMED prefix for
                // everything else.
                Match spec = Regex.Match(folder, @"^.*(\d\d\d\d\d\d\d\d)$");
                if (spec.Success)
                {
                    _currentVersion = spec.Groups[1].Value;
                }

                if (datasetType == "AMT")
                {
                    _currentVersion = "http://snomed.info/sct/900062011000036108/version/" + spec.Groups[1].Value;
                }
                else
                {
                    _currentVersion = "http://snomed.info/sct/32506021000036107/version/" + spec.Groups[1].Value;
                }
            }
            return _currentVersion;
        }

        /// <summary>
        /// An empty folder is rejected before any directory access. Otherwise the dataset type
        /// picks the file-locating method, and any type not listed is treated as a PBS XML release.
        /// </summary>
        public bool GetFileNames(string datasetType, string folder)
        {
            if (folder == "")
            {
                return false;
            }
            DirectoryInfo dir = new DirectoryInfo(folder);

            if (datasetType == "AMTv2")
            {
                GetAmtv2Files(dir);
            }
            else if (datasetType == "AMT")
            {
                GetAmtFiles(dir);
            }
            else if (datasetType == "SNOMED")
            {
                GetSnomedFiles(dir);
            }
            else
            {
                GetPbsFileXML(dir);
            }
            // Success depends only on the three path fields being non-empty; the relationship path
            // is not checked.
            return (_conceptFileName != "" && _descriptionFileName != "" && _languageFile != "");
        }

        /// <summary>
        /// Dispatches to the import for the dataset type. The order within each branch matters:
        /// staging tables and refsets are loaded before the copy scripts read them. The method
        /// returns true whenever no exception escapes.
        /// </summary>
        public bool LoadData(string dataType, string fileFolderName)
        {
            if (dataType == "AMTv2")
            {
                CreateAndBulkLoadAMTTempTable();
                LoadAmtv2Refsets(fileFolderName);
                CopyAmtv2DataIntoConceptTable();
            }
            else if (dataType == "AMT")
            {
                CreateAndBulkLoadRF2TempTable();
                LoadAmtv3Refsets(fileFolderName);
                CopyAmtDataIntoConceptTable();
            }
            else if (dataType == "SNOMED")
            {
                CreateAndBulkLoadRF2TempTable();
                // LoadSnomedRefsets stages the refset files; CopySnomedDataIntoConceptTable then
                // copies them, and also the AMT product tables.
                List<RefSet> refsets = LoadSnomedRefsets(fileFolderName);
                CopySnomedDataIntoConceptTable(refsets);
                // A SNOMED load also imports the MegaMap mapping files when they are in the same
                // folder. "MEGAMAP" runs only that step.
                ImportCustomPBSMPPWHOFile(fileFolderName);

            }
            else if (dataType == "MEGAMAP")
            {
                ImportCustomPBSMPPWHOFile(fileFolderName);

            }
            else
            {
                // Unrecognised types fall through to the PBS XML path, matching the default in
                // GetFileNames.
                CreateAndBulkLoadPbsTempTable();
                CopyDataIntoConceptTable();
            }
            return true;
        }

        #region AMTv3 Import

        /// <summary>
        /// Searches the RF2 snapshot terminology folder below the release root and picks files by
        /// lower-cased name fragments; if several match, the last one found wins. Any exception is
        /// caught, leaving the path fields as they were.
        /// </summary>
        private void GetSnomedFiles(DirectoryInfo dir)
        {
            try
            {
                FileInfo[] files = dir.GetFiles(@"RF2Release\Snapshot\Terminology\sct2_*.txt", SearchOption.TopDirectoryOnly);
                foreach (FileInfo file in files)
                {
                    if (file.Name.ToLower().Contains("sct2_concept"))
                    {
                        _conceptFileName = file.FullName;
                    }
                    if (file.Name.ToLower().Contains("sct2_description"))
                    {
                        _descriptionFileName = file.FullName;
                    }
                    if (file.Name.ToLower().Contains("sct2_relationship"))
                    {
                        _relationshipFileName = file.FullName;
                    }
                }
                // The language file is the first en-AU language snapshot found. If there is none,
                // _languageFile is left unchanged.
                files = dir.GetFiles(@"RF2Release\Snapshot\Refset\Language\der2_cRefset_LanguageSnapshot-en-AU*.txt");
                if (files.Length > 0)
                {
                    _languageFile = files[0].FullName;
                }
            }
            catch (Exception)
            { }
        }

        /// <summary>
        /// Recreates the Concepts, Descriptions and Language staging tables and loads the active
        /// snapshot rows (5, 9 and 7 columns) before indexing Descriptions.
        /// </summary>
        private void CreateAndBulkLoadRF2TempTable()
        {
            string strSQL = "";
            foreach (string table in new[] { "Concepts", "Descriptions", "Relationships", "Language" })
            {
                DropConceptsTableIfExists(table);
            }
            for (int i = 1; i <= 3; i++)
            {
                strSQL = File.ReadAllText("Resources\\CreateSnomedTempTables" + i + ".sql");
                _dbHelper.ExecuteNonQuery(strSQL);
            }
            BulkInsertFromCSV(_conceptFileName, "Concepts", '\t', 5, true, 3);
            BulkInsertFromCSV(_descriptionFileName, "Descriptions", '\t', 9, true, 3);
            BulkInsertFromCSV(_languageFile, "Language", '\t', 7, true, 3);
            strSQL = "CREATE NONCLUSTERED INDEX iDescriptions1 ON Descriptions (CONCEPTID)";
            _dbHelper.ExecuteNonQuery(strSQL);
        }

        /// <summary>
        /// Stages each refset file in its own table, stamped with its label, and returns the list
        /// so that CopySnomedDataIntoConceptTable copies the same set.
        /// </summary>
        private List<RefSet> LoadSnomedRefsets(string fileFolderName)
        {
            string strSQL = "";
            List<RefSet> refsets = GetSnomedRefSetList(fileFolderName);
            foreach (var rs in refsets)
            {
                string tablename = rs.RefSetCode.Substring(0, rs.RefSetCode.IndexOf("(")).Replace(" ", "");
                string option = tablename == "ARTGID" ? "1" : tablename == "UnitOfUseQuantity" ? "2" : tablename == "AssociationReference" ? "3" : tablename == "SubstanceMap" ? "4" : "";
                DropConceptsTableIfExists(tablename);
                strSQL = File.ReadAllText("Resources\\CreateSnomedRefSetTable" + option + ".sql");
                _dbHelper.ExecuteNonQuery((new Regex("#tablename#")).Replace(strSQL, tablename));
                BulkInsertFromCSV(rs.FileName, tablename, '\t', option == "1" || option == "3" ? 7 : option == "2" ? 9 : option == "4" ? 8 : 6, true, 3, true);
                _dbHelper.ExecuteNonQuery(string.Format("UPDATE {0} SET RefSet = '{1}'", tablename, rs.RefSetCode));
            }
            return refsets;
        }

        /// <summary>
        /// Get a list of the SNOMED refset files which are found in the RF2 Release
        /// </summary>
        /// <param name="fileFolderName"></param>
        /// <returns></returns>
        private List<RefSet> GetSnomedRefSetList(string fileFolderName)
        {
            // Each RefSet holds a display code, the full file path and a table name. Entries with
            // an empty table name still count toward RefSetsExist but are skipped by
            // CopySnomedDataIntoConceptTable.
            List<RefSet> list = new List<RefSet>();

            DirectoryInfo dir = new DirectoryInfo(fileFolderName);
            FileSystemInfo[] fiContentRefsets = new FileSystemInfo[0];

            try
            {
                fiContentRefsets = dir.GetFileSystemInfos(@"RF2Release\Snapshot\Refset\Content\der2_*Refset_*.txt", SearchOption.TopDirectoryOnly);
            }
            catch (Exception)
            {
                // Only this first search is guarded, so a missing release folder yields an empty
                // list and RefSetsExist reports false.
                return list;      //Directory doesn't exist, return empty list
            }

            foreach (FileSystemInfo file in fiContentRefsets)
            {
                string fileName = file.Name.ToLower();
                // The leading and trailing underscores keep one name from matching inside a longer
                // one. For example "_tradeproductpacksnapshot_" does not match a
                // "..._containeredtradeproductpacksnapshot_..." file.
                if (fileName.Contains("_adversereactionagentsnapshot_"))
                {
                    list.Add(new RefSet("Adverse Reaction Agent (ARA)", file.FullName, "AdverseReactionAgent"));
                }
                else if (fileName.Contains("_adversereactiontypesnapshot_"))
                {
                    list.Add(new RefSet("Adverse Reaction Type (ART)", file.FullName, "AdverseReactionType"));
                }
                else if (fileName.Contains("_associationreferencesnapshot_"))
                {
                    list.Add(new RefSet("Association Reference (AR)", file.FullName, "AssociationReference"));
                }
                else if (fileName.Contains("_changetypesnapshot_"))
                {
                    list.Add(new RefSet("Change Type (CT)", file.FullName, "ChangeType"));
                }
                else if (fileName.Contains("_changestatussnapshot_"))
                {
                    list.Add(new RefSet("Change Status (CS)", file.FullName, "ChangeStatus"));
                }
                else if (fileName.Contains("_clinicalfindingfoundationsnapshot_"))
                {
                    list.Add(new RefSet("Clinical Finding Foundation (CFF)", file.FullName, "ClinicalFindingFoundation"));
                }
                else if (fileName.Contains("_problemdiagnosissnapshot_"))
                {
                    list.Add(new RefSet("Problem Diagnosis (PD)", file.FullName, "ProblemDiagnosis"));
                }
                else if (fileName.Contains("_procedurefoundationsnapshot_"))
                {
                    list.Add(new RefSet("Procedure Foundation (PF)", file.FullName, "ProcedureFoundation"));
                }
                else if (fileName.Contains("_substancefoundationsnapshot_"))
                {
                    list.Add(new RefSet("Substance Foundation (SF)", file.FullName, "SubstanceFoundation"));
                }
                else if (fileName.Contains("_bodystructurefoundationsnapshot_"))
                {
                    list.Add(new RefSet("Body Structure Foundation (BSF)", file.FullName, "BodyStructureFoundation"));
                }
                else if (fileName.Contains("_lateralitysnapshot_"))
                {
                    list.Add(new RefSet("Laterality (L)", file.FullName, "Laterality"));
                }
                else if (fileName.Contains("_medicationformsnapshot_"))
                {
                    list.Add(new RefSet("Medication Form (MF)", file.FullName, "MedicationForm"));
                }
                else if (fileName.Contains("_rcpaspiarequestingpathologyterminologysnapshot_"))
                {
                    list.Add(new RefSet("Requesting Pathology Terminology (RPT)", file.FullName, "RequestingPathologyTerminology"));
                }
                else if (fileName.Contains("_routeofadministrationsnapshot_"))
                {
                    list.Add(new RefSet("Route Of Administration (ROA)", file.FullName, "RouteOfAdministration"));
                }
                else if (fileName.Contains("_clinicalmanifestationsnapshot_"))
                {
                    list.Add(new RefSet("Clinical Manifestation (CM)", file.FullName, "ClinicalManifestation"));
                }
                else if (fileName.Contains("_containeredtradeproductpacksnapshot_"))
                {
                    list.Add(new RefSet("Containered Trade Product Pack (CTPP)", file.FullName, ""));
                }
                else if (fileName.Contains("_medicinalproductpacksnapshot_"))
                {
                    list.Add(new RefSet("Medicinal Product Pack (MPP)", file.FullName, ""));
                }
                else if (fileName.Contains("_medicinalproductsnapshot_"))
                {
                    list.Add(new RefSet("Medicinal Product (MP)", file.FullName, ""));
                }
                else if (fileName.Contains("_medicinalproductunitofusesnapshot_"))
                {
                    list.Add(new RefSet("Medicinal Product Unit of Use (MPUU)", file.FullName, ""));
                }
                else if (fileName.Contains("_tradeproductpacksnapshot_"))
                {
                    list.Add(new RefSet("Trade Product Pack (TPP)", file.FullName, ""));
                }
                else if (fileName.Contains("_tradeproductsnapshot_"))
                {
                    list.Add(new RefSet("Trade Product (TP)", file.FullName, ""));
                }
                else if (fileName.Contains("_tradeproductunitofusesnapshot_"))
                {
                    list.Add(new RefSet("Trade Product Unit of Use (TPUU)", file.FullName, ""));
                }
            }

            //UUQ has its own directory path
            fiContentRefsets = dir.GetFileSystemInfos(@"RF2Release\Snapshot\Refset\Content\der2_ccsRefset_*.txt", SearchOption.TopDirectoryOnly);
            foreach (FileSystemInfo file in fiContentRefsets)
            {
                if (file.Name.ToLower().Contains("_unitofusequantitysnapshot_"))
                {
                    list.Add(new RefSet("Unit Of Use Quantity (UUQ)", file.FullName, ""));
                }
            }

            //ARTGID and SM have their own directory path
            fiContentRefsets = dir.GetFileSystemInfos(@"RF2Release\Snapshot\Refset\Map\der2_*Refset_*.txt", SearchOption.TopDirectoryOnly);
            foreach (FileSystemInfo file in fiContentRefsets)
            {
                string fileName = file.Name.ToLower();
                if (fileName.Contains("_artgidsnapshot_"))
                {
                    list.Add(new RefSet("ARTGID (ARTG)", file.FullName, ""));
                }
                else if (fileName.Contains("_substancetosnomedctaumappingsnapshot_"))
                {
                    list.Add(new RefSet("Substance Map (SM)", file.FullName, "SubstanceMap"));
                }
            }
            return list;
        }

        /// <summary>
        /// Runs one script per refset that has a table name, then the full-table script, then the
        /// AMT product copy. Every script has #version# and #tablename# filled in first.
        /// </summary>
        private void CopySnomedDataIntoConceptTable(List<RefSet> refsets)
        {
            string strSQL;
            foreach (RefSet item in refsets)
            {
                if (item.TableName != "")
                {
                    // AssociationReference uses CreateSnomedTable1.sql, SubstanceMap uses
                    // CreateSnomedTable2.sql, and every other refset uses CreateSnomedTable.sql.
                    string extension = item.TableName == "AssociationReference" ? "1" : (item.TableName == "SubstanceMap" ? "2" : "");
                    strSQL = File.ReadAllText("Resources\\CreateSnomedTable" + extension + ".sql");
                    strSQL = (new Regex("#version#")).Replace(strSQL, _currentVersion);
                    strSQL = (new Regex("#tablename#")).Replace(strSQL, item.TableName);
                    _dbHelper.ExecuteNonQuery(strSQL);
                }
            }
            strSQL = File.ReadAllText("Resources\\CreateSnomedFullTable.sql");
            strSQL = (new Regex("#version#")).Replace(strSQL, _currentVersion);
            _dbHelper.ExecuteNonQuery(strSQL);

            // Also need to copy the AMT data into Concepts table
            CopyAmtDataIntoConceptTable();
        }

        /// <summary>
        /// Runs only when exactly two MegaMap files are present. Existing mapping rows are deleted
        /// first and each file line then becomes one ten-column concept row. Any exception ends
        /// the import and reaches LoadData's caller; rows inserted before the failure remain
        /// because no transaction is used.
        /// </summary>
        private void ImportCustomPBSMPPWHOFile(string fileFolderName)
        {
            // Import PBSMPP and MPPWHO mapping files
            DirectoryInfo dir = new DirectoryInfo(fileFolderName);
            FileSystemInfo[] files = dir.GetFileSystemInfos(@"MegaMap_*_To_*_*.txt", SearchOption.TopDirectoryOnly);
            if (files.Length == 2)
            {
                using (SqlConnection conn = new SqlConnection(_terminologyConnectionString))
                {
                    conn.Open();
                    SqlCommand command = new SqlCommand();
                    command.Connection = conn;

                    command.CommandText = "DELETE FROM tbl_conceptqry WHERE codesystemname in ('PBS TO MPP (PTM)', 'MPX TO WHO ATC (MTW)')";
                    command.ExecuteNonQuery();

                    foreach (FileSystemInfo file in files)
                    {
                        string[] lines = File.ReadAllLines(file.FullName);
                        // The file-name prefix decides the map: files starting
                        // "MegaMap_PBS_To_MPP" get the PBS-to-MPP name and system, and the
                        // other file gets the WHO ATC pair.
                        string mapname = file.Name.StartsWith("MegaMap_PBS_To_MPP") ? "PBS TO MPP (PTM)" : "MPX TO WHO ATC (MTW)";
                        string mapsystem = file.Name.StartsWith("MegaMap_PBS_To_MPP") ? "1.2.36.1.2001.1005.22" : "2.16.840.1.113883.6.96";

                        string clabels = "@param0";
                        for (int i = 1; i < 10; i++)
                        {
                            clabels += ",@param" + i.ToString();
                        }
                        // The insert is positional, so the ten parameters must follow the
                        // column order of tbl_conceptqry.
                        command.CommandText = "INSERT INTO tbl_conceptqry SELECT " + clabels;
                        foreach (string line in lines)
                        {
                            // Each line is split on '~'. The first field becomes the code in
                            // @param0 and the second field goes to @param8.
                            string[] segs = line.Split('~');
                            command.Parameters.AddWithValue("@param0", segs[0]);
                            command.Parameters.AddWithValue("@param1", mapsystem);
                            command.Parameters.AddWithValue("@param2", mapname);

                            command.Parameters.AddWithValue("@param3", "Special");
                            command.Parameters.AddWithValue("@param4", "");

                            command.Parameters.AddWithValue("@param5", mapname);
                            command.Parameters.AddWithValue("@param6", "");
                            command.Parameters.AddWithValue("@param7", "");

                            command.Parameters.AddWithValue("@param8", segs[1]);
                            command.Parameters.AddWithValue("@param9", "");

                            command.ExecuteNonQuery();
                            // Parameters are cleared after every row because the same command
                            // is reused and adding the same names again would fail.
                            command.Parameters.Clear();
                        }
                    }
                    command.Dispose();
                }
            }
        }

        #endregion AMTv3 Import

        #region AMTv2 Import

        /// <summary>
        /// The concepts file is also recorded as the language file, so GetFileNames succeeds with
        /// just the concepts and descriptions files present.
        /// </summary>
        private void GetAmtv2Files(DirectoryInfo dir)
        {
            FileInfo[] files = dir.GetFiles("Uuid_sct_*.txt", SearchOption.TopDirectoryOnly);
            foreach (FileInfo file in files)
            {
                if (file.Name.ToLower().Contains("uuid_sct_concepts"))
                {
                    _conceptFileName = file.FullName;
                }
                if (file.Name.ToLower().Contains("uuid_sct_concepts"))
                {
                    _languageFile = file.FullName;
                }
                if (file.Name.ToLower().Contains("uuid_sct_descriptions"))
                {
                    _descriptionFileName = file.FullName;
                }
            }
        }

        /// <summary>
        /// Drops and recreates the Concepts and Descriptions staging tables before loading them.
        /// All concept rows are loaded, while descriptions are loaded only where their sixth column
        /// is "1". The index is built after the bulk load rather than before it.
        /// </summary>
        private void CreateAndBulkLoadAMTTempTable()
        {
            DropConceptsTableIfExists("Concepts");
            DropConceptsTableIfExists("Descriptions");

            string strSQL = File.ReadAllText("Resources\\CreateAmtv2TempTables1.sql");
            _dbHelper.ExecuteNonQuery(strSQL);
            strSQL = File.ReadAllText("Resources\\CreateAmtv2TempTables2.sql");
            _dbHelper.ExecuteNonQuery(strSQL);
            BulkInsertFromCSV(_conceptFileName, "Concepts", '\t', 9, true, 0);
            BulkInsertFromCSV(_descriptionFileName, "Descriptions", '\t', 14, true, 6);
            strSQL = "CREATE NONCLUSTERED INDEX iDescriptions1 ON Descriptions (CONCEPTID)";
            _dbHelper.ExecuteNonQuery(strSQL);

        }

        private void LoadAmtv2Refsets(string fileFolderName)
        {
            string strSQL;
            List<RefSet> refsets = GetAmtv2RefSetList(fileFolderName);
            foreach (var rs in refsets)
            {
                // The table name is the code text before "(" with spaces removed, so "Trade
                // Product Pack (TPP)" becomes "TradeProductPack". These names match the list in
                // CopyAmtv2DataIntoConceptTable.
                string tablename = rs.RefSetCode.Substring(0, rs.RefSetCode.IndexOf("(")).Replace(" ", "");
                DropConceptsTableIfExists(tablename);

                strSQL = File.ReadAllText("Resources\\CreateAmtv2RefSetTable.sql");
                strSQL = (new Regex("#tablename#")).Replace(strSQL, tablename);
                _dbHelper.ExecuteNonQuery(strSQL);

                // Seven file columns plus an extra empty refset parameter are inserted, keeping
                // rows whose third column is "1". The UPDATE then stamps the full refset code on
                // every row.
                BulkInsertFromCSV(rs.FileName, tablename, '\t', 7, true, 3, true);
                StringBuilder sql = new StringBuilder();
                sql.AppendFormat("UPDATE {0} SET RefSet = '{1}'", tablename, rs.RefSetCode);
                _dbHelper.ExecuteNonQuery(sql.ToString());
            }

        }

        /// <summary>
        /// No exception handling is done here, so a missing folder throws out of RefSetsExist or
        /// LoadData.
        /// </summary>
        private List<RefSet> GetAmtv2RefSetList(string fileFolderName)
        {
            DirectoryInfo dir = new DirectoryInfo(fileFolderName);
            FileSystemInfo[] fi = dir.GetFileSystemInfos(@"der2_cRefset_*.txt", SearchOption.TopDirectoryOnly);
            List<RefSet> list = new List<RefSet>();

            foreach (FileSystemInfo file in fi)
            {
                string fileName = file.Name.ToLower();
                if (fileName.Contains("_containeredtradeproductpacksnapshot_"))
                {
                    list.Add(new RefSet("Containered Trade Product Pack (CTPP)", file.FullName, ""));
                }
                else if (fileName.Contains("_medicinalproductpacksnapshot_"))
                {
                    list.Add(new RefSet("Medicinal Product Pack (MPP)", file.FullName, ""));
                }
                else if (fileName.Contains("_medicinalproductsnapshot_"))
                {
                    list.Add(new RefSet("Medicinal Product (MP)", file.FullName, ""));
                }
                else if (fileName.Contains("_medicinalproductunitofusesnapshot_"))
                {
                    list.Add(new RefSet("Medicinal Product Unit of Use (MPUU)", file.FullName, ""));
                }
                else if (fileName.Contains("_tradeproductpacksnapshot_"))
                {
                    list.Add(new RefSet("Trade Product Pack (TPP)", file.FullName, ""));
                }
                else if (fileName.Contains("_tradeproductsnapshot_"))
                {
                    list.Add(new RefSet("Trade Product (TP)", file.FullName, ""));
                }
                else if (fileName.Contains("_tradeproductunitofusesnapshot_"))
                {
                    list.Add(new RefSet("Trade Product Unit of Use (TPUU)", file.FullName, ""));
                }
            }

            return list;
        }

        private void CopyAmtv2DataIntoConceptTable()
        {
            string strSQL;

            // Runs CreateAmtv2Table.sql once per product table, in this order, with #version# and
            // #tablename# filled in.
            string[] lst = { "ContaineredTradeProductPack", "MedicinalProductPack", "MedicinalProduct", "MedicinalProductUnitOfUse",
                            "TradeProductPack", "TradeProduct", "TradeProductUnitOfUse"};

            foreach (var item in lst)
            {
                strSQL = File.ReadAllText("Resources\\CreateAmtv2Table.sql");
                strSQL = (new Regex("#version#")).Replace(strSQL, _currentVersion);
                strSQL = (new Regex("#tablename#")).Replace(strSQL, item);
                _dbHelper.ExecuteNonQuery(strSQL);
            }
        }

        #endregion AMTv2 Import

        #region AMT Import

        /// <summary>
        /// AMT releases use the same RF2 layout as SNOMED, so file discovery is shared.
        /// </summary>
        private void GetAmtFiles(DirectoryInfo dir)
        {
            GetSnomedFiles(dir);
        }

        private void LoadAmtv3Refsets(string fileFolderName)
        {
            string strSQL;
            List<RefSet> refsets = GetAmtv3RefSetList(fileFolderName);
            foreach (var rs in refsets)
            {
                // Derives the table name as LoadAmtv2Refsets does. "ARTGID (ARTG)" becomes
                // "ARTGID" and "Unit Of Use Quantity (UUQ)" becomes "UnitOfUseQuantity".
                string tablename = rs.RefSetCode.Substring(0, rs.RefSetCode.IndexOf("(")).Replace(" ", "");
                DropConceptsTableIfExists(tablename);

                // ARTGID and UnitOfUseQuantity get their own creation scripts and column counts: 7
                // and 9 columns against 6 for the product refsets.
                strSQL = File.ReadAllText("Resources\\CreateSnomedRefSetTable" + (tablename == "ARTGID" ? "1" : (tablename == "UnitOfUseQuantity" ? "2" : "")) + ".sql");
                strSQL = (new Regex("#tablename#")).Replace(strSQL, tablename);
                _dbHelper.ExecuteNonQuery(strSQL);

                BulkInsertFromCSV(rs.FileName, tablename, '\t', (tablename == "ARTGID" ? 7 : (tablename == "UnitOfUseQuantity" ? 9 : 6)), true, 3, true);
                StringBuilder sql = new StringBuilder();
                sql.AppendFormat("UPDATE {0} SET RefSet = '{1}'", tablename, rs.RefSetCode);
                _dbHelper.ExecuteNonQuery(sql.ToString());
            }

        }

        private List<RefSet> GetAmtv3RefSetList(string fileFolderName)
        {
            DirectoryInfo dir = new DirectoryInfo(fileFolderName);

            // Unlike the SNOMED list, these searches are not wrapped in a try block, so a missing
            // RF2 folder throws.
            FileSystemInfo[] fiContentRefsets = dir.GetFileSystemInfos(@"RF2Release\Snapshot\Refset\Content\der2_Refset_*.txt", SearchOption.TopDirectoryOnly);
            List<RefSet> list = new List<RefSet>();

            foreach (FileSystemInfo file in fiContentRefsets)
            {
                string fileName = file.Name.ToLower();
                if (fileName.Contains("_containeredtradeproductpacksnapshot_"))
                {
                    list.Add(new RefSet("Containered Trade Product Pack (CTPP)", file.FullName, ""));
                }
                else if (fileName.Contains("_medicinalproductpacksnapshot_"))
                {
                    list.Add(new RefSet("Medicinal Product Pack (MPP)", file.FullName, ""));
                }
                else if (fileName.Contains("_medicinalproductsnapshot_"))
                {
                    list.Add(new RefSet("Medicinal Product (MP)", file.FullName, ""));
                }
                else if (fileName.Contains("_medicinalproductunitofusesnapshot_"))
                {
                    list.Add(new RefSet("Medicinal Product Unit of Use (MPUU)", file.FullName, ""));
                }
                else if (fileName.Contains("_tradeproductpacksnapshot_"))
                {
                    list.Add(new RefSet("Trade Product Pack (TPP)", file.FullName, ""));
                }
                else if (fileName.Contains("_tradeproductsnapshot_"))
                {
                    list.Add(new RefSet("Trade Product (TP)", file.FullName, ""));
                }
                else if (fileName.Contains("_tradeproductunitofusesnapshot_"))
                {
                    list.Add(new RefSet("Trade Product Unit of Use (TPUU)", file.FullName, ""));
                }
            }

            //UUQ has its own directory path
            fiContentRefsets = dir.GetFileSystemInfos(@"RF2Release\Snapshot\Refset\Content\der2_ccsRefset_*.txt", SearchOption.TopDirectoryOnly);
            foreach (FileSystemInfo file in fiContentRefsets)
            {
                if (file.Name.ToLower().Contains("_unitofusequantitysnapshot_"))
                {
                    list.Add(new RefSet("Unit Of Use Quantity (UUQ)", file.FullName, ""));
                }
            }

            //ARTGID has its own directory path
            fiContentRefsets = dir.GetFileSystemInfos(@"RF2Release\Snapshot\Refset\Map\der2_iRefset_*.txt", SearchOption.TopDirectoryOnly);
            foreach (FileSystemInfo file in fiContentRefsets)
            {
                if (file.Name.ToLower().Contains("_artgidsnapshot_"))
                {
                    list.Add(new RefSet("ARTGID (ARTG)", file.FullName, ""));
                }
            }

            return list;
        }

        /// <summary>
        /// Copies the seven AMT product refset tables through CreateAmtTable.sql. The SNOMED import
        /// calls this too, so the version stamped is whatever _currentVersion holds at that point.
        /// </summary>
        private void CopyAmtDataIntoConceptTable()
        {
            string strSQL;

            string[] lst = { "ContaineredTradeProductPack", "MedicinalProductPack", "MedicinalProduct", "MedicinalProductUnitOfUse",
                            "TradeProductPack", "TradeProduct", "TradeProductUnitOfUse"};

            foreach (var item in lst)
            {
                strSQL = File.ReadAllText("Resources\\CreateAmtTable.sql");
                strSQL = (new Regex("#version#")).Replace(strSQL, _currentVersion);
                strSQL = (new Regex("#tablename#")).Replace(strSQL, item);
                _dbHelper.ExecuteNonQuery(strSQL);
            }
        }

        /// <summary>
        /// Any "amt2_" text file sets all three path fields to the same file, and the last match
        /// wins.
        /// </summary>
        private void GetPbsFileTXT(DirectoryInfo dir)
        {
            FileInfo[] files = dir.GetFiles("amt2_*.txt", SearchOption.TopDirectoryOnly);
            foreach (FileInfo file in files)
            {
                if (file.Name.ToLower().Contains("amt2"))
                {
                    _conceptFileName = file.FullName;
                    _descriptionFileName = file.FullName;
                    _languageFile = file.FullName;
                }
            }
        }
        #endregion AMT Import

        #region PBS Import
        /// <summary>
        /// Any XML file whose name contains '-' is taken as the release. The same path fills all
        /// three fields so the GetFileNames check passes, and the last match wins.
        /// </summary>
        private void GetPbsFileXML(DirectoryInfo dir)
        {
            FileInfo[] files = dir.GetFiles("*.xml", SearchOption.TopDirectoryOnly);
            foreach (FileInfo file in files)
            {
                if (file.Name.ToLower().Contains("-"))
                {
                    _conceptFileName = file.FullName;
                    _descriptionFileName = file.FullName;
                    _languageFile = file.FullName;
                }
            }
        }

        /// <summary>
        /// Makes four passes over one XML file: two for the older "pbs" layout and two for the
        /// "pbs3" layout. A pass whose XPath matches nothing inserts nothing, so only the layout
        /// actually present fills Concepts.
        /// </summary>
        private void CreateAndBulkLoadPbsTempTable()
        {
            DropConceptsTableIfExists("Concepts");
            string strSQL = File.ReadAllText("Resources\\CreatePbsXmlTempTable.sql");
            _dbHelper.ExecuteNonQuery(strSQL);
            string xpath = "/pbs:root/pbs:organisations-list/pbs:organisation";
            // Organisation codes longer than 1 character are kept. For prescribing rules the
            // minimum is 4, so a rule code needs at least 5 characters.
            BulkInsertFromXML(_conceptFileName, "Concepts", xpath, "pbs:code", "dbk:title", "dbk:title", 1);
            xpath = "/pbs:root/pbs:schedule/pbs:listings-list/pbs:prescribing-rule";
            BulkInsertFromXML(_conceptFileName, "Concepts", xpath, "pbs:code", "dbk:title", "pbs:effectivity", 4);
            xpath = "/pbs3:root/pbs3:organisations-list/pbs3:organisation";
            BulkInsertFromXML(_conceptFileName, "Concepts", xpath, "pbs3:code", "pbs3:title", "pbs3:title", 1);
            xpath = "/pbs3:root/pbs3:schedule/pbs3:program/pbs3:prescribing-rule";
            BulkInsertFromXML(_conceptFileName, "Concepts", xpath, "pbs3:code", "pbs3:preferred-term", "pbs3:effective", 4);
        }

        /// <summary>
        /// The three PBS scripts run in sequence, each with #version# filled in from
        /// _currentVersion.
        /// </summary>
        private void CopyDataIntoConceptTable()
        {
            string strSQL = File.ReadAllText("Resources\\CreatePbsTable1.sql");
            strSQL = (new Regex("#version#")).Replace(strSQL, _currentVersion);
            _dbHelper.ExecuteNonQuery(strSQL);

            strSQL = File.ReadAllText("Resources\\CreatePbsTable2.sql");
            strSQL = (new Regex("#version#")).Replace(strSQL, _currentVersion);
            _dbHelper.ExecuteNonQuery(strSQL);

            strSQL = File.ReadAllText("Resources\\CreatePbsTable3.sql");
            strSQL = (new Regex("#version#")).Replace(strSQL, _currentVersion);
            _dbHelper.ExecuteNonQuery(strSQL);
        }
        #endregion PBS Import

        /// <summary>
        /// Streams one delimited file into a table with one parameterised INSERT per row, all on a
        /// single open connection. The insert is positional, so file columns must follow the
        /// table's column order. Only the first columns of each row are used.
        /// </summary>
        public void BulkInsertFromCSV(string file_path, string table_name, char splitter, int columns, bool ignorefirstrow, int activeField, bool hasRefsetField = false)
        {
            string line = "";
            using (StreamReader reader = new StreamReader(file_path))
            {
                using (SqlConnection conn = new SqlConnection(_terminologyConnectionString))
                {
                    string clabels = "@param0";
                    for (int i = 1; i < columns; i++)
                    {
                        clabels += ",@param" + i.ToString();
                    }
                    // With hasRefsetField an extra parameter is added after the file columns. For
                    // columns = 7 the list runs @param0 to @param7 and @param7 is sent as an empty
                    // string.
                    if (hasRefsetField)
                    {
                        clabels += ",@param" + columns.ToString();
                    }

                    conn.Open();
                    SqlCommand command = new SqlCommand();
                    command.Connection = conn;
                    command.CommandText = "INSERT INTO " + table_name + " SELECT " + clabels;

                    if (ignorefirstrow)
                    {
                        line = reader.ReadLine();
                    }

                    while ((line = reader.ReadLine()) != null)
                    {
                        string[] segs = line.Split(splitter);

                        for (int i = 0; i < columns; i++)
                        {
                            command.Parameters.AddWithValue("@param" + i.ToString(), segs[i]);
                        }

                        if (hasRefsetField)
                        {
                            command.Parameters.AddWithValue("@param" + columns.ToString(), "");
                        }

                        // activeField is 1-based: activeField 3 tests segs[2] and inserts the row
                        // only when it is "1". Zero or less disables the filter and inserts every
                        // row.
                        if (activeField > 0)
                        {
                            if (segs[activeField - 1] == "1")
                            {
                                command.ExecuteNonQuery();
                            }
                        }
                        else
                        {
                            command.ExecuteNonQuery();
                        }
                        command.Parameters.Clear();
                    }

                    command.Dispose();
                }
            }
        }

        /// <summary>
        /// Inserts code and title pairs for each node matching xpath. A node is skipped when its
        /// code is not longer than minLength or its effective child is missing. A new connection is
        /// opened for each inserted node.
        /// </summary>
        public void BulkInsertFromXML(string file_path, string table_name, string xpath, string nodeName,
            string titleName, string effectiveName, int minLength)
        {
            XmlDocument doc = new XmlDocument();
            doc.XmlResolver = null;
            doc.Load(file_path);

            XmlNamespaceManager mgr = new XmlNamespaceManager(doc.NameTable);
            mgr.AddNamespace("pbs", "http://schema.pbs.gov.au");
            // The two PBS prefixes differ only by a trailing slash, so each XPath matches only the
            // schema variant it names.
            mgr.AddNamespace("pbs3", "http://schema.pbs.gov.au/"); //PBS3 schema doesn't have a namespace ...
            mgr.AddNamespace("dbk", "http://docbook.org/ns/docbook");

            XmlNodeList elemList = doc.SelectNodes(xpath, mgr);

            foreach (XmlNode node in elemList)
            {
                string code = node.SelectSingleNode(nodeName, mgr).InnerText;
                XmlNode effective = node.SelectSingleNode(effectiveName, mgr);

                if (code.Length > minLength && effective != null)
                {
                    using (SqlConnection conn = new SqlConnection(_terminologyConnectionString))
                    {
                        conn.Open();
                        SqlCommand command = new SqlCommand()
                        {
                            Connection = conn,
                            CommandText = "INSERT INTO " + table_name + " SELECT @param0,@param1"
                        };

                        string title = node.SelectSingleNode(titleName, mgr).InnerText;

                        command.Parameters.Add(new SqlParameter("@param0", code));
                        command.Parameters.Add(new SqlParameter("@param1", title));

                        command.ExecuteNonQuery();
                        command.Parameters.Clear();
                        command.Dispose();
                    }
                }
            }
        }

        /// <summary>
        /// Looks the name up in information_schema before dropping it, so a missing table is not an
        /// error. The name is placed straight into the SQL text.
        /// </summary>
        private void DropConceptsTableIfExists(string table)
        {
            DataSet ds = _dbHelper.Fill("SELECT table_name from information_schema.tables WHERE table_name = '" + table + "'");
            if (ds.Tables.Count > 0 && ds.Tables[0].Rows.Count > 0)
            {
                _dbHelper.ExecuteNonQuery("DROP TABLE " + table);
            }
        }

        public void CopyData()
        {
        }
    }
}
