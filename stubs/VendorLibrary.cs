/*
 * STAND-IN for the vendor CDA package library, which no package registry serves: reading a CDA
 * package zip (through DotNetZip), its ValidationException, and the XDS metadata helper's UUID to
 * OID conversion. Only the members the project calls, plus the extracted parts a package holds.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Security.Cryptography.X509Certificates;
using System.Xml;
using Ionic.Zip;
using Torvirix.VendorLibrary.Common;

namespace Torvirix.VendorLibrary.Common
{
    public class ValidationException : Exception
    {
        public ValidationException(params string[] messages) : base(string.Join("; ", messages))
        {
            Messages = messages.ToList();
        }

        public IList<string> Messages { get; }

        public string GetMessagesString()
        {
            return string.Join(Environment.NewLine, Messages);
        }
    }
}

namespace Torvirix.VendorLibrary.MHR.Common
{
    /// <summary>
    /// The project imports this namespace but calls nothing in it; a namespace needs a type to exist.
    /// </summary>
    internal static class NamespaceHolder
    {
    }
}

namespace Torvirix.VendorLibrary.PCEHR
{
    public class XdsMetadataHelper
    {
        public enum IdType { Oid, Uuid }

        /// <summary>
        /// A UUID becomes its OID in the 2.25 arc (2.25 followed by the UUID's 128 bits as one
        /// decimal number); an OID is returned as it is. Anything else comes back unchanged with
        /// a null type.
        /// </summary>
        public static string UuidToOid(string id, out IdType? idType)
        {
            var text = (id ?? "").Trim();
            if (text.StartsWith("urn:uuid:", StringComparison.OrdinalIgnoreCase))
                text = text.Substring(9);
            if (Guid.TryParseExact(text, "D", out var guid))
            {
                idType = IdType.Uuid;
                return "2.25." + BigInteger.Parse("0" + guid.ToString("N"), System.Globalization.NumberStyles.HexNumber);
            }
            idType = System.Text.RegularExpressions.Regex.IsMatch(text, @"^[0-2](\.(0|[1-9]\d*))+$") ? IdType.Oid : (IdType?)null;
            return id;
        }
    }
}

namespace Torvirix.VendorLibrary.CDAPackage
{
    public class CDAPackage
    {
        public byte[] RootDocument { get; set; }
        public byte[] SignatureDocument { get; set; }
        public IDictionary<string, byte[]> Attachments { get; } = new Dictionary<string, byte[]>();
    }

    public static class CDAPackageUtility
    {
        private const string RootName = "CDA_ROOT.XML";
        private const string SignName = "CDA_SIGN.XML";

        public static CDAPackage Extract(string path, Action<X509Certificate2> verifyCertificate)
        {
            return Extract(File.ReadAllBytes(path), verifyCertificate);
        }

        /// <summary>
        /// Hands each certificate of the signature file to verifyCertificate; a package without a
        /// signature cannot be verified and throws ValidationException.
        /// </summary>
        public static CDAPackage Extract(byte[] zipFileBytes, Action<X509Certificate2> verifyCertificate)
        {
            var package = ExtractAndIgnoreSignatureVerification(zipFileBytes);
            if (package.SignatureDocument == null)
                throw new ValidationException("The package has no " + SignName + " signature document.");
            var sign = new XmlDocument();
            using (var stream = new MemoryStream(package.SignatureDocument))
                sign.Load(stream);
            var certificates = sign.GetElementsByTagName("X509Certificate", "http://www.w3.org/2000/09/xmldsig#");
            if (certificates.Count == 0)
                throw new ValidationException("The signature document holds no signing certificate.");
            foreach (XmlNode certificate in certificates)
                verifyCertificate(new X509Certificate2(Convert.FromBase64String(certificate.InnerText.Trim())));
            return package;
        }

        /// <summary>
        /// Throws ArgumentException when the package holds no CDA root document.
        /// </summary>
        public static CDAPackage ExtractAndIgnoreSignatureVerification(byte[] zipFileBytes)
        {
            var package = new CDAPackage();
            using (var zip = ZipFile.Read(new MemoryStream(zipFileBytes)))
            {
                foreach (var entry in zip.Entries.Where(e => !e.IsDirectory))
                {
                    var bytes = new MemoryStream();
                    entry.Extract(bytes);
                    var name = entry.FileName.Split('/').Last();
                    if (name.Equals(RootName, StringComparison.OrdinalIgnoreCase))
                        package.RootDocument = bytes.ToArray();
                    else if (name.Equals(SignName, StringComparison.OrdinalIgnoreCase))
                        package.SignatureDocument = bytes.ToArray();
                    else
                        package.Attachments[entry.FileName] = bytes.ToArray();
                }
            }
            if (package.RootDocument == null)
                throw new ArgumentException("The package has no " + RootName + " document.");
            return package;
        }
    }
}
