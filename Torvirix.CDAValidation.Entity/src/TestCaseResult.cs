/*
 * Holds one test case's outcome, where an optional reviewer override grade replaces the original
 * status in every final-grade check. OverrideResult exposes the override as text: blank text
 * clears it, and other text is parsed into a TestCaseStatus.
 */
using TerminologyChecker;

namespace Torvirix.CDAValidation.Entity
{
    public class TestCaseResult
    {
        public int Id { get; set; }
        public string Name { get; set; }

        public ValidationResult ValidationResult { get; set; }

        public string MessageType { get; set; }
        public string XPath { get; set; }

        public string AssessmentComments { get; set; }
        public string ErrorMessage { get; set; }
        /// <summary>
        /// A null Status yields an empty string, since a nullable without a value formats as empty.
        /// </summary>
        public string ActualResult { get { return Status.ToString(); } }
        public TestCaseStatus? Status { get; set; }
        /// <summary>
        /// Reads back as an empty string when no override is set.
        /// </summary>
        public string OverrideResult { get {return OverrideStatus.ToString();}
            set
            {
                if (string.IsNullOrWhiteSpace(value))
                {
                    OverrideStatus = null;
                    return;
                }

                // Enum.Parse is case-sensitive and throws ArgumentException on an unknown name
                // such as "Failed"; numeric text such as "2" parses to Fail.
                OverrideStatus = (TestCaseStatus)System.Enum.Parse(typeof(TestCaseStatus), value);
            }
        }
        public TestCaseStatus? OverrideStatus { get; set; }

        public bool IsOverriden()
        {
            return OverrideStatus != null;
        }

        public bool IsNotOverriden()
        {
            return (OverrideStatus == null);
        }

        /// <summary>
        /// Is the test case finally graded as Fail (either as an original fail or overriden flagged as fail)
        /// </summary>
        /// <returns>True if result is a fail</returns>
        public bool IsFail()
        {
            // Example: Status Fail with OverrideStatus Pass gives false here and true from IsPass;
            // NotRun and NotApplicable never count as fail, warning or pass.
            return OverrideStatus == TestCaseStatus.Fail ||
                   (IsNotOverriden() && Status == TestCaseStatus.Fail);
        }

        public bool IsWarning()
        {
            return OverrideStatus == TestCaseStatus.Warning ||
                   (IsNotOverriden() && Status == TestCaseStatus.Warning);
        }

        public bool IsPass()
        {
            return OverrideStatus == TestCaseStatus.Pass ||
                   (IsNotOverriden() && Status == TestCaseStatus.Pass);
        }
    }
}
