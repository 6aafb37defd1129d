/*
 * Implements a lock on a data file through marker files in the same file system. LockFileNaming
 * builds and parses marker names made of the basename, _lock, 8 random owner characters, an
 * underscore and an expiry in UTC milliseconds. LockableFile holds the lock only while exactly one
 * such marker exists and it is the one this instance created. TryLock first deletes expired
 * markers and caps those that run further out than 24 hours, then creates a marker and keeps it
 * only if no rival appeared. The remaining members read, write, create and delete the data file
 * itself through the same file system.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Telerik.Analytics.Interfaces;
using Telerik.Analytics.Utility;

namespace Telerik.Analytics.Storage
{
    internal static class LockFileNaming
    {
        const int OwnerIdLength = 8;
        const string OwnerIdChars = "0123456789abcdefghijklmnopqrstuvwxyz";

        const string TokenLock = "_lock";

        /// <summary>
        /// For basename data the result is data_lock, eight characters from OwnerIdChars, an
        /// underscore and the expiry in milliseconds; the random part keeps markers from concurrent
        /// lockers distinct.
        /// </summary>
        public static string FormatLockName(string basename, TimeSpan locktime)
        {
            var sb = new StringBuilder();
            sb.Append(basename);
            sb.Append(TokenLock);
            for (var i = 0; i < OwnerIdLength; i++)
            {
                sb.Append(OwnerIdChars[RandomUtil.Next(0, OwnerIdChars.Length)]);
            }
            sb.Append("_");
            sb.Append(CalcExpireInMillisec(locktime));
            var filename = sb.ToString();
            return filename;
        }

        /// <summary>
        /// Keeps everything before the expiry digits and appends a new expiry computed from now, so
        /// the owner part stays the same; returns null when the name is not a lock name.
        /// </summary>
        public static string FormatLockNameChangeExpire(string filename, TimeSpan locktime)
        {
            var pos = FindExpiryPosition(filename);
            if (pos <= 0) { return null; }
            var name = filename.Substring(0, pos);
            var result = string.Format("{0}{1}", name, CalcExpireInMillisec(locktime));
            return result;
        }

        /// <summary>
        /// Reads the expiry digits as UTC milliseconds (times 10000 gives ticks) and subtracts now.
        /// A name that is not a lock name gives zero, and digits that fail to parse become 0, which
        /// yields a large negative result that CleanupLockFiles deletes as expired.
        /// </summary>
        public static TimeSpan RemainingLockTime(string filename)
        {
            var pos = FindExpiryPosition(filename);
            if (pos <= 0) { return TimeSpan.Zero; } 
            var valueString = filename.Substring(pos);
            var valueMillis = ParserUtil.ParseLong(valueString, 0);
            // Specify explicit timezone! 
            var valueFT = valueMillis * 10000;
            var remaining = new DateTime(valueFT, DateTimeKind.Utc) - TimeUtil.UtcNow;
            return remaining;
        }

        public static string GetSearchPatternForLock(string basename)
        {
            return string.Format("{0}{1}*", basename, TokenLock);
        }

        public static bool IsLockName(string filename)
        {
            var pos = FindExpiryPosition(filename);
            return pos > 0;
        }

        static long CalcExpireInMillisec(TimeSpan locktime)
        {
            var lockend = TimeUtil.UtcNow + locktime;
            var result = lockend.Ticks / 10000; // Convert to milliseconds
            return result;
        }

        /// <summary>
        /// Returns the index of the first expiry digit, or -1. It takes the last _lock, ignoring
        /// case, and requires at least one character before it, then 8 owner characters, an
        /// underscore and a digit; the length check ensures the underscore and one digit exist
        /// before they are read.
        /// </summary>
        static int FindExpiryPosition(string filename)
        {
            if (filename == null) { return -1; }

            var pos = filename.LastIndexOf(TokenLock, StringComparison.OrdinalIgnoreCase);
            if (pos <= 0) { return -1; }

            pos += TokenLock.Length;
            if (pos + OwnerIdLength + 2 > filename.Length) { return -1; }
            for (var i = 0; i < OwnerIdLength; i++)
            {
                var ownerIdChars = OwnerIdChars;
                if (ownerIdChars.IndexOf(filename[pos++]) < 0) { return -1; }
            }
            if (filename[pos++] != '_') { return -1; }
            if (!Char.IsDigit(filename[pos])) { return -1; }
            return pos;
        }
    }

    internal class LockableFile
    {
        static readonly TimeSpan MaxTimeBetweenTryLockAttempts = TimeSpan.FromMilliseconds(20);
        static readonly TimeSpan MaxLocktime = TimeSpan.FromHours(24);

        readonly IFileSystem _filesystem;
        readonly string _basename;
        string _lockname;
        readonly string _lockSearchPattern;

        public LockableFile(IFileSystem filesystem, string filename)
        {
            _filesystem = filesystem;
            _basename = Path.GetFileNameWithoutExtension(filename) ?? "";

            _lockSearchPattern = LockFileNaming.GetSearchPatternForLock(_basename);
            _lockname = null;
            Filename = filename;
        }
        
        public string Filename { get; private set; }

        /// <summary>
        /// Returns true if this instance already holds the lock or wins it now. Each attempt
        /// creates a candidate marker and keeps it only if it is the single marker present; if a
        /// rival created one at the same moment, the candidate is deleted and a short random pause
        /// spreads out the retries. It gives up when another marker exists, the file system is
        /// closed or the marker cannot be created.
        /// </summary>
        public bool TryLock(TimeSpan locktime)
        {
            CleanupLockFiles();
            if (IsLocked)
            {
                return true;
            }
            while (_filesystem.IsOpen && !IsLockedByAny())
            {
                var lockname = LockFileNaming.FormatLockName(_basename, locktime);
                if (!_filesystem.CreateFile(lockname))
                {
                    return false;
                }
                if (IsLockedOnlyBy(lockname))
                {
                    _lockname = lockname;
                    return true;
                }
                _filesystem.DeleteFile(lockname);
                Thread.Sleep(RandomUtil.Next(1, (int)MaxTimeBetweenTryLockAttempts.TotalMilliseconds));
            }
            return false;
        }

        public void Unlock()
        {
            if (!IsLocked)
            {
                return;
            }
            _filesystem.DeleteFile(_lockname);
            _lockname = null;
        }

        /// <summary>
        /// True only when the one marker on disk is this instance's; while two markers exist, even
        /// briefly, no instance counts as holding the lock.
        /// </summary>
        public bool IsLocked
        {
            get { return IsLockedOnlyBy(_lockname); }
        }

        /// <summary>
        /// Taken from the first marker found, not necessarily this instance's; zero when none
        /// exists.
        /// </summary>
        public TimeSpan RemainingLockTime
        {
            get
            {
                var files = _filesystem.GetFiles(_lockSearchPattern);
                var filename = files.Length == 0 ? null : files[0];
                var result = LockFileNaming.RemainingLockTime(filename);
                return result;
            }
        }

        /// <summary>
        /// Extends the lock this instance holds when its remaining time is shorter than locktime.
        /// The new marker is created before the old one is deleted, so a marker exists throughout
        /// and others keep seeing the lock as taken.
        /// </summary>
        public void EnsureMinimumRemainingLockTime(TimeSpan locktime)
        {
            if (!IsLocked)
            {
                return;
            }
            if (locktime <= RemainingLockTime)
            {
                return;
            }
            var newname = LockFileNaming.FormatLockNameChangeExpire(_lockname, locktime);
            if (_filesystem.CreateFile(newname))
            {
                var oldname = _lockname;
                _lockname = newname;
                _filesystem.DeleteFile(oldname);
            }
        }

        public bool WriteAllText(string text)
        {
            return _filesystem.WriteAllText(Filename, text);
        }

        public string ReadAllText()
        {
            return _filesystem.ReadAllText(Filename);
        }

        public string[] ReadAllTextLines()
        {
            return StringUtil.Split(ReadAllText(), StringUtil.NewLine);
        }

        public bool Exists()
        {
            return _filesystem.FileExists(Filename);
        }

        public bool Create()
        {
            return _filesystem.CreateFile(Filename);
        }

        public void Delete()
        {
            _filesystem.DeleteFile(Filename);
        }

        bool IsLockedByAny()
        {
            var result = _filesystem.GetFiles(_lockSearchPattern).Length > 0;
            return result;
        }

        bool IsLockedOnlyBy(string lockname)
        {
            var files = _filesystem.GetFiles(_lockSearchPattern);
            var result = files.Length == 1 && files[0] == lockname;
            return result;
        }

        /// <summary>
        /// Markers claiming more than MaxLocktime remaining are renamed to expire MaxLocktime from
        /// now, and expired markers are deleted, so a marker left behind blocks others for at most
        /// 24 hours.
        /// </summary>
        void CleanupLockFiles()
        {
            var files = _filesystem.GetFiles(_lockSearchPattern);
            foreach (var filename in files)
            {
                var remaining = LockFileNaming.RemainingLockTime(filename);
                if (remaining > MaxLocktime)
                {
                    var newname = LockFileNaming.FormatLockNameChangeExpire(filename, MaxLocktime);
                    _filesystem.CreateFile(newname);
                    _filesystem.DeleteFile(filename);
                }
                else if (remaining <= TimeSpan.Zero)
                {
                    _filesystem.DeleteFile(filename);
                }
            }
        }
    }
}
