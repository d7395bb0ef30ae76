/*
 * Terminology import into the SQL Server Compact database (SQLite through the stand-in) and the
 * SQL Server import's file steps, on small releases made by TestData.
 */
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using Torvirix.CDAValidation.Bal;
using Torvirix.DatabaseHelper.DatabaseHelper;
using Xunit;

namespace Torvirix.CDAValidation.Tests
{
    /// <summary>
    /// Imports small terminology releases made by TestData into the terminology database and checks
    /// the rows that land in tbl_conceptqry. Each import follows the sequence in Load: read the
    /// version from the folder, find the release files, remove any existing dataset of that name
    /// and version, load, then register the version. Removal is checked both by code system name
    /// and by dataset label. The folder checks cover releases that lack files. The SQL Server
    /// importer shares the file discovery, but it needs a reachable server to load.
    /// </summary>
    public class ImportTests
    {
        /// <summary>
        /// Counts concept rows that match a raw SQL condition, opening a new helper on each call.
        /// </summary>
        private static int Count(string where)
        {
            return int.Parse(new SqlCeHelper(TestData.TerminologyDb).ExecuteScalar("SELECT COUNT(*) FROM tbl_conceptqry WHERE " + where).ToString());
        }

        /// <summary>Runs the caller's steps for one release: version, files, load, register.</summary>
        private static TermManagementBa Load(string type, string folder, string name, string system)
        {
            var ba = new TermManagementBa(TestData.TerminologyDb);
            ba.GetVersionNumber(type, folder);
            Assert.True(ba.GetFileNames(type, folder));
            // The _currentVersion here is the version just read from the folder, so removing a
            // matching dataset first makes the import repeatable on the shared database.
            if (ba.CheckVersionExists(name))
                TermManagementBa.RemoveDataset(TestData.TerminologyDb, name, ba._currentVersion);
            Assert.True(ba.LoadData(type, folder));
            ba.AddNewVersion(name, system);
            Assert.True(ba.CheckVersionExists(name));
            return ba;
        }

        [Fact]
        public void SnomedImportLoadsConceptsRefsetsAndAmt()
        {
            var folder = TestData.Release("SNOMED", TestData.SnomedRefsets.Concat(TestData.AmtRefsets).ToArray(), true);
            var version = "http://snomed.info/sct/32506021000036107/version/20240131";
            // Clearing every SNOMED CT-AU dataset first keeps the counts below exact, however many
            // runs came before.
            TermManagementBa.RemoveAllCodeSystemDatasets(TestData.TerminologyDb, "SNOMED CT-AU");
            var probe = new TermManagementBa(TestData.TerminologyDb);
            Assert.Equal(version, probe.GetVersionNumber("SNOMED", folder));
            Assert.True(probe.RefSetsExist("SNOMED", folder));

            var ba = Load("SNOMED", folder, "SNOMED CT-AU", "2.16.840.1.113883.6.96");
            // Only the schema's tables remain; Relationships is the one LoadSingleFile below keeps.
            var left = new SqlCeHelper(TestData.TerminologyDb).Fill("SELECT table_name FROM information_schema.tables WHERE table_name NOT LIKE 'tbl%' AND table_name NOT LIKE '%Resolution' AND table_name <> 'Relationships'");
            Assert.Empty(left.Tables[0].Rows);

            var sct = $"code = '{TestData.SnomedConcept}' AND codesystemversion = '{version}' AND codesystemname = ";
            // The one concept appears in 16 reference set rows under SNOMED CT-AU, and the
            // Substance Map row also carries its map target. The AMT refsets in the same release
            // put 7 more rows under the AMT name.
            Assert.Equal(16, Count(sct + "'SNOMED CT-AU' AND referenceSet <> ''"));
            Assert.Equal(1, Count(sct + "'SNOMED CT-AU' AND referenceSet = 'Substance Map (SM)' AND mapTarget = '111'"));
            Assert.Equal(7, Count(sct + "'Australian Medicines Terminology (AMT)'"));
            // A map target is not imported as a concept of its own.
            Assert.Equal(0, Count("code = '111' AND referenceSet = ''"));
            // GetLatestSnomedVersion returns the trailing version segment of the version URI.
            Assert.Equal("20240131", ba.GetLatestSnomedVersion());
            Assert.Contains("SNOMED CT-AU, " + version, TermManagementBa.GetDataSets(TestData.TerminologyDb));

            // LoadSingleFile reads the file named in _relationshipFileName, which is set here by
            // hand.
            ba._relationshipFileName = Directory.GetFiles(folder, "sct2_Relationship*", SearchOption.AllDirectories).Single();
            ba.LoadSingleFile(folder);
            Assert.Equal(1, new SqlCeHelper(TestData.TerminologyDb).Fill("SELECT * FROM Relationships").Tables[0].Rows.Count);

            // RemoveDataSet takes the label that GetDataSets lists, the name and version joined by
            // a comma and a space. It also drops the registered version.
            TermManagementBa.RemoveDataSet(TestData.TerminologyDb, "SNOMED CT-AU, " + version);
            Assert.Equal(0, Count($"codesystemversion = '{version}'"));
            Assert.False(ba.CheckVersionExists("SNOMED CT-AU"));
        }

