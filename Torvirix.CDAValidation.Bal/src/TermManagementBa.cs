/*
 * Imports clinical terminology release files into a SQL Server Compact database and records each
 * imported version as a row in tbl_codeSystems. Callers run three steps in order: GetVersionNumber
 * sets _currentVersion, GetFileNames fills the public file-name fields, and LoadData reads both.
 * Loading first fills temporary tables (Concepts, Descriptions, Language and one table per
 * reference set) with BulkInsertFromCSV or BulkInsertFromXML. Scripts from the Resources folder,
 * with their #version# and #tablename# placeholders filled, then run against those tables, and the
 * temporary tables are dropped. Static helpers list and delete loaded datasets, and
 * BulkSaveFromXML writes the drug listing out as a FHIR CodeSystem JSON file instead of loading
 * it.
 */
using System.Data;
using System.Data.SqlServerCe;
using System.IO;
using System.Linq;
using System.Text;
using Torvirix.DatabaseHelper.DatabaseHelper;
using System.Collections.Generic;
using System.Xml;
using System;
using System.Text.RegularExpressions;
using Hl7.Fhir.Model;
using Hl7.Fhir.Serialization;
using Hl7.Fhir.Utility;

namespace Torvirix.CDAValidation.Bal
{
    /// <summary>
    /// Holds per-import state in instance fields, so one instance should handle one import at a
    /// time; its static members need only a connection string.
    /// </summary>
    public class TermManagementBa : ITermManagement
    {
        private const decimal ExpectedSnomedRefsetCount = 15;

        /// <summary>
        /// RefSetsExist accepts an AMTv2 folder only when GetAmtv2RefSetList finds exactly this
        /// many files.
        /// </summary>
        private const decimal ExpectedAMTv2RefsetCount = 7;

        /// <summary>
        /// RefSetsExist accepts an AMTv3 folder only when GetAmtv3RefSetList finds exactly this
        /// many files.
        /// </summary>
        private const decimal ExpectedAMTv3RefsetCount = 7;

        /// <summary>
        /// Runs DDL, script and query work on the terminology connection; the bulk-insert methods
        /// open their own SqlCeConnection instead.
        /// </summary>
        private readonly DbHelper _dbHelper;

        private const bool deleteImportedData = true;

        /// <summary>
        /// Load single file for testing
        /// </summary>
        /// <param name="folder"></param>
        public void LoadSingleFile(string folder)
        {
            // Recreates only the Relationships table, then loads _relationshipFileName with 10
            // tab-separated columns, skipping the header and keeping rows whose third column is
            // "1". _relationshipFileName is a public field that the caller must assign first.
            DropConceptsTableIfExists("Relationships");
            var script1 = File.ReadAllText("Resources\\CreateSnomedTempTables4.sql");
            _dbHelper.ExecuteNonQuery(script1);
            BulkInsertFromCSV(_relationshipFileName, "Relationships", '\t', 10, true, 3, false);
        }

        /// <summary>
        /// Set by GetVersionNumber and empty until then. CheckVersionExists, AddNewVersion, every
        /// #version# script substitution and the JSON export all read it, so the version step must
        /// come first.
        /// </summary>
        public string _currentVersion = string.Empty;

        /// <summary>
        /// Set by the Get*Files methods. GetFileNames does not clear it, so a value from an earlier
        /// call on the same instance stays until a new match replaces it.
        /// </summary>
        public string _conceptFileName = string.Empty;

        public string _descriptionFileName = string.Empty;

        public string _relationshipFileName = string.Empty;

        /// <summary>
        /// For AMTv2 this holds the concepts file, and for PBS it holds the single XML file. In
        /// both cases the field just has to be non-empty for GetFileNames to report success.
        /// </summary>
        public string _languageFile = string.Empty;

        /// <summary>
        /// Kept so that static-style helpers and direct SqlCeConnection instances can reach the
        /// same database that _dbHelper uses.
        /// </summary>
        private string _terminologyConnectionString = string.Empty;

        public TermManagementBa(string terminologyConnectionString)
        {
            _dbHelper = new SqlCeHelper(terminologyConnectionString);
            _terminologyConnectionString = terminologyConnectionString;
        }

        /// <summary>
        /// Doubles each single quote so the value can sit inside a '...' SQL literal; for example,
        /// it's becomes it''s. A null input returns null, and a null concatenated into the SQL
        /// becomes an empty literal.
        /// </summary>
        private static string EscapeSql(string value)
        {
            return value == null ? null : value.Replace("'", "''");
        }

        /// <summary>
        /// Get a list of the terminologies and their verison number
        /// </summary>
        /// <param name="connectionstring"></param>
        /// <returns></returns>
        public static string[] GetDataSets(string connectionstring)
        {
            // Reads the registry table into a flat list of display strings. It returns an empty
            // array when the table has no rows.
            var sqlCeHelper = new SqlCeHelper(connectionstring);
            var list = new List<string>();
            var ds = sqlCeHelper.Fill("SELECT codesystemname, codesystemversion FROM tbl_codeSystems ORDER BY codesystemname, codesystemversion");
            if ((ds.Tables.Count > 0) && ds.Tables[0].Rows.Count > 0)
            {
                for (int i = 0; i < ds.Tables[0].Rows.Count; i++)
                {
                    // The "name, version" format built here is the format RemoveDataSet splits on
                    // its first comma, so the two must change together.
                    list.Add(ds.Tables[0].Rows[i]["codesystemname"] + ", " + ds.Tables[0].Rows[i]["codesystemversion"]);
                }
            }
            return list.ToArray();
        }


        /// <summary>
        /// Versions are full URIs with a shared prefix and an eight-digit suffix, so sorting them
        /// descending as strings puts the highest suffix first.
        /// </summary>
        public string GetLatestSnomedVersion()
        {
            var sqlCeHelper = new SqlCeHelper(_terminologyConnectionString);
            var ds = sqlCeHelper.Fill("SELECT codesystemversion FROM tbl_codeSystems WHERE codesystemname = 'SNOMED CT-AU' ORDER BY codesystemversion DESC");
            if ((ds.Tables.Count > 0) && ds.Tables[0].Rows.Count > 0)
            {
                for (int i = 0; i < ds.Tables[0].Rows.Count; i++)
                {
                    // The loop returns on its first pass, so only the top row is used. For that
                    // row it keeps only the text after the last '/', which is the eight-digit
                    // suffix.
                    return ds.Tables[0].Rows[i]["codesystemversion"].ToString().Split('/').Last();
                }
            }
            // With no SNOMED CT-AU version registered, it returns today's date as yyyyMMdd.
            return DateTime.Now.ToString("yyyyMMdd");
        }

        /// <summary>
        /// Check if a version of the terminology exists already
        /// </summary>
        /// <param name="codesystemname"></param>
        /// <returns></returns>
        public bool CheckVersionExists(string codesystemname)
        {
            // Matches on _currentVersion, so GetVersionNumber must already have run for the right
            // folder. COUNT(*) comes back as a number and is compared as text against "0".
            var sqlCeHelper = new SqlCeHelper(_terminologyConnectionString);
            var ds = sqlCeHelper.Fill("SELECT COUNT(*) as total FROM tbl_codeSystems WHERE codesystemname= '" + EscapeSql(codesystemname) + "' AND codesystemversion = '" + EscapeSql(_currentVersion) + "'");
            bool exists = false;
            if ((ds.Tables.Count > 0) && ds.Tables[0].Rows.Count > 0 && ds.Tables[0].Rows[0]["total"].ToString() != "0")
            {
                exists = true;
            }
            return exists;
        }

