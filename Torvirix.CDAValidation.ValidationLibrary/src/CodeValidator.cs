/*
 * Runs terminology checks over a document's coded values and turns each check result into a test
 * case outcome with a readable message. ValidateItems builds a terminology checker on the local
 * database file and returns its raw results. InterpretResults then maps each result's status to
 * Pass, Fail, Warning or Skipped. While doing so it checks the codeSystemName against the names
 * accepted for that code system, adds a found-versus-expected suffix to warnings, trims an empty
 * version phrase from failures, and names the reference sets for checks on one particular code
 * system. The class is abstract and these helpers are protected, so derived validators call them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using Torvirix.CDAValidation.Entity;
using Torvirix.DatabaseHelper.DatabaseHelper;
using TerminologyChecker;

namespace Torvirix.CDAValidation.ValidationLibrary {
    public abstract class CodeValidator {
        /// <summary>
        /// The data source path is relative. Every checker that ValidateItems creates opens the
        /// database through this same string.
        /// </summary>
        protected const string ConstrTerminologyDb = "Persist Security Info = False; Data Source = Data\\TerminologyDB.sdf; Max Database Size = 2048;";
        /// <summary>
        /// These labels are used only by BuildCodeSystemFound. When the found code system is one of
        /// these keys, its label replaces the document's own codeSystemName in the message.
        /// </summary>
        protected readonly Dictionary<string, string> _knownCodeSystems = new Dictionary<string, string> {   
            {"2.16.840.1.113883.6.1", "LOINC"},
            {"1.2.36.1.2001.1005.11.1", "MIMS"},
            {"2.16.840.1.113883.6.140.2", "ICPC-2 PLUS"},
        };
        /// <summary>
        /// Lists the codeSystemName values accepted for each code system identifier, as consulted
        /// by IsCorrectCodeSystemName. One name appears in two of the sets, so a name alone does
        /// not identify a single identifier.
        /// </summary>
        public readonly Dictionary<string,ISet<string>> CodeSystemNames = new Dictionary<string, ISet<string>>
        {
            {
                "2.16.840.1.113883.6.96",
                new HashSet<string>() { "SNOMED CT", "SNOMED CT-AU", "Australian Medicines Terminology (AMT)", "Australian Medicines Terminology (AMT) v3" }
            },
            {
                "1.2.36.1.2001.1004.100",
                new HashSet<string>() { "Australian Medicines Terminology (AMT)", "Australian Medicines Terminology (AMT) v2" }
            },
            //CS_AUSTRALIAN_PBS_CODE from DB
            {
                "1.2.36.1.2001.1005.22",
                new HashSet<string>() { "Australian PBS Code" }
            },
            {
                //CS_ANZRC_CODE from DB
                "1.2.36.1.2001.1005.47",
                new HashSet<string>() { "ANSZIC 2006" }
            },
            {
                //CS_ANZSCO_CODE from DB
                "2.16.840.1.113883.13.62",
                new HashSet<string>() {
                    "1220.0 - ANZSCO - Australian and New Zealand Standard Classification of Occupations, First Edition, Revision 1",
                    "1220.0 - ANZSCO - Australian and New Zealand Standard Classification of Occupations, First Edition, 2006" }
            },
            {
                //CS_ROLE_CLASS_CODE from CI7 
                "2.16.840.1.113883.11.17660",
                new HashSet<string>() {
                    "HL7 ServiceDeliveryLocationRoletype" }
            },
            {
                //CS_AUSTRALIAN_VACCINE_CODE from DB
                "1.2.36.1.2001.1005.17",
                new HashSet<string>() {
                    "Australian Vaccine Code" }
            },
            {
                //CI7
                "2.16.840.1.113883.12.203",
                new HashSet<string>() {
                    "Identifier Type (HL7)" }
            },
            {
                //CS_CLINICAL_SPECIALTY_v2 from CI7
                "2.16.840.1.113883.3.879.329673",
                new HashSet<string>() {
                    "Clinical specialties" }
            },
            {
               //CS_AUSTRALIAN_PBS_MANUF_CODE from db
                "1.2.36.1.2001.1005.23",
                new HashSet<string>() {
                    "Australian PBS Manufacturer Code" }
            }

        };

        /// <summary>
        /// Returns null rather than an empty list when there are no validations, so a caller must
        /// check before passing the result to InterpretResults, which reads results.Count.
        /// Otherwise each call creates a new database helper and checker and checks the whole
        /// document in one pass. checkCodeSystemVersion is passed through unchanged.
        /// </summary>
        protected static IList<ValidationResult> ValidateItems(XmlDocument xmlDocument, bool checkCodeSystemVersion, IList<ValidationItem> validations) {

            if (validations.Count < 1)
                return null;

            var checker = new DbCodeChecker(new SqlCeHelper(ConstrTerminologyDb));
            var validator = new TerminologyChecker.TerminologyValidator(checker);
            return validator.ValidateTerminologyItems(xmlDocument, validations, checkCodeSystemVersion);

        }

        /// <summary>
        /// Builds the suffix added to warning messages. Whenever the code system is blank, whatever
        /// the name, the result is '; Found:  none' with no expected part. Example: code system
        /// '1.2.3' named 'X', with expected systems A and B, gives '; Found: X[1.2.3]\t Expected: A
        /// or B'.
        /// </summary>
        protected string BuildCodeSystemFound(ValidationResult result) {

            string ret = "; Found: ";

            if (string.IsNullOrWhiteSpace(result.CodedText.CodeSystem) && string.IsNullOrWhiteSpace(result.CodedText.CodeSystemName) ||
                string.IsNullOrWhiteSpace(result.CodedText.CodeSystem)) {
                ret += " none";
                return ret;
            }

            // A known identifier shows its label from _knownCodeSystems in place of the document's
            // codeSystemName. Both branches end the found part with a tab.
            if (_knownCodeSystems.ContainsKey(result.CodedText.CodeSystem))
                ret = ret + _knownCodeSystems[result.CodedText.CodeSystem] + "[" + result.CodedText.CodeSystem + "]\t";

            else
                ret = ret + result.CodedText.CodeSystemName + "[" + result.CodedText.CodeSystem + "]\t";


            // The expected part lists every code system the validation item allows, joined with '
            // or '.
            var expected = " Expected: " + string.Join(" or ", result.ValidationItem.CodeSystems);
            ret += expected;

            return ret;
        }

        /// <summary>
        /// A blank name always passes, and so does any code system missing from CodeSystemNames.
        /// The only failing case is a listed code system with a non-blank name outside its set.
        /// Matching uses the HashSet default string comparer, so it is exact and case-sensitive.
        /// </summary>
        protected bool IsCorrectCodeSystemName(string codeSystem, string codeSystemName) {
            if (string.IsNullOrWhiteSpace(codeSystemName)) {
                return true;
            }

            return !CodeSystemNames.ContainsKey(codeSystem) || CodeSystemNames[codeSystem].Contains(codeSystemName);
        }

        /// <summary>
        /// Produces one TestCaseResult per input result, in input order. The XPath field receives
        /// the descriptive message built first: the code, code system, display name and the
        /// location.
        /// </summary>
        protected IList<TestCaseResult> InterpretResults(IList<ValidationResult> results, string productName, bool is3B) {

            var retval = new List<TestCaseResult>(results.Count);

            foreach (var result in results) {
                var message = "";
                // When CodedText is null, the message starts empty and only the location part is
                // added.
                if (result.CodedText != null) {
                    message = "Code Value = " + result.CodedText.Code + " CodeSystem = " + result.CodedText.CodeSystem;
                    if (!string.IsNullOrWhiteSpace(result.CodedText.DisplayName)) {
                        message = message + " Display Name= " + result.CodedText.DisplayName;
                    }
                }

                // A calculated path takes precedence over the item's configured path and is put on
                // its own line.
                if (!string.IsNullOrWhiteSpace(result.CalculatedXpath)) {
                    message = message + "\n Calculated Name:" + result.CalculatedXpath;
                } else if (!string.IsNullOrWhiteSpace(result.ValidationItem.Xpath)) {
                    message = message + " Name:" + result.ValidationItem.Xpath;
                }

                // A status matched by none of the branches below keeps NotRun, with an empty
                // failString.
                TestCaseStatus? tcs = TestCaseStatus.NotRun;

                var failString = "";

                // A Pass from the checker can still become Fail here when the codeSystemName is
                // not accepted for its code system.
                if (result.Status == ValidationStatus.Pass) {
                    if (result.CodedText != null && ! IsCorrectCodeSystemName(result.CodedText.CodeSystem, result.CodedText.CodeSystemName)) {
                        tcs = TestCaseStatus.Fail;
                        failString = "Code System Name did not match Code System";
                    } else {
                        tcs = TestCaseStatus.Pass;
                        failString = "Pass";
                    }
                } else if (result.Status == ValidationStatus.Invalid) {
                    // Invalid and Error statuses both become Skipped and carry the checker's
                    // message unchanged.
                    tcs = TestCaseStatus.Skipped;
                    failString = result.ErrorMessage;
                } else if (result.Status == ValidationStatus.Error) {
                    failString = result.ErrorMessage;
                    tcs = TestCaseStatus.Skipped;
                } else if (result.Status == ValidationStatus.Warning && ! is3B) {
                    //probably fail
                    tcs = TestCaseStatus.Fail;
                    // Without the 3B flag a Warning becomes Fail; with it, the next branch reports
                    // it as Warning. Both versions append the found/expected code system suffix.
                    failString = result.ErrorMessage + BuildCodeSystemFound(result);
                } else if (result.Status == ValidationStatus.Warning && is3B) {
                    //only bleat for 3B
                    tcs = TestCaseStatus.Warning;
                    failString = result.ErrorMessage + BuildCodeSystemFound(result);
                } else if (result.Status == ValidationStatus.Info) {
                    // Info is reported as Warning, with its message unchanged.
                    tcs = TestCaseStatus.Warning;
                    failString = result.ErrorMessage;
                } else if(result.Status == ValidationStatus.Fail) {
                    // A Fail whose coded element has no code value is Skipped rather than failed.
                    // Any original text found is quoted in the message.
                    if(result.CodedText != null && result.CodedText.Code == null) { 
                        tcs = TestCaseStatus.Skipped;
                        failString = "Code field not populated. ";
                        if (result.CodedText.OriginalText != null) {
                            failString += "Found original text: " + result.CodedText.OriginalText;
                        }
                    } else {
                        // Any other Fail is reported only as Warning. Example: the message "X not
                        // found with code system version ''" is trimmed to "X not found ". It then
                        // gets the reference set suffix when IsSNOMEDCheck holds.
                        tcs = TestCaseStatus.Warning;
                        failString = result.ErrorMessage;
                        failString = TrimEmptyVersionStatement(failString);
                        if (IsSNOMEDCheck(result))
                        {
                            failString = AddRefsetToMessage(result, failString);
                        }
                    }
                }

                var item = new TestCaseResult {
                    Status = tcs,
                    ValidationResult = result,
                    Name = result.ValidationItem.ItemName,
                    ErrorMessage = failString,
                    MessageType = productName,
                    XPath = message
                };

                retval.Add(item);
            }
            return retval;
        }

        /// <summary>
        /// Removes the exact phrase wherever it appears but leaves the spaces around it. A null
        /// message passes through.
        /// </summary>
        private string TrimEmptyVersionStatement(string message)
        {
            if (message != null && message.Contains("with code system version ''"))
            {
                message = message.Replace("with code system version ''","");
            }
            return message;
        }

        /// <summary>
        /// One reference set gives " for the reference set 'A'". Several give " for the reference
        /// sets 'A, B'", with all the names inside one pair of quotes. A null or empty list leaves
        /// the message unchanged.
        /// </summary>
        private string AddRefsetToMessage(ValidationResult result, string message) {
            var refsets = result.ValidationItem.RefSets;
            if (refsets != null && refsets.Any()) {
                if (refsets.Count == 1) {
                    var refsetName = refsets.First();
                    return message + " for the reference set '" + refsetName + "'";
                } else {
                    var refsetNames = string.Join(", ", refsets);
                    return message + " for the reference sets '" + refsetNames + "'";
                }
            }

            return message;
        }

        /// <summary>
        /// True when the item's allowed code systems include this identifier, which is the first
        /// key in CodeSystemNames.
        /// </summary>
        private bool IsSNOMEDCheck(ValidationResult result) => result.ValidationItem.CodeSystems.Contains("2.16.840.1.113883.6.96");
    }
}
