/*
 * Shares one random generator across threads, locking it because System.Random is not thread-safe;
 * maxValue is exclusive.
 */
using System;

namespace Telerik.Analytics.Utility
{
    internal static class RandomUtil
    {
        private static readonly Random Random = new Random();

        public static int Next(int minValue, int maxValue)
        {
            lock (Random)
            {
                return Random.Next(minValue, maxValue);
            }
        }
    }
}