        /// <summary>
        /// Registers _currentVersion under the given name. Nothing here checks for duplicates, so
        /// callers use CheckVersionExists first if repeats must be avoided.
        /// </summary>
        public void AddNewVersion(string codeSystemName, string codeSystem)
        {
            string script = String.Format("INSERT INTO tbl_codeSystems (CodeSystemName, CodeSystemVersion, CodeSystem) SELECT '{0}', '{1}', '{2}'", EscapeSql(codeSystemName),
                EscapeSql(_currentVersion), EscapeSql(codeSystem));
            new SqlCeHelper(_terminologyConnectionString).ExecuteNonQuery(script);
        }

        /// <summary>
        /// Expects the "name, version" string produced by GetDataSets. Input with no comma throws
        /// IndexOutOfRangeException, and a name containing a comma would be split in the wrong
        /// place.
        /// </summary>
        public static void RemoveDataSet(string connectionstring, string dataset)
        {
            var name = dataset.Split(',')[0].Trim();
            var version = dataset.Split(',')[1].Trim();
            RemoveDataset(connectionstring, name, version);

            //Special case remove the associated AMT map from the SNOMED
            if (name == "Australian PBS Code")
            {
                // A PBS code dataset is removed together with the manufacturer-code dataset of the
                // same version.
                RemoveDataset(connectionstring, "Australian PBS Manufacturer Code", version);
            }
            if (name == "SNOMED CT-AU")
            {
                // A SNOMED load also runs the AMT copy scripts with the SNOMED version string, so
                // the AMT rows carrying that identical version are removed alongside it.
                RemoveDataset(connectionstring, "Australian Medicines Terminology (AMT)", version);
            }
        }


        /// <summary>
        /// Deletes every version of the named code system: concept rows first, then its registry
        /// rows.
        /// </summary>
        public static void RemoveAllCodeSystemDatasets(string connection, string codesystemname)
        {
            var sqlCeHelper = new SqlCeHelper(connection);
            string script = string.Format("DELETE FROM tbl_conceptqry WHERE codesystemname = '{0}'", EscapeSql(codesystemname));
            sqlCeHelper.ExecuteNonQuery(script);

            // For SNOMED, this also clears the AMT rows whose version string has the SNOMED module
            // prefix, which are the rows a SNOMED load produced. AMT loaded on its own keeps its
            // own prefix and is left alone.
            if (codesystemname == "SNOMED CT-AU")
            {
                script = "DELETE FROM tbl_conceptqry WHERE codesystemname = 'Australian Medicines Terminology (AMT)' AND codeSystemVersion like 'http://snomed.info/sct/32506021000036107/version/%'";
                sqlCeHelper.ExecuteNonQuery(script);
            }


            script = string.Format("DELETE FROM tbl_codeSystems WHERE codesystemname = '{0}'", EscapeSql(codesystemname));
            sqlCeHelper.ExecuteNonQuery(script);
        }


        /// <summary>
        /// Deletes exactly one name and version pair from both tables. The name differs only in
        /// letter case from RemoveDataSet, which calls this method and then handles the linked
        /// datasets.
        /// </summary>
        public static void RemoveDataset(string connection, string codesystemname, string codesystemversion)
        {
            var sqlCeHelper = new SqlCeHelper(connection);
            string script = string.Format("DELETE FROM tbl_conceptqry WHERE codesystemname = '{0}' AND codesystemversion = '{1}'", EscapeSql(codesystemname), EscapeSql(codesystemversion));
            sqlCeHelper.ExecuteNonQuery((script));

            script = string.Format("DELETE FROM tbl_codeSystems WHERE codesystemname = '{0}' AND codesystemversion = '{1}'", EscapeSql(codesystemname), EscapeSql(codesystemversion));
            sqlCeHelper.ExecuteNonQuery(script);
        }

