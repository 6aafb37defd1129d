/*
 * Collects the monitor's own errors and events in memory under one lock and writes them as JSON.
 * Errors are grouped by location, keeping the first message and counting repeats. Serializing
 * writes everything and then empties both collections, so each entry is sent once.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Telerik.Analytics.Interfaces;
using Telerik.Analytics.Json;
using Telerik.Analytics.Utility;

namespace Telerik.Analytics.Data
{
    internal class InternalLog : IInternalLog, IJsonSerializable
    {
        private const int MaxInfoLength = 1000;
        private readonly IRealTimeClock _clock;
        private readonly object _lock = new object();
        /// <summary>
        /// Keyed by location; later errors at a known location only raise its Count.
        /// </summary>
        private readonly Dictionary<string, InternalError> _errors = new Dictionary<string, InternalError>();
        private readonly List<InternalEvent> _events = new List<InternalEvent>();

        public InternalLog(IRealTimeClock clock)
        {
            _clock = clock;
        }

        public void TrackEvent(string name, string value)
        {
            lock (_lock)
            {
                var e = new InternalEvent
                    {
                        Name = name,
                        Value = value
                    };
                _events.Add(e);
            }
        }

        public void TrackEvent(string name, int value)
        {
            TrackEvent(name, value.ToString());
        }

        public void TrackEvent(string name, bool value)
        {
            TrackEvent(name, value.ToString());
        }

        public void TrackError(string location, string message)
        {
            lock (_lock)
            {
                if (!_errors.ContainsKey(location))
                {
                    // A 1500-character message becomes its first 1000 characters plus " [+500]".
                    if (message.Length > MaxInfoLength)
                    {
                        message = string.Format("{0} [+{1}]",
                                                message.Substring(0, MaxInfoLength),
                                                message.Length - MaxInfoLength);
                    }
                    // Line breaks become spaces so the message stays on one line.
                    message = message.Replace("\n", " ").Replace("\r", " ");

                    _errors[location] = new InternalError
                        {
                            Time = _clock.GetInternalTimestamp(),
                            Location = location,
                            Message = message,
                        };
                }
                // A new entry starts at zero, so the first report leaves Count at 1.
                _errors[location].Count++;
            }
        }

        public void TrackException(string location, Exception ex)
        {
            if (ex == null)
            {
                return;
            }

            if (ex is System.Threading.ThreadAbortException)
            {
                // Ignore thread aborts since these are not errors we want to track
                return;
            }

            // Builds Type:Message followed directly by the stack trace. Each part has its own
            // fallback, and an empty message becomes ":?".
            var message = new StringBuilder()
                .Append(CodeUtil.SafeExpr(() => ex.GetType().Name, "?"))
                .Append(CodeUtil.SafeExpr(() => string.IsNullOrEmpty(ex.Message) ? ":?" : ":" + ex.Message.Trim(), "!?"))
                .Append(CodeUtil.SafeExpr(() => ex.StackTrace, " at ?"))
                .ToString();
            try
            {
                TrackError(location, message);
            }
            catch
            {
                // If recording fails, the original location is logged as the message under the
                // InternalLog location.
                CodeUtil.SafeAction(() => TrackError("InternalLog", location));
            }
        }

        public void JsonSerialize(JsonSerializer json)
        {
            lock (_lock)
            {
                json.BeginObject()
                    .AddProperty("errors", _errors.Values)
                    .AddProperty("events", _events)
                    .EndObject();

                // Cleared inside the same lock as the write, so entries added concurrently go into
                // the next batch instead of being lost.
                _errors.Clear();
                _events.Clear();
            }
        }
    }
}
