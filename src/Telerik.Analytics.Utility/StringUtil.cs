/*
 * String helpers for cutting text to a length and splitting it by a separator.
 */
using System;

namespace Telerik.Analytics.Utility
{
    internal static class StringUtil
    {
        public const string NewLine = "\n";

        public static string Chop(string s, int maxLength)
        {
            // Null or short text comes back unchanged; "abcdef" with 3 gives "abc".
            return s != null && s.Length > maxLength ? s.Substring(0, maxLength) : s;
        }

        // Splits into the non-empty parts
        public static string[] Split(string s, string separator)
        {
            return (s ?? string.Empty).Split(new[] { separator }, StringSplitOptions.RemoveEmptyEntries);
        }
    }
}
