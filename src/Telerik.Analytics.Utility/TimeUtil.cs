/*
 * Converts between UTC DateTime and Unix seconds, formats HTTP and ISO 8601 text, and supplies a
 * replaceable current-time source.
 */
using System;

namespace Telerik.Analytics.Utility
{
    internal static class TimeUtil
    {
        static readonly DateTime EpochStart = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        /// <summary>
        /// Swappable; UtcNow always reads through it.
        /// </summary>
        internal static CodeUtil.Func<DateTime> UtcNowProvider = () => DateTime.UtcNow;
        internal static DateTime UtcNow { get { return UtcNowProvider(); } }

        public static long UtcToSeconds(DateTime utc)
        {
            // Fractions are dropped: 1.9 s past the epoch gives 1.
            return (long)(utc - EpochStart).TotalSeconds;
        }

        public static DateTime SecondsToUtc(int seconds)
        {
            return EpochStart.AddSeconds(seconds);
        }

        public static string ToHttpFormat(DateTime utc)
        {
            // "R" writes RFC 1123 text without converting, so callers must pass UTC.
            return utc.ToString("R");
        }

        public static string ToLocalIso8601(DateTime utc)
        {
            return utc.ToLocalTime().ToString("O");
        }
    }


}
