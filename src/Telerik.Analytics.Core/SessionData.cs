/*
 * Collects tracked events, timings, values and errors into the current SessionDataPacket and
 * signals the dispatcher to pull it: at Start, after every error, and whenever the estimated JSON
 * size exceeds Config.DispatchPayloadSizeMaximum. The dispatcher then calls GetNextSessionData,
 * which hands over the filled packet and installs a fresh one numbered one part higher. Each item
 * gets a uniqueness mask from the tracker, and items queued before Start get theirs recomputed
 * once the tracker starts. SendDataNow uses the dispatcher set in Start, so Start must precede any
 * call that sends.
 */
using System;
using Telerik.Analytics.Data;
using Telerik.Analytics.Helpers;
using Telerik.Analytics.Interfaces;

namespace Telerik.Analytics.Core
{
    // Accepts tracking events, automatically requests dispatch of the pending data when the estimated payload grows too large
    // This class is thread-safe: all public methods acquire a lock to operate
    internal class SessionData : ISessionData
    {
        readonly object _lock = new object();
        readonly ICryptographyUtil _crypto;
        readonly IRealTimeClock _clock;
        readonly IUniquenessTracker _tracker;

        IDispatcher _dispatcher;
        SessionDataPacket _packet;
        /// <summary>
        /// Last Event-type item added so far; it becomes the reported value at the next handover.
        /// </summary>
        LastEvent _lastEventTracked;
        /// <summary>
        /// Value attached to the packet being handed over, so each packet carries the last event as
        /// of the previous handover rather than its own.
        /// </summary>
        LastEvent _lastEventReported;
        public SessionData(ICryptographyUtil crypto, IRealTimeClock clock, IUniquenessTracker tracker)
        {
            _crypto = crypto;
            _clock = clock;
            _tracker = tracker;
            _packet = new SessionDataPacket();
        }
        public string SessionId { get; private set; }

        public void Start(IDispatcher dispatcher, string sessionId)
        {
            lock (_lock)
            {
                _dispatcher = dispatcher;
                SessionId = sessionId;
                _clock.Start();
                _tracker.Start();
                // Masks of items queued before the session started are recomputed with the
                // now-started tracker.
                foreach (Event ev in _packet.Events)
                {
                    ev.CreateUniqueMask(_tracker);
                }
                foreach (Error ex in _packet.Errors)
                {
                    ex.CreateUniqueMask(_tracker);
                }

                // A new session restarts part numbering at 0 and clears any Stop flag left from a
                // previous session.
                _packet.Part = 0;
                _packet.Stop = false;
                _packet.UniqueMask = _tracker.Track("Session");
                // Nothing has been reported in this session yet, so the first packet carries an
                // empty last event.
                _lastEventReported.Clear();
                // Requests dispatch at once so the session start goes out without waiting for
                // events.
                SendDataNow();
            }
        }
        public void Stop()
        {
            lock (_lock)
            {
                // Only flags the packet; nothing is sent until the dispatcher next pulls data.
                _packet.Stop = true;
                _tracker.Stop();
            }
        }
        public void SendDataNow()
        {
            lock (_lock)
            {
                // Notification only; the dispatcher pulls the packet later through
                // GetNextSessionData.
                _dispatcher.NotifyNextSessionDataReady();
            }
        }

        public void AddEvent(string name, Properties properties)
        {
            AddEvent(new Event
            {
                Name = name,
                Type = EventType.Event,
                Time = _clock.GetTimestamp(),
                EventProperties = properties
            });
        }
        public void AddTiming(string name, TimeSpan elapsed, Properties properties)
        {
            // Fractional milliseconds are truncated: 12.9 ms is stored as 12.
            AddEvent(new Event
            {
                Name = name,
                Type = EventType.Timing,
                Time = _clock.GetTimestamp(),
                Value = (long)elapsed.TotalMilliseconds,
                EventProperties = properties
            });
        }
        public void AddValue(string name, long value, Properties properties)
        {
            AddEvent(new Event
            {
                Name = name,
                Type = EventType.Value,
                Time = _clock.GetTimestamp(),
                Value = value,
                EventProperties = properties
            });
        }

        void AddEvent(Event ev)
        {
            lock (_lock)
            {
                ev.CreateUniqueMask(_tracker);

                _packet.Events.Add(ev);
                // Timings and values leave the last-event record alone; only plain events update
                // it.
                bool isStatsEvent = ev.Type == EventType.Event;
                if (isStatsEvent)
                {
                    _packet.IsLastEventNeeded = true;
                    _lastEventTracked.Name = ev.Name;
                    _lastEventTracked.Time = ev.Time;
                }

                // Rough byte estimate: 60 per item plus name length, 15 for a properties block,
                // and 7 per property plus key and value lengths. Example: name "Open" with one
                // property "k" = "vv" adds 60+4+15+7+1+2 = 89.
                _packet.EstimatedJsonSerializedSize += 60 + ev.Name.Length;

                if (ev.EventProperties != null)
                {
                    _packet.EstimatedJsonSerializedSize += 15;
                    foreach (var property in ev.EventProperties.Items)
                    {
                        _packet.EstimatedJsonSerializedSize += 7 + property.Key.Length + property.Value.Length;
                    }
                }

                // The estimate keeps growing until GetNextSessionData swaps in a fresh packet, so
                // later adds may notify again.
                if (_packet.EstimatedJsonSerializedSize > Config.DispatchPayloadSizeMaximum)
                {
                    SendDataNow();
                }
            }
        }
        public void AddException(Exception exception, string message)
        {
            AddError(new Error(_crypto, _clock.GetTimestamp(), exception, message, 0));
        }

        public void AddExceptionRawMessage(string exceptionType, string exceptionMessage, string stacktrace, string message)
        {
            AddError(new Error(_crypto, _clock.GetTimestamp(), exceptionType, exceptionMessage, stacktrace, message, null, 0));
        }

        void AddError(Error error)
        {
            lock (_lock)
            {
                // Errors skip the size check and always request dispatch immediately.
                _packet.Errors.Add(error);
                error.CreateUniqueMask(_tracker);
                SendDataNow();
            }
        }

        // Retrieves pending data once, and resets the state
        public SessionDataPacket GetNextSessionData()
        {
            lock (_lock)
            {
                // With nothing pending, the current packet stays in place and null is returned.
                if (_packet.HasData)
                {
                    var oldPacket = _packet;

                    // Only Part is carried over; everything else in the new packet is freshly
                    // constructed.
                    _packet = new SessionDataPacket() { Part = oldPacket.Part + 1 };
                    if (oldPacket.IsLastEventNeeded)
                    {
                        // Example: packet 0 holds events A and B, so it gets the cleared value and
                        // reported becomes B; packet 1 with event C then reports B.
                        oldPacket.LastEvent = _lastEventReported;
                        _lastEventReported = _lastEventTracked;
                    }

                    // Elapsed is read at handover, not when the items were added.
                    oldPacket.Elapsed = _clock.Elapsed;

                    return oldPacket;
                }
                return null;
            }
        }



    }
}
