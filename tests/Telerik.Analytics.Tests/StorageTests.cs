/*
 * Tests the storage parts directly, without a server: lock-file names, LockableFile exclusion,
 * TimeBreaker day, week and month numbers, UniquenessTracker and LocalSettings. OpenStorage opens
 * storage under a new app id for each test, so no test sees another's files. The uniqueness test
 * swaps the static clock TimeUtil.UtcNowProvider and puts it back afterwards.
 */
using System;
using Telerik.Analytics.Cardinality;
using Telerik.Analytics.Data;
using Telerik.Analytics.Helpers;
using Telerik.Analytics.Logging;
using Telerik.Analytics.Storage;
using Telerik.Analytics.Utility;
using Xunit;

namespace Telerik.Analytics.Tests
{
    // The rules of the files the monitor keeps: locks, uniqueness, local settings
    public class StorageTests
    {
        private static FileSystem OpenStorage()
        {
            var filesystem = new FileSystem();
            filesystem.Open(Setup.NewAppId(), new RichLogger(new NullLogger()));
            return filesystem;
        }

        private static DateTime Day(int year, int month, int day)
        {
            // At noon UTC, any offset of under twelve hours keeps the same calendar date.
            return new DateTime(year, month, day, 12, 0, 0, DateTimeKind.Utc);
        }

        [Fact]
        public void LockName_CarriesItsOwnerAndExpiry()
        {
            // The name made for a lock on "amp-x-0" holds an expiry five minutes ahead.
            var name = LockFileNaming.FormatLockName("amp-x-0", TimeSpan.FromMinutes(5));

            Assert.True(LockFileNaming.IsLockName(name));
            Assert.False(LockFileNaming.IsLockName("amp-x-0"));
            // A bare "_lock" suffix is not recognised, because a lock name must carry its expiry.
            Assert.False(LockFileNaming.IsLockName("amp-x-0_lock"));
            // The remaining time counts down from the moment the name was made, so it is a little
            // under five minutes.
            Assert.InRange(LockFileNaming.RemainingLockTime(name), TimeSpan.FromMinutes(4.9), TimeSpan.FromMinutes(5));
            var changed = LockFileNaming.FormatLockNameChangeExpire(name, TimeSpan.FromHours(1));
            // Only the part after the last '_' changes, so the owner's part of the name is kept
            // and only the expiry moves.
            Assert.Equal(name.Substring(0, name.LastIndexOf('_')), changed.Substring(0, changed.LastIndexOf('_')));
            Assert.InRange(LockFileNaming.RemainingLockTime(changed), TimeSpan.FromMinutes(59), TimeSpan.FromHours(1));
        }

        [Fact]
        public void LockableFile_HasOneHolderAndExpiredOrOverlongLocksGive()
        {
            var filesystem = OpenStorage();
            var first = new LockableFile(filesystem, "data");
            var second = new LockableFile(filesystem, "data");

            // Two LockableFile instances on the same name in the same storage: while one holds the
            // lock, the other's TryLock fails.
            Assert.True(first.TryLock(TimeSpan.FromMinutes(1)));
            Assert.False(second.TryLock(TimeSpan.FromMinutes(1)));
            first.Unlock();
            Assert.True(second.TryLock(TimeSpan.FromMinutes(1)));
            second.Unlock();

            // a lock left behind by a crash holds until it expires, and never for more than a day
            Assert.True(first.TryLock(TimeSpan.FromMinutes(-1)));
            // Three days are asked for, but the check below finds about 24 hours left, so the
            // length is capped at one day.
            Assert.True(second.TryLock(TimeSpan.FromDays(3)));
            Assert.False(first.TryLock(TimeSpan.FromMinutes(1)));
            Assert.InRange(first.RemainingLockTime, TimeSpan.FromHours(23.9), TimeSpan.FromHours(24));
        }

