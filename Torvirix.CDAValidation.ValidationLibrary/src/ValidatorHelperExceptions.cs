/*
 * Defines the exceptions for validator helper failures: one base type and four subtypes, each of
 * which only passes its reason text on to Exception. Catching ValidatorHelperException handles
 * every case, while catching a subtype singles out one kind of failure.
 */
using System;

namespace Torvirix.CDAValidation.ValidationLibrary
{
    public class ValidatorHelperException : Exception
    {
        public ValidatorHelperException(string reason) : base(reason)
        {
        }
    }

    public class ValidatorHelperMultipleSubmissionException : ValidatorHelperException
    {
        public ValidatorHelperMultipleSubmissionException(string reason) : base(reason)
        {
        }
    }

    public class ValidatorHelperCdaRootMissingException : ValidatorHelperException
    {
        public ValidatorHelperCdaRootMissingException(string reason) : base(reason)
        {
        }
    }

    public class ValidatorHelperSignatureMissingException : ValidatorHelperException
    {
        public ValidatorHelperSignatureMissingException(string reason) : base(reason)
        {
        }
    }

    public class ValidatorHelperMediaTypeException : ValidatorHelperException
    {
        public ValidatorHelperMediaTypeException(string reason) : base(reason)
        {
        }
    }
}
