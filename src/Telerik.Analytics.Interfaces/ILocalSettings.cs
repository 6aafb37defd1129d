/*
 * Per-application settings loaded by app id: device id, start counter, and hard and soft blocking
 * periods set relative to now.
 */
using System;

namespace Telerik.Analytics.Interfaces
{
    internal interface ILocalSettings
    {
        void Load(string appId);
        string DeviceId { get; }

        int StartNumber { get; set; }

        bool IsBlocked { get; }

        TimeSpan RemainingBlockPeriod { get; }

        void UpdateBlockedHardPeriod(TimeSpan timeFromNow);

        void UpdateBlockedSoftPeriod(TimeSpan timeFromNow);
    }
}