        [Fact]
        public void TimeBreaker_WeeksStartOnMondayAndMonthsCountOnAcrossYears()
        {
            // 13 December 2026 is a Sunday and the 14th a Monday, so the week number steps up
            // between them and stays the same through the next Sunday.
            var sunday = new TimeBreaker(Day(2026, 12, 13));
            var monday = new TimeBreaker(Day(2026, 12, 14));
            var nextSunday = new TimeBreaker(Day(2026, 12, 20));

            Assert.Equal(sunday.WeekNumber + 1, monday.WeekNumber);
            Assert.Equal(monday.WeekNumber, nextSunday.WeekNumber);
            Assert.Equal(sunday.DayNumber + 1, monday.DayNumber);
            // Building a TimeBreaker from a day number gives the same week as building it from the
            // date.
            Assert.Equal(monday.WeekNumber, new TimeBreaker(monday.DayNumber).WeekNumber);
            // The month number goes on from December 2026 to January 2027 instead of starting
            // again each year.
            Assert.Equal(new TimeBreaker(Day(2026, 12, 31)).MonthNumber + 1, new TimeBreaker(Day(2027, 1, 1)).MonthNumber);
        }

        [Fact]
        public void UniquenessTracker_ForgetsSightingsAsDayWeekAndMonthPass()
        {
            var filesystem = OpenStorage();
            var internalLog = new InternalLog(new RealTimeClock());
            // Each call makes a new tracker on the same storage, so sightings are carried between
            // calls only by what Start and Stop keep in files.
            Func<DateTime, UniquenessMask> trackOn = date =>
            {
                // The tracker reads the date through this static provider. The finally block
                // restores it so that the fixed date does not leak into other tests.
                TimeUtil.UtcNowProvider = () => date;
                var tracker = new UniquenessTracker(filesystem, internalLog);
                tracker.Start();
                var mask = tracker.Track("EOpened");
                tracker.Stop();
                return mask;
            };
            try
            {
                // The first sighting is new for the day, the week and the month alike.
                Assert.Equal(UniquenessMask.All, trackOn(Day(2026, 12, 8)));
                Assert.Equal(UniquenessMask.None, trackOn(Day(2026, 12, 8)));
                // Wednesday 9 December falls in the same week and month as the 8th, so only the
                // day is new.
                Assert.Equal(UniquenessMask.Today, trackOn(Day(2026, 12, 9)));
                // Monday 14 December begins a new week in the same month.
                Assert.Equal(UniquenessMask.Today | UniquenessMask.ThisWeek, trackOn(Day(2026, 12, 14)));
                // 4 January 2027 is a new day, week and month, so it is reported as new for every
                // period again.
                Assert.Equal(UniquenessMask.All, trackOn(Day(2027, 1, 4)));
            }
            finally
            {
                TimeUtil.UtcNowProvider = () => DateTime.UtcNow;
            }
        }

        [Fact]
        public void LocalSettings_BlocksSurviveARestartAndSoftBlocksNeverShortenThem()
        {
            var filesystem = OpenStorage();
            var internalLog = new InternalLog(new RealTimeClock());
            var settings = new LocalSettings(filesystem, internalLog);
            settings.Load("app");
            Assert.False(settings.IsBlocked);

            // After a two-hour hard block, a five-minute soft block is set. The remaining time
            // stays near two hours, because a soft block does not shorten a longer one.
            settings.UpdateBlockedHardPeriod(TimeSpan.FromHours(2));
            settings.UpdateBlockedSoftPeriod(TimeSpan.FromMinutes(5));
            Assert.InRange(settings.RemainingBlockPeriod, TimeSpan.FromMinutes(119), TimeSpan.FromHours(2));

            // A new LocalSettings on the same storage reads back the stored device id and block.
            var restarted = new LocalSettings(filesystem, internalLog);
            restarted.Load("app");
            Assert.Equal(settings.DeviceId, restarted.DeviceId);
            Assert.True(restarted.IsBlocked);
            // A hard period replaces the block even when it is shorter: here two hours become five
            // minutes.
            restarted.UpdateBlockedHardPeriod(TimeSpan.FromMinutes(5));
            Assert.InRange(restarted.RemainingBlockPeriod, TimeSpan.FromMinutes(4), TimeSpan.FromMinutes(5));
            // A soft period may lengthen the block, here from five to thirty minutes.
            restarted.UpdateBlockedSoftPeriod(TimeSpan.FromMinutes(30));
            Assert.InRange(restarted.RemainingBlockPeriod, TimeSpan.FromMinutes(29), TimeSpan.FromMinutes(30));
            // A zero hard period lifts the block entirely.
            restarted.UpdateBlockedHardPeriod(TimeSpan.Zero);
            Assert.False(restarted.IsBlocked);
        }
    }
}