        [Fact]
        public void AmtImports()
        {
            // A release without the SNOMED files is an AMT-only release, and it is checked under
            // the AMTv3 type.
            var v3 = TestData.Release("AMT", TestData.AmtRefsets, false);
            Assert.True(new TermManagementBa(TestData.TerminologyDb).RefSetsExist("AMTv3", v3));
            Load("AMT", v3, "Australian Medicines Terminology (AMT)", "2.16.840.1.113883.6.96");
            Assert.Equal(7, Count("codesystemversion = 'http://snomed.info/sct/900062011000036108/version/20240131' AND displayName = 'Heart attack'"));

            // The older AMT format uses its own release layout, import type and code system OID.
            var v2 = TestData.Amtv2Release();
            Assert.True(new TermManagementBa(TestData.TerminologyDb).RefSetsExist("AMTv2", v2));
            Load("AMTv2", v2, "Australian Medicines Terminology (AMT) v2", "1.2.36.1.2001.1004.100");
            Assert.Equal(7, Count("codesystem = '1.2.36.1.2001.1004.100' AND codesystemversion = '2.56' AND displayName = 'Paracetamol'"));

            // Removing by code system name leaves no rows of that version.
            TermManagementBa.RemoveAllCodeSystemDatasets(TestData.TerminologyDb, "Australian Medicines Terminology (AMT) v2");
            Assert.Equal(0, Count("codesystemversion = '2.56'"));
        }

        [Fact]
        public void PbsImportAndExport()
        {
            var folder = TestData.PbsRelease();
            var ba = Load("PBS", folder, "Australian PBS Code", "1.2.36.1.2001.1005.22");
            // PBS versions are plain strings rather than SNOMED-style URIs.
            Assert.Equal("20240201", ba._currentVersion);
            Assert.Equal(1, Count("code = '12345K' AND codesystemname = 'Australian PBS Code' AND displayName = 'paracetamol 500 mg tablet'"));
            Assert.Equal(1, Count("code = 'AF' AND codesystem = '1.2.36.1.2001.1005.23'"));
            // The code 1234 in the release is not imported.
            Assert.Equal(0, Count("code = '1234'"));
            Assert.Contains("Australian PBS Manufacturer Code, 20240201", TermManagementBa.GetDataSets(TestData.TerminologyDb));

            // Removing the PBS code dataset also removes the manufacturer code dataset loaded with
            // it.
            TermManagementBa.RemoveDataSet(TestData.TerminologyDb, "Australian PBS Code, 20240201");
            Assert.Equal(0, Count("codesystemversion = '20240201'"));
            Assert.DoesNotContain("Australian PBS Manufacturer Code, 20240201", TermManagementBa.GetDataSets(TestData.TerminologyDb));

            var json = Path.Combine(Path.GetTempPath(), "pbs-code-20240201.json");
            File.Delete(json);
            // The PBSFORONTO type writes a JSON file, named after the code and version, to the
            // temp folder. The file was deleted above, so it must be written again here.
            Assert.True(ba.LoadData("PBSFORONTO", folder));
            Assert.Contains("\"code\":\"12345K\"", File.ReadAllText(json));
            Assert.DoesNotContain("\"1234\"", File.ReadAllText(json));
        }

