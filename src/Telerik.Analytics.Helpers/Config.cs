/*
 * Holds fixed limits and defaults as constants, grouped by cardinality, dispatch, session and
 * server.
 */
using System;

namespace Telerik.Analytics.Helpers
{
    internal static class Config
    {
        // Cardinality
        public const int UniquenessTrackingMaxEntries = 1000;

        // Dispatch
        public static readonly TimeSpan DispatchSubmitTimeout = TimeSpan.FromSeconds(30);
        /// <summary>
        /// 50 * 1024 = 51,200 bytes.
        /// </summary>
        public const int DispatchPayloadSizeMaximum = 50 * 1024;
        /// <summary>
        /// Together with the maximum below, this gives bounds of one second and one hour.
        /// </summary>
        public static readonly TimeSpan DispatchSendIntervalMinimum = TimeSpan.FromSeconds(1);
        public static readonly TimeSpan DispatchSendIntervalMaximum = TimeSpan.FromHours(1);
        public static readonly TimeSpan StopWaitForCompletion = TimeSpan.FromSeconds(5);

        // Session
        public const string ProductSecretDefault = "default";
        /// <summary>
        /// Together with the maximum, this gives a range from zero to one day.
        /// </summary>
        public static readonly TimeSpan SessionTimeoutMinimum = TimeSpan.Zero;
        public static readonly TimeSpan SessionTimeoutMaximum = TimeSpan.FromDays(1);

        // Server
        public const string ServerEndpoint = "analytics.telerik.com";
        /// <summary>
        /// One hour after a forbidden reply, and five minutes after a service-unavailable one.
        /// </summary>
        public static readonly TimeSpan BlockPeriodAfterForbidden = TimeSpan.FromHours(1);
        public static readonly TimeSpan BlockPeriodAfterServiceUnavailable = TimeSpan.FromMinutes(5);
    }
}
