/*
 * Possible test case grades; only Pass, Fail and Warning feed the roll-up counts;
 * Skipped marks a check that could not run on the value found.
 */
namespace Torvirix.CDAValidation.Entity
{
    /// <summary>
    ///     Enumerated list of possible test case statuses
    /// </summary>
    public enum TestCaseStatus
    {
        NotRun,
        Pass,
        Fail,
        Warning,
        NotApplicable,
        Skipped
    }
}