        [Fact]
        public void MegaMapImportSkipsUnusableValues()
        {
            var ba = new TermManagementBa(TestData.TerminologyDb);
            // A MegaMap load needs no version or file-name steps first.
            Assert.True(ba.LoadData("MEGAMAP", TestData.MegaMapFolder()));
            Assert.Equal(1, Count("codesystemname = 'PBS TO MPP (PTM)' AND code = '12345K' AND mapTarget = '21360011000036101'"));
            // The row with the unusable value is skipped.
            Assert.Equal(0, Count("code = '9999X'"));
            Assert.Equal(1, Count("codesystemname = 'MPX TO WHO ATC (MTW)' AND mapTarget = 'N02BE01'"));

            // A line without its '~' separator fails the load.
            var broken = TestData.MegaMapFolder();
            File.AppendAllText(Path.Combine(broken, "MegaMap_MPP_To_WHO_20240131.txt"), "N02BE01\n");
            // The error reaches the caller as an IndexOutOfRangeException rather than as a false
            // result.
            Assert.ThrowsAny<System.IndexOutOfRangeException>(() => ba.LoadData("MEGAMAP", broken));
        }

        [Fact]
        public void ReleaseFoldersThatDoNotFit()
        {
            var ba = new TermManagementBa(TestData.TerminologyDb);
            var incomplete = TestData.Release("INCOMPLETE", TestData.SnomedRefsets, true);
            // This folder fails the refset check for both the SNOMED and the RF1 types.
            Assert.False(ba.RefSetsExist("SNOMED", incomplete));
            Assert.False(ba.RefSetsExist("RF1", incomplete));
            // An empty folder path finds no files and returns false instead of throwing.
            Assert.False(ba.GetFileNames("SNOMED", ""));
            Assert.False(new TermManagementBa(TestData.TerminologyDb).GetFileNames("AMTv2", TestData.Folder("empty")));
        }

        [Fact]
        public void SqlServerImportFindsTheSameFilesAndNeedsItsServer()
        {
            var folder = TestData.Release("AMT", TestData.AmtRefsets, false);
            // A full AMT release also holds the unit of use quantity and ARTGID refsets.
            var refsets = Path.Combine(folder, "RF2Release", "Snapshot", "Refset");
            TestData.Write(Path.Combine(refsets, "Content", "der2_ccsRefset_UnitOfUseQuantitySnapshot_AU1000036_20240131.txt"), "header\n");
            TestData.Write(Path.Combine(refsets, "Map", "der2_iRefset_ARTGIDSnapshot_AU1000036_20240131.txt"), "header\n");
            // Port 1 with a one-second timeout makes the connection fail quickly, and finding the
            // files needs no connection.
            var drp = new TermManagementDRPBa("Data Source=localhost,1;Connect Timeout=1");
            Assert.Equal("http://snomed.info/sct/900062011000036108/version/20240131", drp.GetVersionNumber("AMT", folder));
            Assert.True(drp.GetFileNames("AMT", folder));
            Assert.True(drp.RefSetsExist("AMTv3", folder));
            // Of these steps, only loading reaches the server, so it is the one that throws
            // SqlException.
            Assert.ThrowsAny<SqlException>(() => drp.LoadData("AMT", folder));
        }
    }
}
