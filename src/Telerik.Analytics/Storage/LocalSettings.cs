using System;
using System.Text;
using Telerik.Analytics.Interfaces;
using Telerik.Analytics.Utility;

namespace Telerik.Analytics.Storage
{
    // Settings kept from run to run in one file: device id, start number and the end of a block on sending
    internal class LocalSettings : ILocalSettings
    {
        private readonly LockableFile _file;
        private readonly IInternalLog _internallog;
        private int _startNumber;
        private long _blockedUntil; // seconds since epoch

        public LocalSettings(IFileSystem filesystem, IInternalLog internallog)
        {
            _internallog = internallog;
            _file = new LockableFile(filesystem, "settings");
        }

        public void Load(string appId)
        {
            if (!_file.TryLock(TimeSpan.FromSeconds(30)))
            {
                _internallog.TrackError("LocalSettings.Load", "lock");
                return;
            }
            string[] lines = _file.ReadAllTextLines();
            _file.Unlock();

            // Lines: device id, start number, blocked until
            DeviceId = lines.Length > 0 ? lines[0] : null;
            _startNumber = lines.Length > 1 ? ParserUtil.ParseInt(lines[1], 0) : 0;
            _blockedUntil = lines.Length > 2 ? ParserUtil.ParseLong(lines[2], 0) : 0;

            if (string.IsNullOrEmpty(DeviceId))
            {
                // first load: take over what an older monitor left, if anything
                var v1 = new V1Storage(appId);
                DeviceId = v1.ReadCookie();
                _startNumber = v1.ReadStartCount();
                if (string.IsNullOrEmpty(DeviceId))
                {
                    DeviceId = GuidUtil.NewGuid();
                }
                Save();
            }
        }

        public string DeviceId { get; private set; }

        public int StartNumber
        {
            get { return _startNumber; }
            set
            {
                _startNumber = value;
                Save();
            }
        }

        public bool IsBlocked
        {
            get { return RemainingBlockPeriod > TimeSpan.Zero; }
        }

        public TimeSpan RemainingBlockPeriod
        {
            get
            {
                var remaining = TimeSpan.FromSeconds(_blockedUntil - TimeUtil.UtcToSeconds(TimeUtil.UtcNow));
                return remaining > TimeSpan.Zero ? remaining : TimeSpan.Zero;
            }
        }

        public void UpdateBlockedHardPeriod(TimeSpan timeFromNow)
        {
            _blockedUntil = TimeUtil.UtcToSeconds(TimeUtil.UtcNow + timeFromNow);
            Save();
        }

        // never shortens a longer block
        public void UpdateBlockedSoftPeriod(TimeSpan timeFromNow)
        {
            if (timeFromNow > RemainingBlockPeriod)
            {
                UpdateBlockedHardPeriod(timeFromNow);
            }
        }

        private void Save()
        {
            var sb = new StringBuilder()
                .Append(DeviceId).Append(StringUtil.NewLine)
                .Append(_startNumber).Append(StringUtil.NewLine)
                .Append(_blockedUntil).Append(StringUtil.NewLine);

            if (!_file.TryLock(TimeSpan.FromSeconds(30)))
            {
                _internallog.TrackError("LocalSettings.Save", "lock");
                return;
            }
            if (!_file.WriteAllText(sb.ToString()))
            {
                _internallog.TrackError("LocalSettings.SaveFail", sb.ToString());
            }
            _file.Unlock();
        }
    }
}
