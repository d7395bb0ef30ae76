/*
 * CDA packages and their signature files, certificate checks, and the ValidatorHelper lookups the
 * validators rest on.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using System.Xml;
using Torvirix.CDAValidation.Entity;
using Torvirix.CDAValidation.ValidationLibrary;
using Xunit;

namespace Torvirix.CDAValidation.Tests
{
    /// <summary>
    /// Each test builds its inputs through TestData in a folder of its own name, because
    /// TestData.Folder deletes and recreates a folder on every call and a shared name would wipe
    /// another test's files.
    /// </summary>
    public class PackageTests
    {
        // Mono names a subject in the reverse of the order it is built from.
        private const string Organisation = "C=AU, O=Clinic, CN=general.8003621234567890.id.electronichealth.net.au";

        [Fact]
        public void SignedPackageIsReadAndSummarised()
        {
            var folder = TestData.Folder("package");
            // The certificate is self-signed for the organisation subject and carries exactly one
            // policy OID, which is why the summary below expects a single certificate policy.
            var certificate = TestData.Certificate(Organisation, SignFileUtils.Nash_Policy_OID_10_1);
            // The raw DER bytes go into the X509Certificate element as bare base64 with no PEM
            // armour, which is enough for GetCdaPackage to load the package.
            var signXml = string.Format(TestData.SignFile, Convert.ToBase64String(certificate.RawData));
            // The zip holds CDA_ROOT.XML, CDA_SIGN.XML and an extra OTHER_SIGN.XML entry whose
            // content inside the zip is only "<other/>", not a signedPayload.
            var zip = TestData.Package(TestData.Cda(Path.Combine(folder, "cda.xml")), signXml, "IHE_XDM/SUBSET01/OTHER_SIGN.XML");

            // GetCdaPackage takes the zip bytes plus a display name; the root document comes back
            // as raw bytes, so it is decoded as UTF-8 before the title is looked for.
            var package = ValidatorHelper.GetCdaPackage(zip, "package.zip");
            Assert.NotNull(package.SignatureDocument);
            Assert.Contains("Referral", System.Text.Encoding.UTF8.GetString(package.RootDocument));

            // Mono reads certificate text only with its PEM armour, which Windows reads as well.
            var signDoc = new XmlDocument();
            signDoc.LoadXml(string.Format(TestData.SignFile, "-----BEGIN CERTIFICATE-----\n" +
                Convert.ToBase64String(certificate.RawData) + "\n-----END CERTIFICATE-----"));
            var summary = SignFileUtils.GetSignFileSummary(signDoc);
            Assert.Equal("Jan Citizen", summary.ApproverPersonName);
            // The approver identifier is the last path segment of the personId URI, so EndsWith
            // passes whether the summary keeps the URI prefix or strips it.
            Assert.EndsWith("8003611234567890", summary.ApproverPersonId);
            // The signing time is 10:00 at a +10:00 offset, which is midnight UTC on the same day;
            // comparing the UTC date keeps the check independent of the machine's time zone.
            Assert.Equal(new DateTime(2024, 1, 31), summary.SignTime.ToUniversalTime().Date);
            // Contains is used because the subject order differs between Mono and Windows, as
            // noted on the Organisation constant.
            Assert.Contains("general.8003621234567890", summary.Subject);
            // Matching thumbprints show that the summary's certificate holds the same bytes that
            // were placed in the sign file.
            Assert.Equal(certificate.Thumbprint, summary.Certificate.Thumbprint);
            Assert.Single(summary.CertificatePolicies);

            // Extracted entries count as sign files when their copy in the working folder is a signedPayload.
            var zipFile = Path.Combine(folder, "package.zip");
            // The zip must exist on disk at the path given as InputZipFileName for the sign-file
            // listing to read its entries.
            File.WriteAllBytes(zipFile, zip);
            File.WriteAllText(Path.Combine(folder, "CDA_SIGN.XML"), signXml);
            File.WriteAllText(Path.Combine(folder, "OTHER_SIGN.XML"), signXml);
            var context = new ValidationContext(folder) { InputZipFileName = zipFile, WorkingDirectory = folder };
            // The sign files are listed with the zip's IHE_XDM/SUBSET01 prefix even though their
            // copies sit directly in the working folder, and the root document is not listed.
            Assert.Equal(new[] { "IHE_XDM/SUBSET01/CDA_SIGN.XML", "IHE_XDM/SUBSET01/OTHER_SIGN.XML" }, SignFileUtils.GetOtherSignFilesList(context));
            // Each name is followed by a space and a newline, the last one included, so the string
            // ends in " \n".
            Assert.Equal("IHE_XDM/SUBSET01/CDA_SIGN.XML \nIHE_XDM/SUBSET01/OTHER_SIGN.XML \n", SignFileUtils.GetOtherSignFiles(context));
        }

        [Fact]
        public void PackagesWithoutSignatureOrRootDocument()
        {
            var folder = TestData.Folder("unsigned");
            // Passing null for the sign XML leaves out CDA_SIGN.XML, so the package has only its
            // root document.
            var unsigned = ValidatorHelper.GetCdaPackage(TestData.Package(TestData.Cda(Path.Combine(folder, "cda.xml")), null), "unsigned.zip");
            Assert.Null(unsigned.SignatureDocument);
            Assert.NotNull(unsigned.RootDocument);

            // A zip with no entries at all has no root document, and GetCdaPackage throws rather
            // than returning a package with a null root.
            Assert.Throws<ValidatorHelperCdaRootMissingException>(() => ValidatorHelper.GetCdaPackage(TestData.Package(null, null), "empty.zip"));
            // A null sign document still gives a summary whose policy list is empty rather than
            // null.
            Assert.Empty(SignFileUtils.GetSignFileSummary(null).CertificatePolicies);
        }

        [Fact]
        public void CertificatesAreClassifiedByName()
        {
            var organisation = TestData.Certificate(Organisation, SignFileUtils.Nash_Policy_OID_22_1);
            Assert.True(ValidatorHelper.IsHealthcareServiceProviderOrganizationCertificate(organisation));
            // The HPI-O is the number between "general." and the following dot in the CN, and both
            // helpers are expected to return the same value.
            Assert.Equal("8003621234567890", ValidatorHelper.GetHpioFromHealthcareServiceProviderOrganizationCertificate(organisation));
            Assert.Equal("8003621234567890", SignFileUtils.GetHpioFromCertificate(organisation));

            // This subject has DC components and an O but no CN, so it matches the
            // contracted-provider pattern and not the healthcare-provider one.
            var contracted = TestData.Certificate("DC=AU, DC=NET, DC=ELECTRONICHEALTH, O=Eclipse Test", SignFileUtils.Nash_Policy_OID_12_1);
            Assert.True(ValidatorHelper.IsContractedServiceProviderOrganizationCertificate(contracted));
            Assert.False(ValidatorHelper.IsHealthcareServiceProviderOrganizationCertificate(contracted));
            // With no CN holding a number there is no HPI-O to extract, and null is returned.
            Assert.Null(SignFileUtils.GetHpioFromCertificate(contracted));

            // Windows writes a policies extension as text naming its OIDs; Mono writes hex bytes.
            Assert.Equal("Policy for NASH PKI certificate for supporting organisation",
                SignFileUtils.GetPolicyInformation(new List<string> { "other", "[1]Policy Identifier=" + SignFileUtils.Nash_Policy_OID_22_1 }));
            // An empty list of policy texts falls through to the "Policy not recognised" text
            // rather than throwing.
            Assert.Equal("Policy not recognised", SignFileUtils.GetPolicyInformation(new List<string>()));
        }

        [Fact]
        public void MediaTypesMapToFileExtensions()
        {
            // With the flag true the lookup gives a narrower set that keeps Pdf but drops Docx,
            // while false gives the wider set.
            Assert.Contains(MediaTypeSubCode.Pdf, ValidatorHelper.MediaTypeToFileExtension("application", true));
            Assert.Contains(MediaTypeSubCode.Docx, ValidatorHelper.MediaTypeToFileExtension("application", false));
            Assert.DoesNotContain(MediaTypeSubCode.Docx, ValidatorHelper.MediaTypeToFileExtension("application", true));
            // For an unknown major type, false returns an empty result and true throws, so callers
            // choose whether an unmapped type is an error.
            Assert.Empty(ValidatorHelper.MediaTypeToFileExtension("model", false));
            Assert.Throws<ValidatorHelperMediaTypeException>(() => ValidatorHelper.MediaTypeToFileExtension("model", true));
        }

        [Fact]
        public void DocumentIdentifiersAndFileNames()
        {
            // The file name ends in "_1B", which GetConformanceLevel reads for this document
            // below.
            var cda = TestData.Cda(Path.Combine(TestData.Folder("identifiers"), "Referral_1B.xml"));
            Assert.Equal("1.2.36.1.2001.1001.101.100.1002.136", ValidatorHelper.GetTemplateId(cda));
            Assert.Equal("1.2.36.1.2001.1005.1", ValidatorHelper.GetRootId(cda));
            Assert.Equal("42", ValidatorHelper.GetExtId(cda));
            Assert.Equal("57133-1", ValidatorHelper.GetDocTypeCode(cda));
            // The conformance level is the two characters after the last "_" or "-" of the file
            // name, and "??" when the name has none.
            Assert.Equal("1B", ValidatorHelper.GetConformanceLevel(cda));
            Assert.Equal("3A", ValidatorHelper.GetConformanceLevel("case-3A.zip"));
            Assert.Equal("??", ValidatorHelper.GetConformanceLevel("case.zip"));
            var referral = new CDAMessageType { MessageType = "Referral", TemplateId = "1.2.36.1.2001.1001.101.100.1002.136" };
            // GetProduct matches the document's templateId root against each message type's
            // TemplateId, so the "1.2.3" entry is skipped and the same instance is returned.
            Assert.Same(referral, ValidatorHelper.GetProduct(cda, new List<CDAMessageType> { new CDAMessageType { TemplateId = "1.2.3" }, referral }));
            // A second templateId with only an extension and no root is inserted before the id
            // element to show that it does not stop the match.
            File.WriteAllText(cda, File.ReadAllText(cda).Replace("<id ", "<templateId extension='1.0'/><id "));
            Assert.Same(referral, ValidatorHelper.GetProduct(cda, new List<CDAMessageType> { referral }));
            // The input's file name is kept whole, ".xml" is appended, and the result is placed in
            // the work folder; the input's own folder is dropped.
            Assert.Equal("c:\\work\\in.zip.xml", ValidatorHelper.MakeXmlFileName("d:\\cases\\in.zip", "c:\\work"));

            var doc = new XmlDocument();
            doc.Load(cda);
            // The ext prefix is declared on the root element so that ParseCdaDocNamespaces picks
            // it up from the document itself.
            doc.DocumentElement.SetAttribute("xmlns:ext", ValidationContext.CdaExtensionNamespace);
            Assert.Equal(ValidationContext.CdaExtensionNamespace, ValidatorHelper.ParseCdaDocNamespaces(doc).LookupNamespace("ext"));
            Assert.Contains("<NameIdentifierPair", ValidatorHelper.Serialize(new NameIdentifierPair()));
        }

        [Fact]
        public void XPathValueChecks()
        {
            // With exact comparison set to true, case, repeated spaces and a trailing full stop
            // are still ignored.
            Assert.True(ValidatorHelper.ValidateString("Jan  Citizen.", "jan citizen", true, null));
            // With false, the expected text only has to occur inside the actual value.
            Assert.True(ValidatorHelper.ValidateString("Dr Jan Citizen", "Citizen", false, null));
            Assert.True(ValidatorHelper.ValidateString("anything", "*", true, null));
            // "*" accepts any value but still fails when there is none.
            Assert.False(ValidatorHelper.ValidateString(null, "*", true, null));

            var address = XElement.Parse("<addr xmlns='urn:hl7-org:v3' use='H'><city>Sydney</city><streetAddressLine>1 Main St</streetAddressLine><postalCode>2000</postalCode></addr>");
            var node = new XPathNode();
            // The expected text starts with the use attribute in "(@use|value)" form, followed by
            // street, city and postal code.
            Assert.True(ValidatorHelper.ValidateAddress(address, "(@use|H) 1 Main St, Sydney 2000", node));
            // The comparison string drops the spaces and commas between parts and orders them as
            // street, city, postal code, not in the element order of the address, where city comes
            // first.
            Assert.Equal("(@use|H)1 Main StSydney2000", node.ComparisonStrings.Single());
            // Without the "(@use|H)" prefix the same address does not match, so the use attribute
            // is part of the comparison.
            Assert.False(ValidatorHelper.ValidateAddress(address, "1 Main St Sydney 2000", node));

            Assert.True(ValidatorHelper.ValidateDate("20240131", "20240131"));
            Assert.False(ValidatorHelper.ValidateDate("20240131", "20240201"));
            Assert.True(ValidatorHelper.ValidateDate("20240131", "*"));
            Assert.True(ValidatorHelper.ValidateDateTime("20240131100000+1000", "*"));
            // The one-argument overloads check format only, and a dashed date is rejected.
            Assert.False(ValidatorHelper.ValidateDate("2024-01-31"));
            Assert.True(ValidatorHelper.ValidateDateTime("20240131100000+1000"));
            // A range is written as "start - end" with spaces around the hyphen, and a date within
            // it passes.
            Assert.True(ValidatorHelper.ValidateDateRange("20240115", "20240101 - 20240131"));
            Assert.False(ValidatorHelper.ValidateDateRange("20240201", "20240101 - 20240131"));
            // This range is written without spaces and has its start after its end, and it fails
            // the format check.
            Assert.False(ValidatorHelper.ValidateDateRange("20240131-20240101"));
        }
    }
}
