/*
 * Flat stored row for one resolved test outcome, holding its location, message type, reviewer
 * comments, grades and run time.
 */
using System;

namespace Torvirix.CDAValidation.Entity
{
    public class TestDataResolution
    {
        public int Id { get; set; }
        public string RootId { get; set; }
        public string XPath { get; set; }
        public string Value { get; set; }
        public string TestSet { get; set; }
        public string ConfLevel { get; set; }
        public string MessageType { get; set; }
        public string RefTitle { get; set; }
        public string AssessmentComments { get; set; }
        /// <summary>
        /// Grades are held as text, matching the string forms TestCaseResult exposes, rather than
        /// as TestCaseStatus values.
        /// </summary>
        public string ActualResult { get; set; }
        public string OverrideResult { get; set; }
        public DateTime RunDateTime { get; set; }
    }
}
