/*
 * Reads signature files from a CDA package and summarises them. GetSignFileSummary takes the
 * signer's id, name and signing time from the eSignature element and the certificate from the XML
 * Signature element. It fills a SignFileSummary with subject, alternative name, policies, validity
 * dates and whether a national health PKI policy OID is present. GetOtherSignFilesList and
 * GetOtherSignFiles name the archive entries whose extracted copies in the working directory are
 * signedPayload documents. The policy helpers test a certificate for one OID at a time, and
 * GetPolicyInformation maps policy text back to a description.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using Ionic.Zip;
using Torvirix.CDAValidation.Entity;

namespace Torvirix.CDAValidation.ValidationLibrary
{
    public class SignFileUtils
    {
        /// <summary>
        /// Namespace URIs used to find elements by name: eSig for the signer details, and dsig for
        /// the W3C XML Signature element that holds the certificate.
        /// </summary>
        private const string eSig = "http://ns.electronichealth.net.au/cdaPackage/xsd/eSignature/2012";
        private const string dsig = "http://www.w3.org/2000/09/xmldsig#";
        private const string payload = "http://ns.electronichealth.net.au/xsp/xsd/SignedPayload/2010";

        /// <summary>
        /// Standard X.509 extension OIDs for subject alternative name and certificate policies,
        /// compared with each extension's Oid.Value.
        /// </summary>
        private const string SAN_OID = "2.5.29.17";
        private const string POLICIES_OID = "2.5.29.32";

        public const string Nash_Policy_OID_10_1 = "1.2.36.174030967.1.10.1.1"; // Policy for NASH PKI certificate for healthcare provider organisation
        public const string Nash_Policy_OID_10_2 = "1.2.36.174030967.1.10.1.2"; // Policy for NASH PKI certificate for healthcare provider organisation
        public const string Nash_Policy_OID_11_1 = "1.2.36.174030967.1.11.1.1"; // Policy for NASH PKI certificate for healthcare provider individual
        public const string Nash_Policy_OID_12_1 = "1.2.36.174030967.1.12.1.1"; // Policy for NASH PKI certificate for supporting organisation
        public const string Nash_Policy_OID_20_1 = "1.2.36.174030967.1.20.1.1"; // Policy for NASH PKI certificate for healthcare provider organisation
        public const string Nash_Policy_OID_22_1 = "1.2.36.174030967.1.22.1.1"; // Policy for NASH PKI certificate for supporting organisation

        /// <summary>
        /// Null input returns an empty summary whose CertificatePolicies is an empty list. Only the
        /// first eSignature and the first Signature element are read, each part is filled
        /// independently, and an absent part leaves its fields at their defaults.
        /// </summary>
        public static SignFileSummary GetSignFileSummary(XmlDocument signFileXml)
        {
            if (signFileXml == null)
            {
                return new SignFileSummary();
            }

            var summary = new SignFileSummary();

            var eSignatureNode = (XmlElement)signFileXml.GetElementsByTagName("eSignature", eSig)[0];
            if (eSignatureNode != null)
            {
                var signingTime = first(eSignatureNode.GetElementsByTagName("signingTime", eSig));
                var approverId = first(eSignatureNode.GetElementsByTagName("personId", eSig));

                // Get Name
                var personNameElement = (XmlElement)eSignatureNode.GetElementsByTagName("personName", eSig)[0];
                var approverName = "";
                if (personNameElement != null)
                {
                    var nameTitle = first(personNameElement.GetElementsByTagName("nameTitle", eSig));
                    var givenName = first(personNameElement.GetElementsByTagName("givenName", eSig));
                    var familyName = first(personNameElement.GetElementsByTagName("familyName", eSig));
                    // Missing parts come back from first as empty strings, and Trim removes only
                    // the outer spaces. With no title, given name Given and family name Family,
                    // the text " Given Family" becomes "Given Family". With a title and family
                    // name but no given name, a double space stays inside.
                    approverName = (nameTitle + " " + givenName + " " + familyName).Trim();
                }

                // When the text does not parse, signTime stays DateTime.MinValue, while
                // SignTimeText keeps the raw text either way.
                DateTime.TryParse(signingTime, out var signTime);

                summary.SignTime = signTime;
                summary.ApproverPersonId = approverId;
                summary.ApproverPersonName = approverName;
                summary.SignTimeText = signingTime;
            }

            var signatureNode = (XmlElement)signFileXml.GetElementsByTagName("Signature", dsig)[0];
            if (signatureNode != null)
            {
                // Any exception here is swallowed, so the summary keeps whatever was set before
                // it. A missing X509Certificate element gives an empty string and then an empty
                // byte array, which the constructor rejects, so no certificate field is set.
                try
                {
                    var x509base64 = first(signatureNode.GetElementsByTagName("X509Certificate", dsig));
                    var x509Certificate = new X509Certificate2(Encoding.ASCII.GetBytes(x509base64));
                    summary.Subject = x509Certificate.Subject;
                    summary.Certificate = x509Certificate;

                    var subjectAltNameExtensions = GetExt(x509Certificate, SAN_OID);
                    if (subjectAltNameExtensions != null)
                        foreach (var ext in subjectAltNameExtensions)
                        {
                            // Format(false) renders the extension on one line, and a newline is
                            // appended. Each matching extension replaces the previous value.
                            summary.SubjectAlternativeName = ext.Format(false) + "\n";
                        }

                    var policyExtensions = GetExt(x509Certificate, POLICIES_OID);
                    if (policyExtensions != null)
                    {
                        IList<string> policies = new List<string>();
                        foreach (var ext in policyExtensions)
                        {
                            // Format(true) gives the multi-line text of each policies extension,
                            // which GetPolicyInformation later searches for the known OIDs.
                            var policy = ext.Format(true);
                            policies.Add(policy);
                        }

                        summary.CertificatePolicies = policies;
                    }

                    // Both dates come back as local-time strings and are parsed again. A failed
                    // parse leaves DateTime.MinValue.
                    var validFromString = x509Certificate.GetEffectiveDateString();
                    var validToString = x509Certificate.GetExpirationDateString();

                    DateTime.TryParse(validFromString, out var validFrom);

                    summary.ValidFrom = validFrom;
                    summary.IsNashCert = IsNashCertificate(x509Certificate);

                    DateTime.TryParse(validToString, out var validTo);
                    summary.ValidTo = validTo;
                }
                catch (Exception)
                {
                }
            }

            return summary;
        }


        /// <summary>
        /// Lazily filters the certificate's extensions to those whose OID equals needed. The result
        /// is never null but may be empty.
        /// </summary>
        private static IEnumerable<X509Extension> GetExt(X509Certificate2 cert, string needed)
        {
            return (from X509Extension ext in cert.Extensions where ext.Oid.Value == needed select ext);
        }

        /// <summary>
        /// Returns the inner text of the first node, or an empty string for a null or empty list,
        /// so callers never get null.
        /// </summary>
        private static string first(XmlNodeList list)
        {
            if (list == null)
                return "";
            var node = list[0];
            if (node == null)
                return "";
            return node.InnerText;
        }

        /// <summary>
        /// Joins the names from GetOtherSignFilesList, each followed by " \n", skipping the name
        /// that is exactly CDA_SIGN.XML. The comparison is case-sensitive and uses the full entry
        /// name, so that file inside a folder or in other casing stays in. No entries give an empty
        /// string.
        /// </summary>
        public static string GetOtherSignFiles(ValidationContext ctx)
        {
            var filenames = from name in GetOtherSignFilesList(ctx) where name != "CDA_SIGN.XML" select name;
            var s = "";
            foreach (var filename in filenames)
            {
                s += filename + " \n";
            }

            return s;
        }

        /// <summary>
        /// An empty InputZipFileName returns an empty list without opening anything. Each entry is
        /// judged by the file of the same base name in WorkingDirectory, so the archive must
        /// already be extracted there. The returned names are the entry names as stored, folder
        /// part included.
        /// </summary>
        public static IList<string> GetOtherSignFilesList(ValidationContext ctx)
        {
            var zipFileToExtract = ctx.InputZipFileName;
            if (zipFileToExtract != "")
            {
                IEnumerable<ZipEntry> otherSignFiles;

                using (var zip = ZipFile.Read(zipFileToExtract))
                {
                    otherSignFiles = from ZipEntry ze in zip.Entries
                                      where IsSignFileEntry(ctx.WorkingDirectory + "\\" + Path.GetFileName(ze.FileName))
                                      select ze;
                }

                var list = (from ZipEntry ze in otherSignFiles select ze.FileName).ToList();

                return list;
            }

            return new List<string>();
        }

        /// <summary>
        /// True only for a file with an .xml extension in any case that loads as XML and whose root
        /// local name is exactly signedPayload. The namespace is not checked, and a missing or
        /// malformed file gives false.
        /// </summary>
        private static bool IsSignFileEntry(string filename)
        {
            if (!filename.ToLower().EndsWith(".xml"))
                return false;
            try
            {
                var doc = new XmlDocument();
                doc.Load(filename);
                if (doc.DocumentElement == null)
                    return false;
                return doc.DocumentElement.LocalName == "signedPayload";
            }
            catch
            {
            }
            return false;
        }

        /// <summary>
        /// Splits the subject name on dots. When there are more than two pieces, it returns the
        /// first run in the second piece of 800362 or 800363 followed by ten digits. For example,
        /// A.8003621234567890.B gives three pieces and returns 8003621234567890. Two or fewer
        /// pieces, or no match, return null.
        /// </summary>
        public static string GetHpioFromCertificate(X509Certificate2 certificate)
        {
            var split = certificate.SubjectName.Name.Split('.');
            if (split != null)
            {
                if (split.Length > 2)
                {
                    var match = Regex.Match(split[1], @"((?:800362|800363)\d{10})");
                    if (!match.Success)
                    {
                        return null;
                    }
                    return match.Groups[1].Value;
                }
            }
            return null;
        }

        /// <summary>
        /// Gives the same result as CheckCertificateHasNashPolicies and feeds IsNashCert in
        /// GetSignFileSummary.
        /// </summary>
        public static bool IsNashCertificate(X509Certificate2 certificate)
        {
            if (CheckCertificateHasNashPolicies(certificate))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// The same as CheckCertificateHasNashPolicies but without Policy11.
        /// </summary>
        public static bool CheckCertificateHasNashOrgPolicies(X509Certificate2 certificate)
        {
            return Policy10(certificate) || Policy12(certificate)
                || Policy20(certificate) || Policy22(certificate);
        }

        public static bool CheckCertificateHasNashPolicies(X509Certificate2 certificate)
        {
            return Policy10(certificate) || Policy12(certificate) || Policy11(certificate)
                || Policy20(certificate) || Policy22(certificate);
        }

        /// <summary>
        /// Policy10 accepts either of its two OIDs, and each of the other Policy helpers tests a
        /// single OID.
        /// </summary>
        private static bool Policy10(X509Certificate2 certificate)
        {
            return CheckCertificateHasPolicy(certificate, Nash_Policy_OID_10_1) || CheckCertificateHasPolicy(certificate, Nash_Policy_OID_10_2);
        }

        private static bool Policy11(X509Certificate2 certificate)
        {
            return CheckCertificateHasPolicy(certificate, Nash_Policy_OID_11_1);
        }

        private static bool Policy12(X509Certificate2 certificate)
        {
            return CheckCertificateHasPolicy(certificate, Nash_Policy_OID_12_1);
        }

        private static bool Policy20(X509Certificate2 certificate)
        {
            return CheckCertificateHasPolicy(certificate, Nash_Policy_OID_20_1);
        }

        private static bool Policy22(X509Certificate2 certificate)
        {
            return CheckCertificateHasPolicy(certificate, Nash_Policy_OID_22_1);
        }

        /// <summary>
        /// Wraps the single certificate in a collection and searches it by policy OID with
        /// validOnly false, so expiry and chain are not checked. The count is 1 when the
        /// certificate carries the policy and 0 otherwise.
        /// </summary>
        public static bool CheckCertificateHasPolicy(X509Certificate2 certificate, string policyOid)
        {
            var collection = new X509Certificate2Collection(certificate);
            return collection.Find(X509FindType.FindByCertificatePolicy, policyOid, false).Count == 1;
        }

        /// <summary>
        /// Returns the description for the first policy text in list order that contains a known
        /// OID, trying the OIDs below in order within each text. Matching is by substring, and an
        /// empty list gives "Policy not recognised".
        /// </summary>
        public static string GetPolicyInformation(IList<string> certificatePolicies)
        {
            foreach (var policy in certificatePolicies)
            {
                if (policy.Contains(Nash_Policy_OID_10_1) || policy.Contains(Nash_Policy_OID_10_2))
                {
                    return "Policy for NASH PKI certificate for healthcare provider organisation";
                }
                if (policy.Contains(Nash_Policy_OID_11_1))
                {
                    return "Policy for NASH PKI certificate for a healthcare provider individual";
                }
                if (policy.Contains(Nash_Policy_OID_12_1))
                {
                    return "Policy for NASH PKI certificate for supporting organisation";
                }
                if (policy.Contains(Nash_Policy_OID_20_1))
                {
                    return "Policy for NASH PKI certificate for healthcare provider organisation";
                }
                if (policy.Contains(Nash_Policy_OID_22_1))
                {
                    return "Policy for NASH PKI certificate for supporting organisation";
                }
            }
            return "Policy not recognised";
        }
    }
}
