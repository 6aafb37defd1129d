/*
 * Builds an error record from an exception by passing its type name, message, stack trace and
 * inner exception to the full constructor, along with the given inner count.
 */
using System;
using Telerik.Analytics.Interfaces;

namespace Telerik.Analytics.Data
{
    internal partial class Error
    {
        public Error(
            ICryptographyUtil crypto,
            Timestamp timestamp,
            Exception exception,
            string message,
            int innerExceptionCount)
            : this(crypto, timestamp, exception.GetType().FullName, exception.Message, exception.StackTrace,
                message, exception.InnerException, innerExceptionCount)
        {
            IsCustomstackTrace = DetermineIsCustomStackTrace(exception);
        }
    }
}
