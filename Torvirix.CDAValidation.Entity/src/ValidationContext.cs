/*
 * Holds the state of one validation run: input paths, document identifiers, template metadata,
 * signature-file details, report fields and one Result per checking stage. The CDA document and
 * its signature file are read lazily from LocalFileToValidate and SignatureFileToValidate on first
 * request and cached in private fields. Reset clears both caches and gives every stage a fresh
 * Result, so the same instance can take a new file. Loading the main document also builds a
 * namespace manager for the cda and ext prefixes.
 */
using Torvirix.VendorLibrary.CDAPackage;
using Torvirix.CDAValidation.TemplateManager;
using System;
using System.IO;
using System.Xml;

namespace Torvirix.CDAValidation.Entity
{
    public class ValidationContext
    {
        #region Fields
        /// <summary>
        /// Cached main document; null until XMLDocument() finds the file, and null again after
        /// Reset.
        /// </summary>
        private XmlDocument _xmlDocument;
        private XmlDocument _xmlSignDocument;
        /// <summary>
        /// Bound to the cda prefix by CreateCdaNamespaceManager; the next constant is bound to ext.
        /// </summary>
        public const string CdaNamespace = "urn:hl7-org:v3";
        public const string CdaExtensionNamespace = "http://ns.electronichealth.net.au/Ci/Cda/Extensions/3.0";
        public string InputZipFileName { get; set; }
        public string LocalFileToValidate { get; set; }
        public string MessageType { get; set; }
        public string SignatureFileToValidate { get; set; }
        public string Sigval { get; set; }
        public string HtmlRenderName { get; set; }
        public CDAPackage CdaPackage { get; set; }
        /// <summary>
        /// Set only by the constructor.
        /// </summary>
        public string ApplicationPath { get; private set; }
        public string DocumentRootId { get; set; }
        public string DocumentExtId { get; set; }
        public string DocumentTemplateId { get; set; }
        public string DocumentType { get; set; }
        public string TxtFileName { get; set; }
        public string WorkingDirectory { get; set; }
        public string[] InputXml { get; set; }
        public string ConformanceLevel { get; set; }
        public string TestContext { get; set; }
        public Result SchematronValidationResult { get; set; }
        public Result AdditonalRulesValidationResult { get; set; }
        public Result PackageValidationResult { get; set; }
        public Result TerminologyValidationResult { get; set; }
        public Result OtherTerminologyValidationResult { get; set; }

        public string TemplateId { get; set; }
        public string TemplateName { get; set; }
        public string TemplateVersion { get; set; }
        public string TemplateEffectiveDate { get; set; }
        /// <summary>
        /// Assigned only by XMLDocument(), after the main document has loaded without an exception.
        /// </summary>
        private XmlNamespaceManager CdaNamespaceManager { get; set; }
        public Template TemplateMetadata { get; set; }
        public string DocumentTypeCode { get; set; }

        public ReportFields ReportFields { get; set; }

        // Extension pack additional rules
        public Template AdditionalRulesMetadata { get; set; }
        public string AdditionalRulesMetadataTemplateId { get; set; }
        public string AdditionalRulesPath { get; set; }
        public string AdditionalRulesSchematronFile { get; set; }

        // digital signature file 
        public string SignFileSigningTime { get; set; }
        public string SignFileApproverPersonId { get; set; }
        public string SignFileApproverPersonName { get; set; }
        public string SignFileNashCert { get; set; }
        public string SignFileSubject { get; set; }
        public string SignFileValidForm { get; set; }
        public string SignFileValidTo { get; set; }
        public string SignFileCertificatePolicies { get; set; }
        public string SignFileOtherSignatureFiles { get; set; }
        #endregion

        public ValidationContext(string applicationPath)
        {
            ApplicationPath = applicationPath;
        }

        private static XmlNamespaceManager CreateCdaNamespaceManager(XmlDocument cdaDocument)
        {
            // Built on the document's own NameTable so the prefixes resolve in XPath queries run
            // against that document.
            var namespaceManager = new XmlNamespaceManager(cdaDocument.NameTable);
            namespaceManager.AddNamespace("cda", CdaNamespace);
            namespaceManager.AddNamespace("ext", CdaExtensionNamespace);

            return namespaceManager;
        }

        /// <summary>
        /// Clears both cached documents so the next XMLDocument() or XmlSignDoc() call rereads from
        /// the current paths, and replaces all five stage results; paths and other properties keep
        /// their values.
        /// </summary>
        public void Reset()
        {
            _xmlDocument = null;
            _xmlSignDocument = null;

            TerminologyValidationResult = new Result();
            SchematronValidationResult = new Result();
            OtherTerminologyValidationResult = new Result();
            PackageValidationResult = new Result();
            AdditonalRulesValidationResult = new Result();
        }

        public XmlDocument XMLDocument()
        {
            // Once cached, the document is returned even if LocalFileToValidate has since changed,
            // until Reset is called.
            if (_xmlDocument != null)
            {
                return _xmlDocument;
            }

            // A missing file, or a null path, returns null without caching anything, so a later
            // call tries again.
            if (!File.Exists(LocalFileToValidate))
            {
                return null;
            }

            _xmlDocument = new XmlDocument();

            try
            {
                // If Load throws, nothing stays cached and the exception reaches the caller, so a
                // later call tries again.
                _xmlDocument.Load(LocalFileToValidate);
                CdaNamespaceManager = CreateCdaNamespaceManager(_xmlDocument);
            }
            catch (Exception)
            {
                _xmlDocument = null;
                throw;
            }

            return _xmlDocument;
        }

        /// <summary>
        /// Same lazy, cached load as XMLDocument(), for the signature file, without building a
        /// namespace manager.
        /// </summary>
        public XmlDocument XmlSignDoc()
        {
            if (_xmlSignDocument != null)
            {
                return _xmlSignDocument;
            }

            if (!File.Exists(SignatureFileToValidate))
            {
                return null;
            }

            _xmlSignDocument = new XmlDocument();

            try
            {
                _xmlSignDocument.Load(SignatureFileToValidate);
            }
            catch (Exception)
            {
                _xmlSignDocument = null;
                throw;
            }

            return _xmlSignDocument;
        }
    }
}
