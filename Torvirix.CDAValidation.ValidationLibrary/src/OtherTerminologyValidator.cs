/*
 * Checks coded values in a CDA document against several terminology code systems and saves the
 * outcome as an XML report that contains no failures. GetOtherValidationItems builds a
 * ValidationItem for each code system under each of two namespace prefixes. Each item pairs an
 * XPath with the code systems allowed there. Validate passes that list and the document from the
 * ValidationContext to the inherited ValidateItems and InterpretResults, turns every Fail into a
 * Warning, renders the results through TerminologyReportBuilder and saves the report beside the
 * input file. No state is kept between calls.
 */
using System.Collections.Generic;
using Torvirix.CDAValidation.Entity;
using TerminologyChecker;


namespace Torvirix.CDAValidation.ValidationLibrary
{
    public class OtherTerminologyValidator : CodeValidator
    {
        /// <summary>
        /// Each code system below has an OID constant and two XPaths. Both select every element
        /// whose codeSystem is that OID, one under the cda prefix and one under the ext prefix, so
        /// elements in both namespaces are searched.
        /// </summary>
        const string anzsicCodeSystem = "1.2.36.1.2001.1005.47";
        const string HL7ServiceDeliveryLocationRoleType = "2.16.840.1.113883.1.11.17660";

        /// <summary>
        /// Matches elements whose codeSystem is either of the two OIDs above, and
        /// GetHCFValidationItem lists both as allowed systems for the same item.
        /// </summary>
        private const string HealthCareFacilityXPath1 = "//cda:*[@codeSystem='2.16.840.1.113883.1.11.17660'or @codeSystem='1.2.36.1.2001.1005.47' ]";
        private const string HealthCareFacilityXPath2 = "//ext:*[@codeSystem='2.16.840.1.113883.1.11.17660'or @codeSystem='1.2.36.1.2001.1005.47' ]";

        const string SnomedCodeSystem = "2.16.840.1.113883.6.96";  // SNOMEDCT
        private const string SNOMEDXPath1 = "//cda:*[@codeSystem='2.16.840.1.113883.6.96']";
        private const string SNOMEDXPath2 = "//ext:*[@codeSystem='2.16.840.1.113883.6.96']";

        const string AmtCodeSystem = "1.2.36.1.2001.1004.100"; // AMT    
        private const string AmtXPath1 = "//cda:*[@codeSystem='1.2.36.1.2001.1004.100']";
        private const string AmtXPath2 = "//ext:*[@codeSystem='1.2.36.1.2001.1004.100']";

        const string AnzscoCodeSystem = "2.16.840.1.113883.13.62"; // ANZSCO
        private const string AnzscoXPath1 = "//cda:*[@codeSystem='2.16.840.1.113883.13.62']";
        private const string AnzscoXPath2 = "//ext:*[@codeSystem='2.16.840.1.113883.13.62']";

        const string AusVaccineCodeSystem = "1.2.36.1.2001.1005.17";   // OID for vaccine codes
        private const string AusVaccineXPath1 = "//cda:*[@codeSystem='1.2.36.1.2001.1005.17']";
        private const string AusVaccineXPath2 = "//ext:*[@codeSystem='1.2.36.1.2001.1005.17']";

        const string Hl7IdentifierCodesystem = "2.16.840.1.113883.12.203";   // OID for identifier type codes
        private const string Hl7IdXPath1 = "//cda:*[@codeSystem='2.16.840.1.113883.12.203']";
        private const string Hl7IdXPath2 = "//ext:*[@codeSystem='2.16.840.1.113883.12.203']";

        const string SpecialtyCodeSystem = "2.16.840.1.113883.3.879.329673"; // Health Care Specialty Codes
        private const string SpecialtyCodeXPath1 = "//cda:*[@codeSystem='2.16.840.1.113883.3.879.329673']";
        private const string SpecialtyCodeXPath2 = "//ext:*[@codeSystem='2.16.840.1.113883.3.879.329673']";

