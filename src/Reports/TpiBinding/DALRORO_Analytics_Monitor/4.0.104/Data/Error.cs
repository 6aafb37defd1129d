/*
 * Captures an exception as a serializable error record. Text fields are cut to fixed lengths,
 * inner exceptions nest as further Error objects, and an id hashed from the type and stack trace
 * keys the uniqueness tracker. CreateUniqueMask has to run before JsonSerialize for a mask to be
 * written.
 */
using System;
using System.Diagnostics;
using Telerik.Analytics.Interfaces;
using Telerik.Analytics.Json;
using Telerik.Analytics.Utility;
using Telerik.Analytics.Cardinality;

namespace Telerik.Analytics.Data
{
    internal partial class Error : IJsonSerializable
    {
        /// <summary>
        /// The constructor stops nesting once the count passed in reaches this value, which bounds
        /// the depth of the inner chain.
        /// </summary>
        private const int MaxInnerExceptionCount = 10;

        private readonly string _id;

        public Error(
            ICryptographyUtil crypto,
            Timestamp timestamp,
            string exceptionType,
            string exceptionMessage,
            string stackTrace,
            string message,
            Exception innerException,
            int innerExceptionCount)
        {
            Time = timestamp;
            ExceptionType = StringUtil.Chop(exceptionType, 100);
            ExceptionMessage = StringUtil.Chop(exceptionMessage, 1000);
            StackTrace = StringUtil.Chop(stackTrace, 10000);

            if (innerException != null && innerExceptionCount < MaxInnerExceptionCount)
            {
                InnerException = new Error(crypto, timestamp, innerException, null, innerExceptionCount + 1);
            }

            IsCustomstackTrace = true;
            Message = message;
            // Hashed from the chopped type and stack only, so errors that differ only in message
            // share one id and one uniqueness key.
            _id = crypto.CreateHash(ExceptionType + StackTrace);
        }

        public Timestamp Time { get; private set; }
        public string ExceptionType { get; private set; }
        public string ExceptionMessage { get; private set; }
        public string StackTrace { get; private set; }

        public bool IsCustomstackTrace { get; private set; }
        public Error InnerException { get; private set; }
        public string Message { get; private set; }
        public UniquenessMask UniqueMask { get; private set; }

        public void JsonSerialize(JsonSerializer json)
        {
            // The umask field is left out when the mask is zero, which includes the case where
            // CreateUniqueMask was never called.
            json.BeginObject()
                .AddProperty("at", Time)
                .AddProperty("type", ExceptionType)
                .AddProperty("message", ExceptionMessage)
                .AddProperty("stack", StackTrace)
                .AddPropertyIfNotFalse("customstack", IsCustomstackTrace)
                .AddProperty("inner", InnerException)
                .AddPropertyIfNotEmpty("context", Message)
                .AddPropertyIfNotZero("umask", (long)UniqueMask)
                .EndObject();
        }

        /// <summary>
        /// True when the runtime type declares its own StackTrace property. A subclass that only
        /// inherits it gets false, and any reflection failure yields true.
        /// </summary>
        public static bool DetermineIsCustomStackTrace(Exception exception)
        {
            // This trick is more challenging than apparent. That's why we wrap it in a safe expression.
            return CodeUtil.SafeExpr(delegate
            {
                // Shortcut since it happens a lot
                if (exception.GetType() == typeof(Exception))
                    return false;

                Type declaringType =
                    exception.GetType().GetProperty(
                        "StackTrace").DeclaringType;
                return declaringType == exception.GetType();
            }, true);
        }

        public void CreateUniqueMask(IUniquenessTracker tracker)
        {
            // The X prefix keeps error keys apart from event keys, which use E.
            UniqueMask = tracker.Track("X" + _id);
        }
    }
}
