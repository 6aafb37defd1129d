using System;
using Telerik.Analytics.Utility;

namespace Telerik.Analytics.Helpers
{
    // Use arbitrary calendar-based timeout values, allowing us to check the remaining time (relative to current time)
    internal class DynamicTimeout
    {
        readonly DateTime _endtime;
        public DynamicTimeout(TimeSpan timeout)
        {
            _endtime = TimeUtil.UtcNow + timeout;
        }
        public TimeSpan Remaining
        {
            get
            {
                TimeSpan diff = _endtime - TimeUtil.UtcNow; // can be negative
                return diff > TimeSpan.Zero ? diff : TimeSpan.Zero;
            }
        }

    }

}
