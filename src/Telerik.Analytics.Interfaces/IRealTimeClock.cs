/*
 * Session clock: Start and Stop bound the session, Elapsed feeds packets, GetTimestamp stamps each
 * tracked item.
 */
using System;
using Telerik.Analytics.Data;

namespace Telerik.Analytics.Interfaces
{
    internal interface IRealTimeClock
    {
        void Start();
        void Stop();
        DateTime StartTimeLocal { get; }
        long Elapsed { get; }
        void TurnBackTheTime(TimeSpan duration);
        Timestamp GetTimestamp();
        Timestamp GetInternalTimestamp();
    }
}
