/*
 * Example: imports a small SNOMED CT-AU release into the terminology database, then checks a
 * referral against a template package (package check, schematron, terminology, the remote
 * validation service through its stand-in), appends the CSV run report and reads a CDA package.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Ionic.Zip;
using Torvirix.CDAValidation.Bal;
using Torvirix.CDAValidation.Entity;
using Torvirix.CDAValidation.ValidationLibrary;
using Torvirix.Stubs;

namespace Torvirix.CDAValidation.Example
{
    public static class Program
    {
        private const string TerminologyDb = "Data Source = Data\\TerminologyDB.sdf;";

        public static void Main()
        {
            // The relative paths below, Data\TerminologyDB.sdf and example-data, then resolve
            // against the executable's folder rather than the folder the program was launched
            // from.
            Directory.SetCurrentDirectory(AppDomain.CurrentDomain.BaseDirectory);
            var data = Path.GetFullPath("example-data");
            var package = Path.Combine(data, "package");
            // CreateDirectory leaves existing folders and their files untouched, so a second run
            // keeps any package content already in place.
            Directory.CreateDirectory(Path.Combine(package, "TEMPLATE", "VALDN", "templates"));
            Directory.CreateDirectory(Path.Combine(package, "TEMPLATE", "DEFN"));
            var cda = Path.Combine(data, "Referral_1A_CDA.xml");

            var release = Path.Combine(data, "SNOMED_20240131");
            var import = new TermManagementBa(TerminologyDb);
            Console.WriteLine("Release: " + import.GetVersionNumber("SNOMED", release));
            if (import.CheckVersionExists("SNOMED CT-AU"))
                TermManagementBa.RemoveDataset(TerminologyDb, "SNOMED CT-AU", import._currentVersion);
            // The && short-circuits. LoadData runs only if GetFileNames returns true, and
            // AddNewVersion only if both return true.
            if (import.GetFileNames("SNOMED", release) && import.LoadData("SNOMED", release))
                import.AddNewVersion("SNOMED CT-AU", "2.16.840.1.113883.6.96");
            Console.WriteLine("Data sets: " + string.Join(" | ", TermManagementBa.GetDataSets(TerminologyDb)));

            // This one level feeds the template package check, both ValidatorBase runs and the
            // service name "ccd-" + level.
            var level = ValidatorHelper.GetConformanceLevel(cda);
            var templateCheck = new TemplateValidation(package);
            Console.WriteLine("Template package supports " + level + ": " + templateCheck.Validate(level));

            var context = new ValidationContext(data)
            {
                LocalFileToValidate = cda, MessageType = "Referral", TxtFileName = Path.Combine(data, "run.txt"),
                DocumentRootId = ValidatorHelper.GetRootId(cda), DocumentExtId = ValidatorHelper.GetExtId(cda)
            };
            // Reset runs before any result is assigned to the context, so the results set below
            // are not cleared.
            context.Reset();
            var schematron = new ValidatorBase("Referral", package, Path.Combine(data, "schematron.xml"), cda, level);
            schematron.Validate(true);
            context.SchematronValidationResult = schematron.Result;
            Console.WriteLine("Schematron errors: " + schematron.Result.TotalErrorCount + ", report " + schematron.Result.ResultFileName);

            // A file that is not XML is reported in a message box, closed here after a second.
            var invalid = Path.Combine(data, "invalid.xml");
            File.WriteAllText(invalid, "<ClinicalDocument>");
            // This is the Windows Forms timer. The modal message box pumps messages while Validate
            // blocks, so Tick still fires and closes every open form, printing each title.
            var closer = new Timer { Interval = 1000 };
            closer.Tick += (sender, args) => Application.OpenForms.Cast<Form>().ToList().ForEach(form =>
            {
                Console.WriteLine("Message box: " + form.Text);
                form.Close();
            });
            closer.Start();
            var broken = new ValidatorBase("Referral", package, Path.Combine(data, "invalid-report.xml"), invalid, level);
            Console.WriteLine("Invalid file passes: " + broken.Validate(false));
            // The timer stops right after the run, so forms opened by later steps are left alone.
            closer.Stop();

            context.OtherTerminologyValidationResult = new OtherTerminologyValidator().Validate(context);
            // Items skipped with NotRun are left out of the printout; the report file still holds
            // every test case.
            foreach (var test in context.OtherTerminologyValidationResult.TestCases)
                if (test.Status != TestCaseStatus.NotRun)
                    Console.WriteLine("Terminology " + test.Name + ": " + test.Status + " " + test.ErrorMessage);
            Console.WriteLine("Terminology report: " + context.OtherTerminologyValidationResult.ResultFileName);

            CsvReport.AppendResults(context, true);
            Console.WriteLine("Run report: " + Path.Combine(data, "report.tsv"));

            // The service is started before the call and disposed by the using block once the call
            // returns.
            using (var service = new ValidationServiceStub("http://localhost:8786/ValidationService/Api/CheckCDA/", package))
            {
                service.Start();
                var remote = ValidationService.ValidateCdaUsingValidationService(cda, "ccd-" + level);
                Console.WriteLine("Validation service errors: " + remote.SchematronErrors.Count);
            }

            using (var zip = new ZipFile())
            using (var stream = new MemoryStream())
            {
                // The second AddFile argument sets the folder inside the archive. Renaming
                // FileName then stores the referral as IHE_XDM/SUBSET01/CDA_ROOT.XML, while
                // CDA_SIGN.XML keeps its own name in the same folder.
                zip.AddFile(cda, "IHE_XDM/SUBSET01").FileName = "IHE_XDM/SUBSET01/CDA_ROOT.XML";
                zip.AddFile(Path.Combine(data, "CDA_SIGN.XML"), "IHE_XDM/SUBSET01");
                zip.Save(stream);
                // ToArray copies the whole buffer whatever the stream position, so GetCdaPackage
                // receives the complete archive.
                var cdaPackage = ValidatorHelper.GetCdaPackage(stream.ToArray(), "referral.zip");
                var signature = new System.Xml.XmlDocument();
                // The package's SignatureDocument bytes are parsed as XML before the signing
                // summary is read from them.
                signature.Load(new MemoryStream(cdaPackage.SignatureDocument));
                var summary = SignFileUtils.GetSignFileSummary(signature);
                Console.WriteLine("Package signed by " + summary.ApproverPersonName + " at " + summary.SignTimeText);
            }
        }
    }
}
