/*
 * Rolls up the test case outcomes of one validation run. Assigning TestCases recomputes the stored
 * error and warning totals, while overrides, passes and commented cases are counted on demand.
 * When no test cases are set, the error and warning counts fall back to whatever totals were
 * assigned directly, so totals loaded without per-case data survive.
 */
using System.Collections.Generic;
using System.Linq;
using System.Xml;


namespace Torvirix.CDAValidation.Entity
{
    /// <summary>
    ///     An object to hold the results of a CDA validation
    /// </summary>
    public class Result
    {
        /// <summary>
        /// Backing field, so that the TestCases setter can refresh the totals on every assignment.
        /// </summary>
        private IEnumerable<TestCaseResult> _testCases;

        public string ResultString { get; set; }

        public XmlDocument ResultXml { get; set; }

        public string ResultFileName { get; set; }

        public string FormatedResultsFileName { get; set; }

        public int TotalErrorCount { get; set; }

        public int TotalWarningCount { get; set; }

        public IEnumerable<TestCaseResult> TestCases
        {
            get { return _testCases; }
            set
            {
                _testCases = value;
                // Assigning null keeps the previous totals, because CountErrors and CountWarnings
                // then return the stored values.
                TotalErrorCount = CountErrors();
                TotalWarningCount = CountWarnings();
            }
        }

        public int CountOverrides()
        {
            if (TestCases == null)
            {
                return 0;
            }

            return TestCases.Count(x => x.IsOverriden());
        }

        public bool HasOverriddenFails()
        {
            if (TestCases == null)
            {
                return false;
            }

            // Checks the original Status, so a case that failed and was overridden to Pass counts,
            // while a pass overridden to Fail does not.
            return TestCases.Any(x => x.IsOverriden() && x.Status == TestCaseStatus.Fail);
        }

        public bool HasAnyOverriddenResults()
        {
            if (TestCases == null)
            {
                return false;
            }

            return TestCases.Any(x => x.IsOverriden());
        }

        public IList<TestCaseResult> TestsWithAssesmentOrOverride()
        {
            // Requires TestCases to be set, since it is filtered directly.
            return TestCases.Where(x => x.IsOverriden() || !string.IsNullOrWhiteSpace(x.AssessmentComments)).ToList();
        }

        public int CountErrors()
        {
            if (TestCases == null)
            {
                return TotalErrorCount;
            }

            return TestCases.Count(x => x.IsFail());
        }

        public int CountWarnings()
        {
            if (TestCases == null)
            {
                return TotalWarningCount;
            }

            return TestCases.Count(x => x.IsWarning());
        }

        /// <summary>
        /// Counts final grades, so an overridden Pass counts even when the original status was
        /// Fail; requires TestCases to be set.
        /// </summary>
        public int TotalPassCount()
        {
            return TestCases.Count(x => x.IsPass());
        }

        public bool HasResults()
        {
            // Raw result XML alone is enough to count as having results.
            return (TestCases != null && TestCases.Any()) || ResultXml != null;
        }
    }
}
