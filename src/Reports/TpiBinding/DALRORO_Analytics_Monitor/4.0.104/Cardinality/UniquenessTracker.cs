/*
 * Tracks which string keys have already been seen in the current day, week and month, and keeps
 * that state in a locked file. Start loads the file and keeps only the flags whose period still
 * matches today. Track reports the periods in which a key is new and then marks it as seen.
 * SaveToDisk, which Stop also calls, rewrites the file only when something changed. Throughout,
 * bit 1 stands for the day, bit 2 for the week and bit 4 for the month.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Telerik.Analytics.Helpers;
using Telerik.Analytics.Interfaces;
using Telerik.Analytics.Storage;
using Telerik.Analytics.Utility;

namespace Telerik.Analytics.Cardinality
{
    internal class UniquenessTracker : IUniquenessTracker
    {
        private readonly LockableFile _file;
        private readonly IInternalLog _internallog;
        private bool _isModified;
        /// <summary>
        /// Used both to expire the loaded flags and as the day number written back; Start resets
        /// it, so a save records the day of the last Start.
        /// </summary>
        private readonly TimeBreaker _timenow = new TimeBreaker();
        private readonly Dictionary<string, UniquenessMask> _masks = new Dictionary<string, UniquenessMask>();
        private object _lock = new object();

        public UniquenessTracker(IFileSystem filesystem, IInternalLog internallog)
        {
            _internallog = internallog;
            _file = new LockableFile(filesystem, "cardinal");
        }

        public void Start()
        {
            // Cleared before locking, so a failed lock leaves an empty state and every key then
            // looks new.
            _masks.Clear();
            _isModified = false;

            if (!_file.TryLock(TimeSpan.FromSeconds(30)))
            {
                _internallog.TrackError("UniquenessTracker.Start", "lock");
                return;
            }
            string[] lines = _file.ReadAllTextLines();
            _file.Unlock();

            // Now we no longer need to lock anymore, as we are just modifying the object locally.
            // Saving the info to disk will lock again

            // First line is the day-number for the day of this file
            _timenow.Reset();
            // The first line holds the stored day. Each bit of expires is set where that date
            // shares the day, week or month with now; a file from yesterday in the same week and
            // month gives 2|4 = 6.
            var date = new TimeBreaker(lines.Length > 0 ? ParserUtil.ParseInt(lines[0], 0) : 0);

            // Compare the dates in order to decide what masks should be used later
            var expires = (UniquenessMask)(((_timenow.DayNumber == date.DayNumber) ? 1 : 0)
                    | ((_timenow.WeekNumber == date.WeekNumber) ? 2 : 0)
                    | ((_timenow.MonthNumber == date.MonthNumber) ? 4 : 0));

            // Now we have to read the rest of the lines
            for (int n = 1; n < lines.Length; n++)
            {
                string[] elem = StringUtil.Split(lines[n], ":");
                // Reading stops at the first line without a second colon-separated part; entries
                // read before it stay loaded.
                if (elem.Length < 2)
                {
                    // The file is buggy
                    return;
                }
                // Drops flags for expired periods: a stored 7 with expires 6 keeps 6, so the key
                // counts as new for today only.
                var mask = (UniquenessMask)(ParserUtil.ParseInt(elem[0], 0) & (int)expires);
                if (mask != 0)
                {
                    var key = elem[1];
                    _masks[key] = mask;
                }
            }
        }

        public void Stop()
        {
            SaveToDisk();
        }

        public void SaveToDisk()
        {
            lock (_lock)
            {
                if (!_isModified)
                {
                    return;
                }

                var sb = new StringBuilder();
                sb.Append(_timenow.DayNumber).Append(StringUtil.NewLine);
                int n = 0;
                int max = Config.UniquenessTrackingMaxEntries;
                foreach (var key in _masks.Keys)
                {
                    // Once max entries are written, the next key ends the loop and logs the total
                    // count; which keys are kept depends on dictionary order.
                    if (n++ == max)
                    {
                        _internallog.TrackError("UniquenessTracker.SaveOverflow", _masks.Count.ToString());
                        break;
                    }
                    sb.AppendFormat("{0}:{1}{2}", (uint)_masks[key], key, StringUtil.NewLine);
                }
                var buf = sb.ToString();

                if (_file.TryLock(TimeSpan.FromSeconds(30)))
                {
                    if (!_file.WriteAllText(buf))
                    {
                        _internallog.TrackError("UniquenessTracker.SaveFail", string.Format("keys={0} len={1}", _masks.Count, buf.Length));
                    }

                    _file.Unlock();
                    // Cleared only after the lock was taken; if locking fails, the state stays
                    // modified and a later save tries again.
                    _isModified = false;
                }
            }
        }

        public UniquenessMask Track(string key)
        {
            UniquenessMask mask;
            UniquenessMask result;

            if (_masks.TryGetValue(key, out mask))
            {
                // A stored 4 (seen this month) gives 3, so the key is new for the day and for the
                // week.
                result = (UniquenessMask)(~(int)mask & 7); // Forget every flag that is already seen
                _isModified = _isModified || mask != UniquenessMask.All;
            }
            else
            {
                result = UniquenessMask.All;
                _isModified = true;
            }

            _masks[key] = UniquenessMask.All;
            return result;
        }
    }
}
