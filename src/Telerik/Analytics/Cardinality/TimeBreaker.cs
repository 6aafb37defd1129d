using System;
using Telerik.Analytics.Utility;

namespace Telerik.Analytics.Cardinality
{
    internal class TimeBreaker
    {
        private static readonly DateTime WeekStart = new DateTime(1969, 12, 29, 0, 0, 0, DateTimeKind.Utc); // Monday
        private static readonly DateTime EpochStart = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        public TimeBreaker()
        {
            Reset();
        }

        public TimeBreaker(DateTime date)
        {
            Reset(date);
        }

        public TimeBreaker(int dayNumber)
        {
            Reset(EpochStart.AddDays(dayNumber));
        }
        
        public void Reset()
        {
            Reset(TimeUtil.UtcNow);
        }

        public void Reset(DateTime date)
        {
            // Number of days since start of Epoch
            DayNumber = (int)(date - EpochStart).TotalDays;

            // Number of weeks since start of WeekEpoch
            WeekNumber = (int)(date - WeekStart).TotalDays / 7;

            // Number of months since start of Month
            MonthNumber = ((date.Year - EpochStart.Year) * 12) + date.Month - 1;
        }


        /// <summary>
        /// Returns a day number for the breaker that can be compared with other days
        /// </summary>
        public int DayNumber { get; private set; }

        /// <summary>
        /// Returns a week number for the breaker that can be compared with other weeks
        /// </summary>
        public int WeekNumber { get; private set; }

        /// <summary>
        /// Returns a month number for the breaker that can be compared with other months
        /// </summary>
        public int MonthNumber { get; private set; }
    }
}
