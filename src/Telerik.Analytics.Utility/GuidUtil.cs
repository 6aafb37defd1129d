/*
 * Returns a new random GUID as 36 lowercase characters with hyphens.
 */
using System;

namespace Telerik.Analytics.Utility
{
    internal static class GuidUtil
    {
        public static string NewGuid()
        {
            return Guid.NewGuid().ToString();
        }
    }
}
