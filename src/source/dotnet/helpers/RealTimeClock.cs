/*
 * Produces timestamps made of a sequence number, which Stop resets to zero, and the milliseconds
 * elapsed since Start. Elapsed is zero whenever the clock is not running, and TurnBackTheTime
 * moves the start point so that a given duration is left out of later elapsed values.
 */
using System;
using System.Threading;
using Telerik.Analytics.Interfaces;
using Telerik.Analytics.Data;
using Telerik.Analytics.Utility;

namespace Telerik.Analytics.Helpers
{
    /// <summary>
    /// A precise real time clock, used for timestamps and dispatch of activities.
    /// </summary>
    internal class RealTimeClock : IRealTimeClock
    {
        bool _isRunning;
        long _starttime;
        int _sequenceNumber;

        public void Start()
        {
            _starttime = TimestampInMillisec;
            StartTimeLocal = new DateTime(_starttime * TimeSpan.TicksPerMillisecond).ToLocalTime();
            _isRunning = true;
        }

        public void Stop()
        {
            _isRunning = false;
            _sequenceNumber = 0;
        }

        public DateTime StartTimeLocal { get; private set; }

        public long Elapsed
        {
            get
            {
                return _isRunning ? TimestampInMillisec - _starttime : 0;
            }
        }

        public void TurnBackTheTime(TimeSpan duration)
        {
            // Adding to the start shrinks Elapsed: start 1000, now 5000 and duration 3000 give a
            // start of 4000 and an Elapsed of 1000.
            _starttime += (long)duration.TotalMilliseconds;
        }

        public Timestamp GetTimestamp()
        {
            // The interlocked increment gives concurrent callers distinct, increasing numbers; the
            // first after Stop is 1.
            var sn = Interlocked.Increment(ref _sequenceNumber);
            
            return new Timestamp(sn, Elapsed);
        }

        /// <remarks>
        /// This is the same GetTimestamp() without advancing the sequence number
        /// </remarks>
        public Timestamp GetInternalTimestamp()
        {
            return new Timestamp(_sequenceNumber, Elapsed);
        }

        static long TimestampInMillisec
        {
            get
            {
                var ms = TimeUtil.UtcNow.Ticks / TimeSpan.TicksPerMillisecond;
                return ms;
            }
        }
    }
}
