/*
 * Possible test case grades; only Pass, Fail and Warning feed the roll-up counts.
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
        NotApplicable
    }
}
