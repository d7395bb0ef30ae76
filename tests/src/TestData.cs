/*
 * Input files the tests make: a template package, CDA documents, CDA package zips, a signing
 * certificate and small terminology releases in the layouts the importers search for.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Ionic.Zip;
using Mono.Security;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Torvirix.CDAValidation.Tests
{
    /// <summary>
    /// The tests share on-disk folders under testdata and one terminology database file, and test
    /// parallelisation is turned off for the assembly so that deleting folders and changing the
    /// current directory cannot race between tests.
    /// </summary>
    public static class TestData
    {
        /// <summary>
        /// The data source path is relative, so it resolves against the current directory that the
        /// static constructor sets.
        /// </summary>
        public static readonly string TerminologyDb = "Data Source = Data\\TerminologyDB.sdf;";

        /// <summary>
        /// This is the one active concept in Release, the target of every refset row there, and the
        /// default value code written into Cda documents.
        /// </summary>
        public const string SnomedConcept = "22298006";

        /// <summary>
        /// Release turns each name into a content refset file der2_Refset_{name}Snapshot, with one
        /// row pointing at SnomedConcept.
        /// </summary>
        public static readonly string[] SnomedRefsets =
        {
            "AdverseReactionAgent", "AdverseReactionType", "ChangeType", "ChangeStatus", "ClinicalFindingFoundation",
            "ProblemDiagnosis", "ProcedureFoundation", "SubstanceFoundation", "BodyStructureFoundation", "Laterality",
            "MedicationForm", "RcpaSpiaRequestingPathologyTerminology", "RouteOfAdministration", "ClinicalManifestation"
        };

        /// <summary>
        /// Amtv2Release writes one der2_cRefset file for each of these seven names.
        /// </summary>
        public static readonly string[] AmtRefsets =
        {
            "ContaineredTradeProductPack", "MedicinalProductPack", "MedicinalProduct", "MedicinalProductUnitOfUse",
            "TradeProductPack", "TradeProduct", "TradeProductUnitOfUse"
        };

        /// <summary>
        /// The static constructor runs before any member is first used, so the relative paths
        /// "testdata" and the database path resolve against the test output folder rather than the
        /// runner's starting directory.
        /// </summary>
        static TestData()
        {
            Directory.SetCurrentDirectory(AppDomain.CurrentDomain.BaseDirectory);
        }

        /// <summary>A new empty folder below the test output.</summary>
        public static string Folder(string name)
        {
            // GetFullPath is taken after the static constructor has set the current directory, so
            // every test folder sits below the output folder.
            var path = Path.Combine(Path.GetFullPath("testdata"), name);
            // An existing folder is removed with its contents, so files from an earlier run or an
            // earlier call with the same name never remain.
            if (Directory.Exists(path))
                Directory.Delete(path, true);
            Directory.CreateDirectory(path);
            return path;
        }

        /// <summary>
        /// Parent folders are created first so that callers can write into nested paths, and the
        /// path is returned so calls such as Cda can return it directly.
        /// </summary>
        public static string Write(string path, string text)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
            return path;
        }

        /// <summary>
        /// A template package whose ccd-1A.sch has one failing assert, one warning report, an
        /// assert that holds, and a union-context assert that fails on the nested observation.
        /// </summary>
        public static string TemplatePackage(string name)
        {
            var root = Folder(name);
            // These folders give the TEMPLATE/VALDN and TEMPLATE/DEFN layout; a validator pointed
            // at the TEMPLATE folder itself does not find this layout.
            Directory.CreateDirectory(Path.Combine(root, "TEMPLATE", "VALDN", "templates"));
            Directory.CreateDirectory(Path.Combine(root, "TEMPLATE", "DEFN"));
            // Run against a Cda document, the title assert holds, the effectiveTime assert fails,
            // the report fires because the id has an extension, and the observation has no code
            // element, which gives two failures plus one warning, three in all.
            Write(Path.Combine(root, "TEMPLATE", "VALDN", "ccd-1A.sch"),
                "<schema xmlns='http://purl.oclc.org/dsdl/schematron'><ns prefix='cda' uri='urn:hl7-org:v3'/>" +
                "<pattern><rule context='cda:ClinicalDocument'>" +
                "<assert test='cda:title'>A title is present</assert>" +
                "<assert test='cda:effectiveTime'>The document has an effectiveTime</assert>" +
                "<report test='cda:id/@extension' flag='WARNING'>Id extension <value-of select='cda:id/@extension'/> is set</report>" +
                "</rule></pattern><pattern><rule context='cda:author | cda:observation'>" +
                "<assert test='cda:code'>An observation has a code</assert>" +
                "</rule></pattern></schema>");
            return root;
        }

        /// <summary>
        /// The code and display name fill the first value element only; the second value keeps a
        /// fixed code with no codeSystemName, so terminology checks always see one value they can
        /// look up and one they cannot.
        /// </summary>
        public static string Cda(string path, string code = SnomedConcept, string displayName = "Heart attack")
        {
            return Write(path,
                "<ClinicalDocument xmlns='urn:hl7-org:v3'>" +
                "<templateId root='1.2.36.1.2001.1001.101.100.1002.136' extension='3.4'/>" +
                "<id root='1.2.36.1.2001.1005.1' extension='42'/>" +
                "<code code='57133-1' codeSystem='2.16.840.1.113883.6.1'/><title>Referral</title>" +
                "<component><structuredBody><component><section><entry><observation>" +
                $"<value code='{code}' codeSystem='2.16.840.1.113883.6.96' codeSystemName='SNOMED CT-AU' displayName='{displayName}'/>" +
                "<value code='999999' codeSystem='2.16.840.1.113883.6.96' displayName='Nothing'/>" +
                "</observation></entry></section></component></structuredBody></component></ClinicalDocument>");
        }

        /// <summary>
        /// The only placeholder is {0} for the certificate text, and the template has no other
        /// braces, so string.Format fills in that element alone.
        /// </summary>
        public const string SignFile =
            "<sp:signedPayload xmlns:sp='http://ns.electronichealth.net.au/xsp/xsd/SignedPayload/2010'>" +
            "<sp:signatures><ds:Signature xmlns:ds='http://www.w3.org/2000/09/xmldsig#'><ds:KeyInfo><ds:X509Data><ds:X509Certificate>{0}</ds:X509Certificate></ds:X509Data></ds:KeyInfo></ds:Signature></sp:signatures>" +
            "<sp:signedPayloadData><ns:eSignature xmlns:ns='http://ns.electronichealth.net.au/cdaPackage/xsd/eSignature/2012'>" +
            "<ns:signingTime>2024-01-31T10:00:00+10:00</ns:signingTime><ns:approver><ns:personId>http://ns.electronichealth.net.au/id/hi/hpii/1.0/8003611234567890</ns:personId>" +
            "<ns:personName><ns:givenName>Jan</ns:givenName><ns:familyName>Citizen</ns:familyName></ns:personName></ns:approver></ns:eSignature></sp:signedPayloadData></sp:signedPayload>";

        /// <summary>A CDA package zip; without a root document when cdaFile is null.</summary>
        public static byte[] Package(string cdaFile, string signXml, params string[] otherEntries)
        {
            using (var zip = new ZipFile())
            using (var stream = new MemoryStream())
            {
                // The root and sign entries sit under IHE_XDM/SUBSET01, which is where
                // GetCdaPackage and the sign-file listing look for them.
                if (cdaFile != null)
                    zip.AddEntry("IHE_XDM/SUBSET01/CDA_ROOT.XML", File.ReadAllBytes(cdaFile));
                if (signXml != null)
                    zip.AddEntry("IHE_XDM/SUBSET01/CDA_SIGN.XML", signXml);
                // Extra entries hold only "<other/>", so any test that treats them as sign files
                // has to supply the real content some other way.
                foreach (var entry in otherEntries)
                    zip.AddEntry(entry, "<other/>");
                // The zip is saved to a memory stream and returned as bytes, so callers choose
                // whether it is ever written to disk.
                zip.Save(stream);
                return stream.ToArray();
            }
        }

        /// <summary>A self-signed certificate for the subject, carrying the certificate policy.</summary>
        public static X509Certificate2 Certificate(string subject, string policyOid)
        {
            // The same key is used as the subject key and as the signing key, which makes the
            // certificate self-signed with issuer equal to subject.
            var rsa = RSA.Create();
            // Version 3 is needed for the certificate to carry extensions; the validity window is
            // one day either side of now, so the certificate is current when the tests run.
            var builder = new Mono.Security.X509.X509CertificateBuilder(3)
            {
                SerialNumber = new byte[] { 1, 2, 3 }, IssuerName = subject, SubjectName = subject, SubjectPublicKey = rsa,
                NotBefore = DateTime.Now.AddDays(-1), NotAfter = DateTime.Now.AddDays(1)
            };
            // Tag 0x30 is an ASN.1 SEQUENCE; the outer one holds a single inner sequence, and Add
            // returns the node it added, so the OID lands inside that inner sequence.
            var policy = new ASN1(0x30);
            policy.Add(new ASN1(0x30)).Add(ASN1Convert.FromOid(policyOid));
            var extension = new ASN1(0x30);
            extension.Add(ASN1Convert.FromOid("2.5.29.32"));
            extension.Add(new ASN1(0x04, policy.GetBytes()));
            builder.Extensions.Add(new Mono.Security.X509.X509Extension(extension));
            // Sign returns the DER bytes of the certificate, which X509Certificate2 then loads.
            return new X509Certificate2(builder.Sign(rsa));
        }

        private static void Rows(string path, params string[] rows)
        {
            // Every file gets a placeholder first line before its data rows, and a newline after
            // the last row.
            Write(path, string.Join("\n", new[] { "header" }.Concat(rows)) + "\n");
        }

        private static string Row(params object[] fields)
        {
            return string.Join("\t", fields);
        }

        /// <summary>
        /// An RF2 release folder ending in its version date, with one active concept, its preferred
        /// term, and one row for each refset named (content refsets, and the substance map).
        /// </summary>
        public static string Release(string name, string[] refsets, bool substanceMap)
        {
            // The folder name ends in an underscore and the same version date that the file names
            // below carry.
            var root = Folder(name + "_20240131");
            var snapshot = Path.Combine(root, "RF2Release", "Snapshot");
            // Refset/Map is created up front even without a substance map; other subfolders are
            // made by Write as their files are added.
            Directory.CreateDirectory(Path.Combine(snapshot, "Refset", "Map"));
            // The third field is the active flag: SnomedConcept is active and "111" is inactive,
            // so lookups can tell the two apart.
            Rows(Path.Combine(snapshot, "Terminology", "sct2_Concept_Snapshot_AU1000036_20240131.txt"),
                Row(SnomedConcept, "20240131", 1, 1, 2), Row("111", "20240131", 0, 1, 2));
            // Each concept gets one description; d1 carries the term "Heart attack", which is also
            // Cda's default display name.
            Rows(Path.Combine(snapshot, "Terminology", "sct2_Description_Snapshot-en-AU_AU1000036_20240131.txt"),
                Row("d1", "20240131", 1, 1, SnomedConcept, "en", "900000000000013009", "Heart attack", "900000000000448009"),
                Row("d2", "20240131", 1, 1, "111", "en", "900000000000013009", "Inactive", "900000000000448009"));
            // The language rows reference descriptions d1 and d2 by their ids in the sixth field,
            // which makes them the preferred terms.
            Rows(Path.Combine(snapshot, "Refset", "Language", "der2_cRefset_LanguageSnapshot-en-AU_AU1000036_20240131.txt"),
                Row("l1", "20240131", 1, 1, "32570271000036106", "d1", "900000000000548007"),
                Row("l2", "20240131", 1, 1, "32570271000036106", "d2", "900000000000548007"));
            foreach (var refset in refsets)
                Rows(Path.Combine(snapshot, "Refset", "Content", $"der2_Refset_{refset}Snapshot_AU1000036_20240131.txt"),
                    Row("r1", "20240131", 1, 1, "1", SnomedConcept));
            // The substance map files each link SnomedConcept to the inactive concept "111" in one
            // row.
            if (substanceMap)
            {
                Rows(Path.Combine(snapshot, "Refset", "Content", "der2_cRefset_AssociationReferenceSnapshot_AU1000036_20240131.txt"),
                    Row("a1", "20240131", 1, 1, "1", SnomedConcept, "111"));
                Rows(Path.Combine(snapshot, "Refset", "Map", "der2_sRefset_SubstanceToSnomedCtauMappingSnapshot_AU1000036_20240131.txt"),
                    Row("m1", "20240131", 1, 1, "1", SnomedConcept, "111", "1"));
                Rows(Path.Combine(snapshot, "Terminology", "sct2_Relationship_Snapshot_AU1000036_20240131.txt"),
                    Row("rel1", "20240131", 1, 1, SnomedConcept, "111", 0, "116680003", "900000000000011006", "900000000000451002"));
            }
            return root;
        }

        /// <summary>An AMT v2 release: UUID concept and description files and seven refsets.</summary>
        public static string Amtv2Release()
        {
            var root = Folder("AMT_v2.56");
            // One concept c1, its one description, and rows in every refset that reference c1,
            // together give the smallest release the AMT import reads.
            Rows(Path.Combine(root, "Uuid_sct_concepts_au.gov.nehta.amt.v2.56.txt"), Row("c1", 0, "Paracetamol (AMT MP)", "", "", 0, "u1", "20240131", 1));
            Rows(Path.Combine(root, "Uuid_sct_descriptions_au.gov.nehta.amt.v2.56.txt"),
                Row("d1", 0, "c1", "Paracetamol", 0, 1, 1, "en", "20240131", 1, "du1", "u1", 1, 1));
            foreach (var refset in AmtRefsets)
                Rows(Path.Combine(root, $"der2_cRefset_{refset}Snapshot_v2.56.txt"), Row("r1", "20240131", 1, 1, "1", "c1", "c1"));
            return root;
        }

        /// <summary>A PBS XML schedule with one manufacturer and one prescribing rule.</summary>
        public static string PbsRelease()
        {
            var root = Folder("PBS_2024-02-01");
            // The schedule has one organisation and two prescribing rules, one with a full
            // "12345K" code and one with a shorter "1234" code.
            Write(Path.Combine(root, "pbs-schedule.xml"),
                "<root xmlns='http://schema.pbs.gov.au/'><organisations-list><organisation><code>AF</code><title>Alpha Pharma</title></organisation></organisations-list>" +
                "<schedule><program><prescribing-rule><code>12345K</code><preferred-term>paracetamol 500 mg tablet</preferred-term><effective/></prescribing-rule>" +
                "<prescribing-rule><code>1234</code><preferred-term>short</preferred-term><effective/></prescribing-rule></program></schedule></root>");
            return root;
        }

        public static string MegaMapFolder()
        {
            var root = Folder("MegaMap");
            // Fields are separated by "~"; the first line's PBS code matches the PBS release, and
            // the second line's value holds a "|", unlike the first line's numeric value.
            Write(Path.Combine(root, "MegaMap_PBS_To_MPP_20240131.txt"), "12345K~21360011000036101\n9999X~bad|value\n");
            // This file's first field repeats the identifier from the PBS-to-MPP line, so the two
            // files chain from a PBS code to a WHO code.
            Write(Path.Combine(root, "MegaMap_MPP_To_WHO_20240131.txt"), "21360011000036101~N02BE01\n");
            return root;
        }
    }
}
