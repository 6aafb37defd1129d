/*
 * Parses whole numbers with the invariant culture, returning the given default for null, malformed
 * or out-of-range text.
 */
using System.Globalization;

namespace Telerik.Analytics.Utility
{
    internal static class ParserUtil
    {
        public static int ParseInt(string s, int defaultValue)
        {
            int value;
            // The Integer style allows surrounding whitespace and a leading sign, so " -7 " gives
            // -7.
            return int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out value) ? value : defaultValue;
        }

        public static long ParseLong(string s, long defaultValue)
        {
            long value;
            return long.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out value) ? value : defaultValue;
        }
    }
}
