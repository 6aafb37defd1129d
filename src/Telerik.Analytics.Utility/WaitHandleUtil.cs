/*
 * Thin wrappers over WaitHandle.WaitOne returning whether the handle was signaled.
 */
using System;
using System.Threading;

namespace Telerik.Analytics.Utility
{
    internal static class WaitHandleUtil
    {
        public static bool WaitOne(WaitHandle handle)
        {
            return handle.WaitOne();
        }

        public static bool WaitOne(WaitHandle handle, TimeSpan timeout)
        {
            // Negative timeouts clamp to 0, so -5 ms polls once instead of being passed on as
            // negative.
            int ms = Math.Max(0, (int)timeout.TotalMilliseconds);
            return handle.WaitOne(ms);
        }
    }

}