        /// <summary>
        /// Checks a folder before loading it. SNOMED needs 22 or more recognised refset files,
        /// while AMTv2 and AMTv3 need exactly 7; any other type returns false. A SNOMED folder
        /// whose Content directory cannot be searched yields an empty list and so returns false.
        /// </summary>
        public bool RefSetsExist(string type, string selectedPath)
        {
            if ("SNOMED".Equals(type))
            {
                return GetSnomedRefSetList(selectedPath).Count >= 22;
            }
            else if ("AMTv2".Equals(type) && GetAmtv2RefSetList(selectedPath).Count == ExpectedAMTv2RefsetCount)
            {
                return true;
            }
            else if ("AMTv3".Equals(type) && GetAmtv3RefSetList(selectedPath).Count == ExpectedAMTv3RefsetCount)
            {
                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Takes the version from the folder path and stores it in _currentVersion as well as
        /// returning it. When a pattern does not match, the PBS and AMTv2 branches keep whatever
        /// version was set before.
        /// </summary>
        public string GetVersionNumber(string datasetType, string folder)
        {
            if (datasetType == "PBS")
            {
                // Takes the first yyyy-mm-dd group in the path and removes the dashes, so
                // "...1234-56-78..." becomes "12345678".
                var pattern = @"(\d\d\d\d-\d\d-\d\d)";
                var match = Regex.Match(folder, pattern);
                if (match.Success)
                {
                    _currentVersion = match.Groups[0].Value.Replace("-", "");
                }
            }
            else if (datasetType == "AMTv2")
            {
                // The greedy ^.* takes the last 'v' that is followed by a digit, any character and
                // two digits. For example, "...v2.56" gives "2.56", and because '.' matches any
                // character, "v2_56" would also match.
                var pattern = @"^.*v(\d.\d\d)";
                var match = Regex.Match(folder, pattern);
                if (match.Success)
                {
                    _currentVersion = match.Groups[1].Value;
                }
            }
            else
            {
                // Requires the path to end in exactly eight digits. If it does not,
                // Groups[1].Value is empty and the result below is just the URI prefix with
                // nothing appended.
                var pattern = @"^.*(\d\d\d\d\d\d\d\d)$";
                var match = Regex.Match(folder, pattern);
                if (match.Success)
                {
                    _currentVersion = match.Groups[1].Value;
                }
                // AMT gets its own module URI prefix. Every other type that reaches this branch,
                // SNOMED included, gets the SNOMED module prefix followed by the eight digits.
                if (datasetType == "AMT")
                {
                    _currentVersion = @"http://snomed.info/sct/900062011000036108/version/" + match.Groups[1].Value;
                }
                else
                {
                    _currentVersion = @"http://snomed.info/sct/32506021000036107/version/" + match.Groups[1].Value;                  
                }
            }
            return _currentVersion;
        }

        /// <summary>
        /// Fills the file-name fields for the given type and reports whether all three are
        /// non-empty. PBS and any unrecognised type fall through to the XML search.
        /// </summary>
        public bool GetFileNames(string datasetType, string folder)
        {
            if (folder == "")
                return false;

            var dir = new DirectoryInfo(folder);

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

            return ((_conceptFileName != "") && (_descriptionFileName != "") && (_languageFile != ""));
        }

        /// <summary>
        /// Loads a data set into the terminology database
        /// </summary>
        /// <param name="dataType">The type of data set to load - AMT, AMTv2, SNOMED, MEGAMAP, PBSFORONTO, PBS </param>
        /// <param name="fileFolderName"></param>
        /// <returns></returns>
        public bool LoadData(string dataType, string fileFolderName)
        {
            // Runs the load pipeline for one dataset type and returns true on every path that
            // completes. Failures surface as exceptions from the file and script steps, except
            // where a helper catches them itself.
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
                // The SNOMED pipeline loads the base tables, then the refset tables, then runs the
                // copy scripts (which include the AMT copy), and finally imports the MegaMap files
                // that sit in the same folder.
                CreateAndBulkLoadRF2TempTable();
                var refsets = LoadSnomedRefsets(fileFolderName);
                CopySnomedDataIntoConceptTable(refsets);
                ImportCustomPBSMPPWHOFile(fileFolderName);
            }
            else if (dataType == "MEGAMAP")
            {
                ImportCustomPBSMPPWHOFile(fileFolderName);
            }
            else if (dataType == "PBSFORONTO")
            {
                // PBSFORONTO writes a JSON file and does not touch the database.
                CreateAndBulkCreatePbsFile();
            }
            else
            {
                // PBS, and any other type not listed above, is loaded from the XML file that
                // GetPbsFileXML found.
                CreateAndBulkLoadPbsTempTable();
                CopyDataIntoConceptTable();
            }
            return true;
        }

        /// <summary>
        /// When several files match, the last one wins. Any exception, such as a missing subfolder,
        /// is swallowed and leaves the fields as they were, so GetFileNames then reports the
        /// failure by returning false.
        /// </summary>
        private void GetSnomedFiles(DirectoryInfo dir)
        {
            try
            {
                var files = dir.GetFiles("RF2Release\\Snapshot\\Terminology\\sct2_*.txt", SearchOption.TopDirectoryOnly);
                foreach (var file in files)
                {
                    if (file.Name.ToLower().Contains("sct2_concept"))
                    {
                        _conceptFileName = file.FullName;
                    }
                    if (file.Name.ToLower().Contains("sct2_description"))
                    {
                        _descriptionFileName = file.FullName;
                    }
                }

                // Picks the first en-AU language snapshot that is found.
                files = dir.GetFiles("RF2Release\\Snapshot\\Refset\\Language\\der2_cRefset_LanguageSnapshot-en-AU*.txt");
                if (files.Length != 0)
                    _languageFile = files[0].FullName;
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Drops the four RF2 staging tables, recreates them from three scripts, and loads snapshot
        /// rows whose third column ("active") is "1". Concepts have 5 columns, descriptions 9 and
        /// language rows 7. Relationships is dropped here but not recreated.
        /// </summary>
        private void CreateAndBulkLoadRF2TempTable()
        {
            DropConceptsTableIfExists("Concepts");
            DropConceptsTableIfExists("Descriptions");
            DropConceptsTableIfExists("Relationships");
            DropConceptsTableIfExists("Language");

            string script = File.ReadAllText("Resources\\CreateSnomedTempTables1.sql");
            _dbHelper.ExecuteNonQuery(script);
            script = File.ReadAllText("Resources\\CreateSnomedTempTables2.sql");
            _dbHelper.ExecuteNonQuery(script);
            script = File.ReadAllText("Resources\\CreateSnomedTempTables3.sql");
            _dbHelper.ExecuteNonQuery(script);

            BulkInsertFromCSV(_conceptFileName, "Concepts", '\t', 5, true, 3, false);
            BulkInsertFromCSV(_descriptionFileName, "Descriptions", '\t', 9, true, 3, false);
            BulkInsertFromCSV(_languageFile, "Language", '\t', 7, true, 3, false);

            // The index on Descriptions is built after the bulk load, so inserts do not have to
            // maintain it. The copy scripts then join on CONCEPTID.
            script = "CREATE NONCLUSTERED INDEX iDescriptions1 ON Descriptions (CONCEPTID)";
            _dbHelper.ExecuteNonQuery(script);
        }

        /// <summary>
        /// Stages each refset file in its own table and returns the list so that
        /// CopySnomedDataIntoConceptTable can process the same set.
        /// </summary>
        private List<RefSet> LoadSnomedRefsets(string fileFolderName)
        {
            var refsetList = GetSnomedRefSetList(fileFolderName);

            foreach (var refset in refsetList)
            {
                // The table name is the label before "(" with spaces removed; for example,
                // "Adverse Reaction Agent (ARA)" becomes "AdverseReactionAgent". A label without
                // "(" makes Substring throw.
                var tname = refset.RefSetCode.Substring(0, refset.RefSetCode.IndexOf("(")).Replace(" ", "");
                // Selects the script variant for the table layout: suffix 1 to 4 for the four
                // special names, and no suffix (the base script) for all others.
                var option = tname == "ARTGID" ? "1" : tname == "UnitOfUseQuantity" ? "2" : tname == "AssociationReference" ? "3" : tname == "SubstanceMap" ? "4" : "";
                DropConceptsTableIfExists(tname);
                var script = File.ReadAllText("Resources\\CreateSnomedRefSetTable" + option + ".sql");
                script = new Regex("#tablename#").Replace(script, tname);
                _dbHelper.ExecuteNonQuery(script);
                // The column count must match both the file and the chosen script: 7 for ARTGID
                // and AssociationReference, 9 for UnitOfUseQuantity, 8 for SubstanceMap and 6
                // otherwise.
                var num = tname == "ARTGID" ? 7 : tname == "UnitOfUseQuantity" ? 9 : tname == "AssociationReference" ? 7 : tname == "SubstanceMap" ? 8 : 6;
                BulkInsertFromCSV(refset.FileName, tname, '\t', num, true, 3, false);

                var sb = new StringBuilder();
                // Stamps every staged row with the full label, such as "Laterality (L)", so the
                // copy scripts can carry it over.
                sb.AppendFormat("UPDATE {0} SET RefSet = '{1}'", tname, refset.RefSetCode);
                _dbHelper.ExecuteNonQuery(sb.ToString());
            }

            return refsetList;
        }

        /// <summary>
        /// Maps each recognised file-name fragment to a label, file path and table name. The seven
        /// medicine-product refsets get an empty table name, so CopySnomedDataIntoConceptTable
        /// skips them and CopyAmtDataIntoConceptTable handles them under its fixed names.
        /// Unrecognised files are ignored, and duplicate matches each add an entry, which raises
        /// the count RefSetsExist checks.
        /// </summary>
        private List<RefSet> GetSnomedRefSetList(string fileFolderName)
        {
            var refsetList = new List<RefSet>();

            var dir = new DirectoryInfo(@fileFolderName);
            FileSystemInfo[] fileEntries = new FileSystemInfo[0];

            try
            {
                fileEntries = dir.GetFileSystemInfos("RF2Release\\Snapshot\\Refset\\Content\\der2_*Refset_*.txt", SearchOption.TopDirectoryOnly);
            }
            catch (Exception)
            {
                // A Content folder that cannot be searched yields an empty list rather than an
                // exception.
                return refsetList;
            }

            foreach (var fileEntry in fileEntries)
            {
                var name = fileEntry.Name.ToLower();
                if (name.Contains("_adversereactionagentsnapshot_"))
                {
                    refsetList.Add(new RefSet("Adverse Reaction Agent (ARA)", fileEntry.FullName, "AdverseReactionAgent"));
                }
                else if (name.Contains("_adversereactiontypesnapshot_"))
                {
                    refsetList.Add(new RefSet("Adverse Reaction Type (ART)", fileEntry.FullName, "AdverseReactionType"));
                }
                else if (name.Contains("_associationreferencesnapshot_"))
                {
                    refsetList.Add(new RefSet("Association Reference (AR)", fileEntry.FullName, "AssociationReference"));
                }
                else if (name.Contains("_changetypesnapshot_"))
                {
                    refsetList.Add(new RefSet("Change Type (CT)", fileEntry.FullName, "ChangeType"));
                }
                else if (name.Contains("_changestatussnapshot_"))
                {
                    refsetList.Add(new RefSet("Change Status (CS)", fileEntry.FullName, "ChangeStatus"));
                }
                else if (name.Contains("_clinicalfindingfoundationsnapshot_"))
                {
                    refsetList.Add(new RefSet("Clinical Finding Foundation (CFF)", fileEntry.FullName, "ClinicalFindingFoundation"));
                }
                else if (name.Contains("_problemdiagnosissnapshot_"))
                {
                    refsetList.Add(new RefSet("Problem Diagnosis (PD)", fileEntry.FullName, "ProblemDiagnosis"));
                }
                else if (name.Contains("_procedurefoundationsnapshot_"))
                {
                    refsetList.Add(new RefSet("Procedure Foundation (PF)", fileEntry.FullName, "ProcedureFoundation"));
                }
                else if (name.Contains("_substancefoundationsnapshot_"))
                {
                    refsetList.Add(new RefSet("Substance Foundation (SF)", fileEntry.FullName, "SubstanceFoundation"));
                }
                else if (name.Contains("_bodystructurefoundationsnapshot_"))
                {
                    refsetList.Add(new RefSet("Body Structure Foundation (BSF)", fileEntry.FullName, "BodyStructureFoundation"));
                }
                else if (name.Contains("_lateralitysnapshot_"))
                {
                    refsetList.Add(new RefSet("Laterality (L)", fileEntry.FullName, "Laterality"));
                }
                else if (name.Contains("_medicationformsnapshot_"))
                {
                    refsetList.Add(new RefSet("Medication Form (MF)", fileEntry.FullName, "MedicationForm"));
                }
                else if (name.Contains("_rcpaspiarequestingpathologyterminologysnapshot_"))
                {
                    refsetList.Add(new RefSet("Requesting Pathology Terminology (RPT)", fileEntry.FullName, "RequestingPathologyTerminology"));
                }
                else if (name.Contains("_routeofadministrationsnapshot_"))
                {
                    refsetList.Add(new RefSet("Route Of Administration (ROA)", fileEntry.FullName, "RouteOfAdministration"));
                }
                else if (name.Contains("_clinicalmanifestationsnapshot_"))
                {
                    refsetList.Add(new RefSet("Clinical Manifestation (CM)", fileEntry.FullName, "ClinicalManifestation"));
                }
                else if (name.Contains("_containeredtradeproductpacksnapshot_"))
                {
                    refsetList.Add(new RefSet("Containered Trade Product Pack (CTPP)", fileEntry.FullName, ""));
                }
                else if (name.Contains("_medicinalproductpacksnapshot_"))
                {
                    refsetList.Add(new RefSet("Medicinal Product Pack (MPP)", fileEntry.FullName, ""));
                }
                else if (name.Contains("_medicinalproductsnapshot_"))
                {
                    refsetList.Add(new RefSet("Medicinal Product (MP)", fileEntry.FullName, ""));
                }
                else if (name.Contains("_medicinalproductunitofusesnapshot_"))
                {
                    refsetList.Add(new RefSet("Medicinal Product Unit of Use (MPUU)", fileEntry.FullName, ""));
                }
                else if (name.Contains("_tradeproductpacksnapshot_"))
                {
                    refsetList.Add(new RefSet("Trade Product Pack (TPP)", fileEntry.FullName, ""));
                }
                else if (name.Contains("_tradeproductsnapshot_"))
                {
                    refsetList.Add(new RefSet("Trade Product (TP)", fileEntry.FullName, ""));
                }
                else if (name.Contains("_tradeproductunitofusesnapshot_"))
                {
                    refsetList.Add(new RefSet("Trade Product Unit of Use (TPUU)", fileEntry.FullName, ""));
                }
            }
            // The Map folder search is outside the try, so a missing Map folder throws to the
            // caller.
            fileEntries = dir.GetFileSystemInfos("RF2Release\\Snapshot\\Refset\\Map\\der2_*Refset_*.txt", SearchOption.TopDirectoryOnly);
            foreach (var fileEntry in fileEntries)
            {
                var name = fileEntry.Name.ToLower();
                if (name.Contains("_substancetosnomedctaumappingsnapshot_"))
                {
                    refsetList.Add(new RefSet("Substance Map (SM)", fileEntry.FullName, "SubstanceMap"));
                }
            }
            return refsetList;
        }

        /// <summary>
        /// For each refset that has a table name, runs the matching copy script (variant 1 for
        /// AssociationReference, 2 for SubstanceMap, base otherwise) with the version and table
        /// filled in, and drops the staging table afterwards.
        /// </summary>
        private void CopySnomedDataIntoConceptTable(List<RefSet> refsets)
        {
            // add new entries to database, and delete from temp table
            foreach (var refset in refsets)
            {
                if (refset.TableName != "")
                {
                    var option = refset.TableName == "AssociationReference" ? "1" : refset.TableName == "SubstanceMap" ? "2" : ""; 
                    var script = File.ReadAllText("Resources\\CreateSnomedTable" + option + ".sql");
                    script = new Regex("#version#").Replace(script, _currentVersion);
                    script = new Regex("#tablename#").Replace(script, refset.TableName);
                    _dbHelper.ExecuteNonQuery(script);
                    // delete the temp table
                    DropConceptsTableIfExists(refset.TableName);
                }
            }

            // just get rest in snomed table
            var script2 = File.ReadAllText("Resources\\CreateSnomedFullTable.sql");
            script2 = new Regex("#version#").Replace(script2, _currentVersion);
            _dbHelper.ExecuteNonQuery(script2);

            CopyAmtDataIntoConceptTable();
        }

        /// <summary>
        /// Runs only when exactly two MegaMap files are present; otherwise it does nothing. Any
        /// exception reaches LoadData's caller; rows inserted before a failure stay in place.
        /// </summary>
        private void ImportCustomPBSMPPWHOFile(string fileFolderName)
        {
            var dir = new DirectoryInfo(@fileFolderName);
            FileSystemInfo[] fileEntries = dir.GetFileSystemInfos("MegaMap_*_To_*_*.txt", SearchOption.TopDirectoryOnly);
            if (fileEntries.Length == 2)
            {
                using (SqlCeConnection scon = new SqlCeConnection(_terminologyConnectionString))
                {
                    SqlCeCommand cmd = new SqlCeCommand();
                    SqlCeResultSet rs = null;
                    scon.Open();
                    cmd.Connection = scon;
                    // Clears all earlier rows for both mapping names, whatever their version,
                    // before reinserting, so repeated imports do not pile up.
                    cmd.CommandText = string.Format("DELETE FROM tbl_conceptqry WHERE codesystemname in ('{0}', '{1}')", "PBS TO MPP (PTM)", "MPX TO WHO ATC (MTW)");
                    cmd.ExecuteNonQuery();
                    foreach (var fileEntry in fileEntries)
                    {
                        string[] lines = File.ReadAllLines(fileEntry.FullName);
                        // The file-name prefix decides both the code-system name and
                        // identifier. Any MegaMap file that is not PBS-to-MPP is treated as
                        // the WHO ATC mapping.
                        var codeSystemName = fileEntry.Name.StartsWith("MegaMap_PBS_To_MPP") ? "PBS TO MPP (PTM)" : "MPX TO WHO ATC (MTW)";
                        var codeSystem = fileEntry.Name.StartsWith("MegaMap_PBS_To_MPP") ? "1.2.36.1.2001.1005.22" : "2.16.840.1.113883.6.96";
                        cmd.CommandText = "tbl_conceptqry";
                        cmd.CommandType = CommandType.TableDirect;
                        rs?.Dispose();
                        rs = cmd.ExecuteResultSet(ResultSetOptions.Updatable);
                        foreach (string line in lines)
                        {
                            // Each line is "code~value". A line without '~' makes segs[1]
                            // throw, which ends the whole import and fails LoadData.
                            var segs = line.Split('~');
                            // Values containing '!' or '|', or longer than 18 characters, are
                            // skipped. For example, a value of 19 characters is dropped, while
                            // one of 18 is kept.
                            if (!segs[1].Contains("!") && !segs[1].Contains("|") && segs[1].Length<=18)
                            {
                                // Fields are written by column position into tbl_conceptqry,
                                // so this order depends on that table's column layout.
                                SqlCeUpdatableRecord record = rs.CreateRecord();
                                record.SetString(0, segs[0]);
                                record.SetString(1, codeSystem);
                                record.SetString(2, codeSystemName);
                                record.SetString(3, "Special");
                                record.SetString(4,"");
                                record.SetString(5, codeSystemName);
                                record.SetString(6, "");
                                record.SetString(7, "");
                                record.SetString(8, segs[1]);
                                record.SetString(9, "");
                                rs.Insert(record);
                            } 
                            
                        }
                    }
                    rs.Close();
                    rs.Dispose();
                    cmd.Dispose();
                }
            }
        }


        /// <summary>
        /// Looks only in the top folder for Uuid_sct_* files. The concepts file is also stored as
        /// _languageFile, so the language check in GetFileNames passes for this format.
        /// </summary>
        private void GetAmtv2Files(DirectoryInfo dir)
        {
            var files = dir.GetFiles("Uuid_sct_*.txt", SearchOption.TopDirectoryOnly);
            foreach (var file in files)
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
        /// AMTv2 staging: concepts load with activeField 0, which inserts every row; descriptions
        /// have 14 columns and are filtered on column 6 being "1".
        /// </summary>
        private void CreateAndBulkLoadAMTTempTable()
        {
            DropConceptsTableIfExists("Concepts");
            DropConceptsTableIfExists("Descriptions");

            string script = File.ReadAllText("Resources\\CreateAmtv2TempTables1.sql");
            _dbHelper.ExecuteNonQuery(script);
            script = File.ReadAllText("Resources\\CreateAmtv2TempTables2.sql");
            _dbHelper.ExecuteNonQuery(script);

            BulkInsertFromCSV(_conceptFileName, "Concepts", '\t', 9, true, 0, false);
            BulkInsertFromCSV(_descriptionFileName, "Descriptions", '\t', 14, true, 6, false);

            script = "CREATE NONCLUSTERED INDEX iDescriptions1 ON Descriptions (CONCEPTID)";
            _dbHelper.ExecuteNonQuery(script);
        }

        /// <summary>
        /// Same staging pattern as the SNOMED refsets, but always uses the single AMTv2 script with
        /// 7 columns filtered on column 3.
        /// </summary>
        private void LoadAmtv2Refsets(string fileFolderName)
        {
            var refsetList = GetAmtv2RefSetList(fileFolderName);

            foreach (var refset in refsetList)
            {
                var tname = refset.RefSetCode.Substring(0, refset.RefSetCode.IndexOf("(")).Replace(" ", "");
                DropConceptsTableIfExists(tname);
                var script = File.ReadAllText("Resources\\CreateAmtv2RefSetTable.sql");
                script = new Regex("#tablename#").Replace(script, tname);
                _dbHelper.ExecuteNonQuery(script);

                BulkInsertFromCSV(refset.FileName, tname, '\t', 7, true, 3, false);

                var sb = new StringBuilder();
                sb.AppendFormat("UPDATE {0} SET RefSet = '{1}'", tname, refset.RefSetCode);
                _dbHelper.ExecuteNonQuery(sb.ToString());
            }
        }

        /// <summary>
        /// Searches only the top folder for der2_cRefset_* files. There is no try here, so a
        /// missing folder throws.
        /// </summary>
        private List<RefSet> GetAmtv2RefSetList(string fileFolderName)
        {
            var dir = new DirectoryInfo(@fileFolderName);
            FileSystemInfo[] fileEntries = dir.GetFileSystemInfos("der2_cRefset_*.txt", SearchOption.TopDirectoryOnly);
            List<RefSet> refsetList = new List<RefSet>();

            foreach (var fileEntry in fileEntries)
            {
                var name = fileEntry.Name.ToLower();
                if (name.Contains("_containeredtradeproductpacksnapshot_"))
                {
                    refsetList.Add(new RefSet("Containered Trade Product Pack (CTPP)", fileEntry.FullName, ""));
                }
                else if (name.Contains("_medicinalproductpacksnapshot_"))
                {
                    refsetList.Add(new RefSet("Medicinal Product Pack (MPP)", fileEntry.FullName, ""));
                }
                else if (name.Contains("_medicinalproductsnapshot_"))
                {
                    refsetList.Add(new RefSet("Medicinal Product (MP)", fileEntry.FullName, ""));
                }
                else if (name.Contains("_medicinalproductunitofusesnapshot_"))
                {
                    refsetList.Add(new RefSet("Medicinal Product Unit of Use (MPUU)", fileEntry.FullName, ""));
                }
                else if (name.Contains("_tradeproductpacksnapshot_"))
                {
                    refsetList.Add(new RefSet("Trade Product Pack (TPP)", fileEntry.FullName, ""));
                }
                else if (name.Contains("_tradeproductsnapshot_"))
                {
                    refsetList.Add(new RefSet("Trade Product (TP)", fileEntry.FullName, ""));
                }
                else if (name.Contains("_tradeproductunitofusesnapshot_"))
                {
                    refsetList.Add(new RefSet("Trade Product Unit of Use (TPUU)", fileEntry.FullName, ""));
                }
            }

            return refsetList;
        }

        /// <summary>
        /// The fixed names must equal what LoadAmtv2Refsets derives from the labels; for example,
        /// "Trade Product Pack (TPP)" becomes "TradeProductPack". Each table is copied with the
        /// AMTv2 script and then dropped.
        /// </summary>
        private void CopyAmtv2DataIntoConceptTable()
        {
            List<string> refsetlist = new List<string>() { "ContaineredTradeProductPack", "MedicinalProductPack", "MedicinalProduct", "MedicinalProductUnitOfUse",
                                                         "TradeProductPack", "TradeProduct", "TradeProductUnitOfUse" };

            foreach (var refset in refsetlist)
            {
                // add new entries to database, and delete from temp table
                var script = File.ReadAllText("Resources\\CreateAmtv2Table.sql");
                script = new Regex("#version#").Replace(script, _currentVersion);
                script = new Regex("#tablename#").Replace(script, refset);
                _dbHelper.ExecuteNonQuery(script);

                // delete the temp table
                DropConceptsTableIfExists(refset);
            }

            //delete the Concepts and Descriptions
            DropConceptsTableIfExists("Concepts");
            // Language is not dropped here because the AMTv2 staging never creates it.
            DropConceptsTableIfExists("Descriptions");
        }

        /// <summary>
        /// AMT releases use the same RF2 Snapshot layout, so the SNOMED file search is reused.
        /// </summary>
        private void GetAmtFiles(DirectoryInfo dir)
        {
            GetSnomedFiles(dir);
        }
        
        /// <summary>
        /// Stages the AMTv3 refsets with the base SNOMED refset script, 6 columns, keeping rows
        /// whose column 3 is "1".
        /// </summary>
        private void LoadAmtv3Refsets(string fileFolderName)
        {
            var refsetList = GetAmtv3RefSetList(fileFolderName);

            foreach (var refset in refsetList)
            {
                var tname = refset.RefSetCode.Substring(0, refset.RefSetCode.IndexOf("(")).Replace(" ", "");
                DropConceptsTableIfExists(tname);
                var script = File.ReadAllText("Resources\\CreateSnomedRefSetTable.sql");
                script = new Regex("#tablename#").Replace(script, tname);
                _dbHelper.ExecuteNonQuery(script);

                BulkInsertFromCSV(refset.FileName, tname, '\t', 6, true, 3, false);

                var sb = new StringBuilder();
                sb.AppendFormat("UPDATE {0} SET RefSet = '{1}'", tname, refset.RefSetCode);
                _dbHelper.ExecuteNonQuery(sb.ToString());
            }
        }

        /// <summary>
        /// Only der2_Refset_ files in the Content folder are considered, and no exception is
        /// caught, unlike the SNOMED list.
        /// </summary>
        private List<RefSet> GetAmtv3RefSetList(string fileFolderName)
        {
            var dir = new DirectoryInfo(@fileFolderName);
            FileSystemInfo[] fileEntries = dir.GetFileSystemInfos("RF2Release\\Snapshot\\Refset\\Content\\der2_Refset_*.txt", SearchOption.TopDirectoryOnly);
            List<RefSet> refsetList = new List<RefSet>();

            foreach (var fileEntry in fileEntries)
            {
                var name = fileEntry.Name.ToLower();
                if (name.Contains("_containeredtradeproductpacksnapshot_"))
                {
                    refsetList.Add(new RefSet("Containered Trade Product Pack (CTPP)", fileEntry.FullName, ""));
                }
                else if (name.Contains("_medicinalproductpacksnapshot_"))
                {
                    refsetList.Add(new RefSet("Medicinal Product Pack (MPP)", fileEntry.FullName, ""));
                }
                else if (name.Contains("_medicinalproductsnapshot_"))
                {
                    refsetList.Add(new RefSet("Medicinal Product (MP)", fileEntry.FullName, ""));
                }
                else if (name.Contains("_medicinalproductunitofusesnapshot_"))
                {
                    refsetList.Add(new RefSet("Medicinal Product Unit of Use (MPUU)", fileEntry.FullName, ""));
                }
                else if (name.Contains("_tradeproductpacksnapshot_"))
                {
                    refsetList.Add(new RefSet("Trade Product Pack (TPP)", fileEntry.FullName, ""));
                }
                else if (name.Contains("_tradeproductsnapshot_"))
                {
                    refsetList.Add(new RefSet("Trade Product (TP)", fileEntry.FullName, ""));
                }
                else if (name.Contains("_tradeproductunitofusesnapshot_"))
                {
                    refsetList.Add(new RefSet("Trade Product Unit of Use (TPUU)", fileEntry.FullName, ""));
                }
            }

            return refsetList;
        }

        /// <summary>
        /// Shared by the AMT load and the end of the SNOMED load. Either way, it stamps rows with
        /// whatever _currentVersion holds, and then it drops all three base staging tables.
        /// </summary>
        private void CopyAmtDataIntoConceptTable()
        {
            List<string> refsetlist = new List<string>() { "ContaineredTradeProductPack", "MedicinalProductPack", "MedicinalProduct", "MedicinalProductUnitOfUse",
                                                         "TradeProductPack", "TradeProduct", "TradeProductUnitOfUse" };

            foreach (var refset in refsetlist)
            {
                // add new entries to database, and delete from temp table
                var script = File.ReadAllText("Resources\\CreateAmtTable.sql");
                script = new Regex("#version#").Replace(script, _currentVersion);
                script = new Regex("#tablename#").Replace(script, refset);
                _dbHelper.ExecuteNonQuery(script);

                // delete the temp table
                DropConceptsTableIfExists(refset);
            }

            //delete the Concepts and Descriptions
            DropConceptsTableIfExists("Concepts");
            DropConceptsTableIfExists("Descriptions");
            DropConceptsTableIfExists("Language");
        }

        /// <summary>
        /// Takes any top-level XML file with '-' in its name; the last one found wins. The same
        /// path goes into all three fields, which satisfies GetFileNames.
        /// </summary>
        private void GetPbsFileXML(DirectoryInfo dir)
        {
            var files = dir.GetFiles("*.xml", SearchOption.TopDirectoryOnly);
            foreach (var file in files)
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
        /// Both XPath passes append to the same Concepts staging table. Organisations need a code
        /// longer than 1 character and use their title as both text and presence check. Prescribing
        /// rules need a code longer than 4 characters and an effective element.
        /// </summary>
        private void CreateAndBulkLoadPbsTempTable()
        {
            DropConceptsTableIfExists("Concepts");

            string script = File.ReadAllText("Resources\\CreatePbsXmlTempTable.sql");
            _dbHelper.ExecuteNonQuery(script);

            var xpath = "/pbs3:root/pbs3:organisations-list/pbs3:organisation";
            BulkInsertFromXML(_conceptFileName, "Concepts", xpath, "pbs3:code", "pbs3:title", "pbs3:title", 1);
            xpath = "//pbs3:prescribing-rule";
            BulkInsertFromXML(_conceptFileName, "Concepts", xpath, "pbs3:code", "pbs3:preferred-term", "pbs3:effective", 4);
        }

        /// <summary>
        /// The three PBS scripts run in a fixed order, each with the version filled in, before the
        /// staging table is dropped.
        /// </summary>
        private void CopyDataIntoConceptTable()
        {
            var script = File.ReadAllText("Resources\\CreatePbsTable1.sql");
            script = new Regex("#version#").Replace(script, _currentVersion);
            _dbHelper.ExecuteNonQuery(script);

            script = File.ReadAllText("Resources\\CreatePbsTable2.sql");
            script = new Regex("#version#").Replace(script, _currentVersion);
            _dbHelper.ExecuteNonQuery(script);

            script = File.ReadAllText("Resources\\CreatePbsTable3.sql");
            script = new Regex("#version#").Replace(script, _currentVersion);
            _dbHelper.ExecuteNonQuery(script);

            // get rid of temo table
            DropConceptsTableIfExists("Concepts");
        }

        /// <summary>
        /// Streams a delimited file into a table through an updatable TableDirect result set.
        /// Columns are written as strings in order. A line with fewer fields than columns,
        /// including an empty line, throws IndexOutOfRangeException, and extra fields are ignored.
        /// activeField is 1-based and 0 turns filtering off; for example, 3 inserts only lines
        /// whose third field is exactly "1".
        /// </summary>
        public void BulkInsertFromCSV(string file_path, string table_name, char splitter, int columns, bool ignorefirstrow, int activeField, bool hasRefsetField = false)
        {
            string strline = "";
            using (StreamReader sr = new StreamReader(file_path))
            {

                using (SqlCeConnection scon = new SqlCeConnection(_terminologyConnectionString))
                {
                    SqlCeCommand cmd = new SqlCeCommand();
                    scon.Open();
                    cmd.Connection = scon;

                    cmd.CommandText = table_name;
                    cmd.CommandType = CommandType.TableDirect;
                    SqlCeResultSet rs = cmd.ExecuteResultSet(ResultSetOptions.Updatable);

                    // Discards the header line so that it is not inserted as data.
                    if (ignorefirstrow)
                        strline = sr.ReadLine();

                    while ((strline = sr.ReadLine()) != null)
                    {
                        var values = strline.Split(splitter);
                        SqlCeUpdatableRecord record = rs.CreateRecord();

                        for (int i = 0; i < columns; i++)
                        {
                            record.SetString(i, values[i]);
                        }

                        if (activeField > 0)
                        {
                            if (values[activeField - 1] == "1")
                            {
                                rs.Insert(record);
                            }
                        }
                        else
                        {
                            rs.Insert(record);
                        }
                    }

                    rs.Close();
                    rs.Dispose();
                    cmd.Dispose();
                }
            }
        }

        /// <summary>
        /// Inserts a code and title for each node selected by xpath when its code is longer than
        /// minLength and the effective child exists. For example, with minLength 4, a code of 5
        /// characters is kept and one of 4 is skipped.
        /// </summary>
        public void BulkInsertFromXML(string file_path, string table_name, string xpath, string nodeName, string titleName, string effectiveName, int minLength)
        {

            var doc = new XmlDocument();
            // Setting XmlResolver to null stops the loader from fetching external DTDs or entities
            // referenced by the file.
            doc.XmlResolver = null;
            doc.Load(@file_path);
            XmlNamespaceManager nsmgr = new XmlNamespaceManager(doc.NameTable);
            nsmgr.AddNamespace("pbs", "http://schema.pbs.gov.au");
            // The pbs3 prefix, with its trailing slash, is the one the XPath expressions used here
            // rely on.
            nsmgr.AddNamespace("pbs3", "http://schema.pbs.gov.au/");
            nsmgr.AddNamespace("dbk", "http://docbook.org/ns/docbook");
            using (SqlCeConnection scon = new SqlCeConnection(_terminologyConnectionString))
            {
                SqlCeCommand cmd = new SqlCeCommand();
                scon.Open();
                cmd.Connection = scon;

                cmd.CommandText = table_name;
                cmd.CommandType = CommandType.TableDirect;
                SqlCeResultSet rs = cmd.ExecuteResultSet(ResultSetOptions.Updatable);

                var nodes = doc.SelectNodes(xpath, nsmgr);
                SqlCeUpdatableRecord record;
                foreach (XmlNode node in nodes)
                {
                    // A selected node without the code child makes this throw
                    // NullReferenceException and stops the load.
                    string code = node.SelectSingleNode(nodeName, nsmgr).InnerText;
                    XmlNode effective = node.SelectSingleNode(effectiveName, nsmgr);
                    if (code.Length > minLength && effective != null)
                    {
                        string title = node.SelectSingleNode(titleName, nsmgr).InnerText;
                        record = rs.CreateRecord();
                        // Only the first two columns are set, so any other Concepts columns get
                        // their defaults.
                        record.SetString(0, code);
                        record.SetString(1, title);
                        rs.Insert(record);
                    }
                }

                rs.Close();
                rs.Dispose();
                cmd.Dispose();
            }


        }

        /// <summary>
        /// Looks the name up in information_schema first, so callers can drop a table before
        /// recreating it without failing on a first run.
        /// </summary>
        private void DropConceptsTableIfExists(string table)
        {
            var ds = _dbHelper.Fill("SELECT table_name from information_schema.tables WHERE table_name = '" + EscapeSql(table) + "'");
            if ((ds.Tables.Count > 0) && ds.Tables[0].Rows.Count > 0)
            {
                _dbHelper.ExecuteNonQuery("DROP TABLE " + table);
            }
        }

        /// <summary>
        /// Copies all rows of one fixed version between two fixed database files, one INSERT per
        /// row. Only the display name has its quotes escaped. Any exception is written to the
        /// console, and rows inserted before it remain.
        /// </summary>
        public void CopyData()
        {
            string script = "";
            
            try
            {

                DbHelper sourceDbHelper = new SqlCeHelper("Persist Security Info = False; Data Source = d:/TerminologyDB-2.5.sdf;Max Database Size = 3072; Temp File Max Size = 3072;");
                DbHelper targetDbHelper = new SqlCeHelper("Persist Security Info = False; Data Source = d:/TerminologyDB-2.6.sdf;Max Database Size = 3072; Temp File Max Size = 3072;");
                var ds = sourceDbHelper.Fill("SELECT * FROM tbl_conceptqry where codesystemversion = 'http://snomed.info/sct/900062011000036108/version/20151130'");
                if ((ds.Tables.Count > 0) && ds.Tables[0].Rows.Count > 0)
                {
                    for (int i = 0; i < ds.Tables[0].Rows.Count; i++)
                    {
                        var code = ds.Tables[0].Rows[i]["code"].ToString();
                        var codeSystem = ds.Tables[0].Rows[i]["codesystem"].ToString();
                        var codeSystemName = ds.Tables[0].Rows[i]["codesystemname"].ToString();
                        var codeSystemVersion = ds.Tables[0].Rows[i]["codesystemversion"].ToString();
                        var displayName = ds.Tables[0].Rows[i]["displayName"].ToString().Replace("'", "''");
                        var refset = ds.Tables[0].Rows[i]["referenceSet"].ToString();
                        var caseSensitive = ds.Tables[0].Rows[i]["caseSensitive"].ToString();
                        // The seven values are inserted by position, so the target table must have
                        // these columns in this order.
                        script = String.Format("INSERT INTO tbl_conceptqry SELECT '{0}','{1}','{2}','{3}','{4}','{5}','{6}'", code, codeSystem, codeSystemName, 
                            codeSystemVersion, displayName, refset, caseSensitive);
                        targetDbHelper.ExecuteNonQuery(script);
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex);
            }

        }

        /// <summary>
        /// Builds the output file name from _currentVersion and exports prescribing rules with the
        /// same XPath and 4-character threshold as the PBS load.
        /// </summary>
        private void CreateAndBulkCreatePbsFile()
        {
            var outfilename = Path.Combine(Path.GetTempPath(), "pbs-code-" + this._currentVersion + ".json");
            string xpath = "//pbs3:prescribing-rule";
            BulkSaveFromXML(_conceptFileName, "Concepts", xpath, "pbs3:code", "pbs3:preferred-term", "pbs3:effective", 4, outfilename);
        }

        /// <summary>
        /// Builds a FHIR CodeSystem from the XML instead of writing to the database; table_name
        /// plays no part. Qualifying codes are appended to one text file and all others to another.
        /// Both are appended, so repeated runs accumulate lines.
        /// </summary>
        public void BulkSaveFromXML(string file_path, string table_name, string xpath, string nodeName, string titleName, string effectiveName, int minLength, string outfilename)
        {

            var doc = new XmlDocument();
            doc.XmlResolver = null;
            doc.Load(@file_path);
            XmlNamespaceManager nsmgr = new XmlNamespaceManager(doc.NameTable);
            nsmgr.AddNamespace("pbs", "http://schema.pbs.gov.au");
            nsmgr.AddNamespace("pbs3", "http://schema.pbs.gov.au/");
            nsmgr.AddNamespace("dbk", "http://docbook.org/ns/docbook");
            var codeSystem = new CodeSystem();
            codeSystem.Concept = new List<CodeSystem.ConceptDefinitionComponent>();

            var nodes = doc.SelectNodes(xpath, nsmgr);
            foreach (XmlNode node in nodes)
            {
                string code = node.SelectSingleNode(nodeName, nsmgr).InnerText;
                XmlNode effective = node.SelectSingleNode(effectiveName, nsmgr);
                if (code.Length > minLength && effective != null)
                {
                    string title = node.SelectSingleNode(titleName, nsmgr).InnerText;
                    // The preferred term is used as both the display and the definition.
                    var conceptDef = new CodeSystem.ConceptDefinitionComponent {Code = code, Display = title, Definition = title};
                    codeSystem.Concept.Add(conceptDef);
                    File.AppendAllText(Path.Combine(Path.GetTempPath(), "pbs-items1.txt"), code + Environment.NewLine);
                }
                else
                {
                    // This branch also receives codes whose effective element is missing, not just
                    // short codes.
                    File.AppendAllText(Path.Combine(Path.GetTempPath(), "pbs-items-small.txt"), code + Environment.NewLine);
                }
            }

            // The resource id and the version both come from _currentVersion, so GetVersionNumber
            // must run before this.
            codeSystem.Id = "australian-pbs-item-" + this._currentVersion;
            codeSystem.Meta = new Meta
            {
                Profile = new List<string>
                    {
                        "http://hl7.org/fhir/StructureDefinition/shareablecodesystem",
                        "https://healthterminologies.gov.au/fhir/StructureDefinition/complete-code-system-2"
                    }
                
            };

            codeSystem.Text = new Narrative
            {
                Status = Narrative.NarrativeStatus.Generated,
                Div = "<div xmlns=\"http://www.w3.org/1999/xhtml\"><h2>Australian Pharmaceutical Benefits Scheme Schedule Item</h2><tt>http://pbs.gov.au/code/item</tt><p>The Australian Pharmaceutical Benefits Scheme Schedule Item code system defines the items listed on the Pharmaceutical Benefits Scheme (PBS) schedule. It includes items listed on the Repatriation Pharmaceutical Benefits Scheme (RPBS) schedule. Codes are represented as five or six characters in format (n)nnnna and the display is the PBS prescribing rule preferred term.</p></div>"
            };

            codeSystem.Url = "http://pbs.gov.au/code/item";
            codeSystem.Identifier = new List<Identifier>()
                    {new Identifier("urn:ietf:rfc:3986", "urn:oid:1.2.36.1.2001.1004.200.10009")};
            codeSystem.Version = this._currentVersion;
            codeSystem.Name = "Australian Pharmaceutical Benefits Scheme Schedule Item";
            codeSystem.Status = PublicationStatus.Draft;
            codeSystem.Experimental = true;
            // The "+10:00" offset is literal text in the format string; the local time is not
            // converted to that zone.
            codeSystem.Date = DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss+10:00");
            codeSystem.Publisher = "Australian Digital Health Agency";

            codeSystem.Contact = new List<ContactDetail>()
            {
                new ContactDetail()
                {
                    Telecom = new List<ContactPoint>()
                    {
                        new ContactPoint()
                        {
                            System = ContactPoint.ContactPointSystem.Email,
                            Value = "help@digitalhealth.gov.au"
                        }
                    }
                }

            };



            codeSystem.Description = new Markdown("The Australian Pharmaceutical Benefits Scheme Schedule Item code system defines the items listed on the Pharmaceutical Benefits Scheme (PBS) schedule. It includes items listed on the Repatriation Pharmaceutical Benefits Scheme (RPBS) schedule. Codes are represented as five or six characters in format (n)nnnna and the display is the PBS prescribing rule preferred term.");

            codeSystem.Copyright = new Markdown("TBC");
            codeSystem.CaseSensitive = false;
            codeSystem.ValueSet = "http://terminology.hl7.org.au/ValueSet/pbs-item";
            codeSystem.Compositional = false;
            codeSystem.VersionNeeded = false;
            codeSystem.Content = CodeSystemContentMode.Complete;
            // Must stay after the loop so that Count equals the number of concepts actually added.
            codeSystem.Count = codeSystem.Concept.Count;


            // Overwrites any existing file of the same name.
            File.WriteAllText(outfilename, CodeSystemToString(codeSystem));
        }

        /// <summary>
        /// Serializes the whole resource (SummaryType.False, so no summary filtering) to a JSON
        /// string with the default serializer settings.
        /// </summary>
        private static string CodeSystemToString(CodeSystem codeSystem)
        {
            var serializer = new FhirJsonSerializer(SerializerSettings.CreateDefault());
            return serializer.SerializeToString(codeSystem, Hl7.Fhir.Rest.SummaryType.False, null);
        }
    }
}
