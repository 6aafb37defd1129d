using System;
using Telerik.Analytics.Core;
using Telerik.Analytics.Utility;

namespace Telerik.Analytics.Helpers
{
    // Times one tracking event from creation until Stop, which reports it once
    internal class Timer : ITimer
    {
        private readonly object _lock = new object();
        private readonly MonitorEx _monitor;
        private readonly Properties _properties;
        private readonly bool _isPublic;
        private readonly DateTime _startTime;
        private bool _isRunning;
        private TimeSpan _elapsed;

        // An inert timer that reports nothing
        public Timer(string name)
        {
            Name = name;
        }

        // isPublic: started through the API (reported as the API reports it), else a monitor's own lifecycle timer
        public Timer(MonitorEx monitor, string name, Properties properties, bool isPublic)
        {
            Name = name;
            _monitor = monitor;
            _properties = properties;
            _isPublic = isPublic;
            _startTime = TimeUtil.UtcNow;
            _isRunning = true;
        }

        public string Name { get; private set; }

        public TimeSpan Elapsed
        {
            get { lock (_lock) { return _isRunning ? TimeUtil.UtcNow - _startTime : _elapsed; } }
        }

        public TimeSpan Stop()
        {
            return Stop(_properties);
        }

        public TimeSpan Stop(Properties properties)
        {
            if (!Halt())
            {
                return _elapsed;
            }
            if (_isPublic)
            {
                _monitor.TrackTimingRaw(Name, _elapsed, properties);
            }
            else
            {
                _monitor.Session.AddTiming(Name, _elapsed, properties);
            }
            return _elapsed;
        }

        public TimeSpan Cancel()
        {
            return Cancel(null);
        }

        public TimeSpan Cancel(Properties properties)
        {
            Halt();
            return _elapsed;
        }

        public void Dispose()
        {
            Stop();
        }

        // Stops the timing; true only for the call that stopped it
        private bool Halt()
        {
            lock (_lock)
            {
                if (!_isRunning)
                {
                    return false;
                }
                _isRunning = false;
                _elapsed = TimeUtil.UtcNow - _startTime;
                return true;
            }
        }
    }
}