        const string PbsCodeSystem = "1.2.36.1.2001.1005.22";   // OID for PBS codes 
        private const string PbsCodeXPath1 = "//cda:*[@codeSystem='1.2.36.1.2001.1005.22']";
        private const string PbsCodeXPath2 = "//ext:*[@codeSystem='1.2.36.1.2001.1005.22']";

        const string PbsMfnCodeSystem = "1.2.36.1.2001.1005.23";   // OID for PBSMFN codes 
        /// <summary>
        /// Unlike the other paths, these select id elements by their root attribute rather than
        /// coded elements by codeSystem, and GetManufacturedMaterial marks its item as
        /// ValidationItemType.II to match.
        /// </summary>
        private const string PbsMfnCodeXPath1 = "//cda:id[@root='1.2.36.1.2001.1005.23']";
        private const string PbsMfnCodeXPath2 = "//ext:id[@root='1.2.36.1.2001.1005.23']";


        /// <summary>
        /// The false arguments go unchanged to ValidateItems and InterpretResults. The returned
        /// Result carries the test cases, the report document and the path the report was saved to.
        /// </summary>
        public Result Validate(ValidationContext ctx)
        {
            var xmlResults = ValidateItems(ctx.XMLDocument(), false, GetOtherValidationItems());

            var testCaseResult = InterpretResults(xmlResults, ctx.MessageType, false);
            // The statuses are changed in place, so the report shows them only if enumerating
            // testCaseResult again yields the same objects, as a list does.
            ConvertFailToWarning(testCaseResult);

            var resultXmlDoc = TerminologyReportBuilder.CreateReport(testCaseResult, "Other Terminology Validation");

            var replace = "_Other_Terminology_Validations.xml";
            // Cuts the last 8 characters and appends the suffix. For example, case7_CDA.xml loses
            // _CDA.xml and becomes case7_Other_Terminology_Validations.xml. A path shorter than 8
            // characters makes Remove throw.
            var resultFileName = ctx.LocalFileToValidate.Remove(ctx.LocalFileToValidate.Length - 8) + replace;
            // XmlDocument.Save overwrites an existing file of that name. Saving happens before the
            // Result is built, so a write error throws and nothing is returned.
            resultXmlDoc.Save(resultFileName);

            var result = new Result
            {
                TestCases = testCaseResult,
                ResultXml = resultXmlDoc,
                ResultFileName = resultFileName
            };
            return result;
        }

        /// <summary>
        /// Items reach ValidateItems in this order, two per code system, one for each namespace
        /// prefix. Only the PBS manufacturer pair uses the id-by-root paths.
        /// </summary>
        public List<ValidationItem> GetOtherValidationItems()
        {
            var valItems = new List<ValidationItem>();

            valItems.Add(GetHCFValidationItem(HealthCareFacilityXPath1));
            valItems.Add(GetHCFValidationItem(HealthCareFacilityXPath2));

            valItems.Add(GetANZSCOValidationItem(AnzscoXPath1));
            valItems.Add(GetANZSCOValidationItem(AnzscoXPath2));

            valItems.Add(GetSNOMEDValidationItem(SNOMEDXPath1));
            valItems.Add(GetSNOMEDValidationItem(SNOMEDXPath2));

            valItems.Add(GetAMTValidationItem(AmtXPath1));
            valItems.Add(GetAMTValidationItem(AmtXPath2));

            valItems.Add(GetAusVaccineValidationItem(AusVaccineXPath1));
            valItems.Add(GetAusVaccineValidationItem(AusVaccineXPath2));

            valItems.Add(GetHL7IdentifierValidationItem(Hl7IdXPath1));
            valItems.Add(GetHL7IdentifierValidationItem(Hl7IdXPath2));

            valItems.Add(GetSpecialtyCodeValidationItem(SpecialtyCodeXPath1));
            valItems.Add(GetSpecialtyCodeValidationItem(SpecialtyCodeXPath2));

            valItems.Add(GetManufacturedMaterial(PbsMfnCodeXPath1));
            valItems.Add(GetManufacturedMaterial(PbsMfnCodeXPath2));

            valItems.Add(GetPbsCode(PbsCodeXPath1));
            valItems.Add(GetPbsCode(PbsCodeXPath2));

            return valItems;
        }

