/*
 * Holds what GetSignFileSummary extracts from one signature file. Fields of a part that was absent
 * keep their defaults, and unparsed dates stay DateTime.MinValue. The constructor starts
 * CertificatePolicies as an empty list, so it is not null unless reassigned.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;

namespace Torvirix.CDAValidation.ValidationLibrary
{
    public class SignFileSummary
    {
        public bool IsNashCert { get; set; }
        public DateTime SignTime { get; set; }
        public string SignTimeText { get; set; }
        public string ApproverPersonId { get; set; }
        public string ApproverPersonName { get; set; }
        public string Subject { get; set; }
        public string SubjectAlternativeName { get; set; }
        public DateTime ValidFrom { get; set; }
        public DateTime ValidTo { get; set; }
        public IList<string> CertificatePolicies { get; set; }
        public X509Certificate2 Certificate { get; set; }

        public SignFileSummary()
        {
            CertificatePolicies = new List<string>();
        }
    }
}