        /// <summary>
        /// Only Fail is changed. Pass, Warning and NotRun stay as they are, so this validator never
        /// reports a Fail.
        /// </summary>
        private void ConvertFailToWarning(IEnumerable<TestCaseResult> testCaseResult)
        {
            foreach (var result in testCaseResult)
            {
                if (result.Status == TestCaseStatus.Fail)
                {
                    result.Status = TestCaseStatus.Warning;
                }
            }
        }

        /// <summary>
        /// This is the only builder that allows two code systems for one item. Here and in every
        /// builder below, Name is left empty and only ItemName and the code system list differ.
        /// </summary>
        private ValidationItem GetHCFValidationItem(string xpathToSearch)
        {
            return new ValidationItem
            {
                CodeSystems = new List<string> { anzsicCodeSystem, HL7ServiceDeliveryLocationRoleType },
                ItemName = "Health Care Facility Type Code",
                Name = "",
                Xpath = xpathToSearch,
            };
        }

        private ValidationItem GetSNOMEDValidationItem(string xpathToSearch)
        {
            return new ValidationItem
            {
                CodeSystems = new List<string> { SnomedCodeSystem },
                ItemName = "SNOMED CT",
                Name = "",
                Xpath = xpathToSearch,
            };
        }
        private ValidationItem GetAMTValidationItem(string xpathToSearch)
        {
            return new ValidationItem
            {
                CodeSystems = new List<string> { AmtCodeSystem },
                ItemName = "Australian Medicines Terminology (AMT)",
                Name = "",
                Xpath = xpathToSearch,
            };
        }

        private ValidationItem GetAusVaccineValidationItem(string xpathToSearch)
        {
            return new ValidationItem
            {
                CodeSystems = new List<string> { AusVaccineCodeSystem },
                ItemName = "Australian Vaccine Code",
                Name = "",
                Xpath = xpathToSearch,
            };
        }
        private ValidationItem GetANZSCOValidationItem(string xpathToSearch)
        {
            return new ValidationItem
            {
                CodeSystems = new List<string> { AnzscoCodeSystem },
                ItemName = "ANZSCO Type Code",
                Name = "",
                Xpath = xpathToSearch,
            };
        }
        private ValidationItem GetHL7IdentifierValidationItem(string xpathToSearch)
        {
            return new ValidationItem
            {
                CodeSystems = new List<string> { Hl7IdentifierCodesystem },
                ItemName = "HL7 Identifer Type Code",
                Name = "",
                Xpath = xpathToSearch,
            };
        }

        private ValidationItem GetSpecialtyCodeValidationItem(string xpathToSearch)
        {
            return new ValidationItem
            {
                CodeSystems = new List<string> { SpecialtyCodeSystem },
                ItemName = "Clinical specialties",
                Name = "",
                Xpath = xpathToSearch,
            };
        }
        /// <summary>
        /// The only builder that sets ItemType. It uses II to suit XPaths that select id elements
        /// by root; the other builders keep the type's default.
        /// </summary>
        private ValidationItem GetManufacturedMaterial(string xpathToSearch)
        {
            return new ValidationItem
            {
                CodeSystems = new List<string> { PbsMfnCodeSystem },
                ItemName = "Australian PBS Manufacturer Code",
                Name = "",
                Xpath = xpathToSearch,
                ItemType = ValidationItemType.II,
            };
        }

        /// <summary>
        /// PBS item codes use the plain codeSystem paths, unlike the manufacturer item built above.
        /// </summary>
        private ValidationItem GetPbsCode(string xpathToSearch)
        {
            return new ValidationItem
            {
                CodeSystems = new List<string> { PbsCodeSystem },
                ItemName = "Australian PBS Code",
                Name = "",
                Xpath = xpathToSearch,
            };
        }
    }
}
