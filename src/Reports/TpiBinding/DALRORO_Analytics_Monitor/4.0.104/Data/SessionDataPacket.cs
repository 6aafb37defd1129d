/*
 * Holds one part of a session's events and errors and serializes it into the upload JSON, together
 * with monitor, product and session settings. Part 0 also carries device, start-number,
 * session-property and environment data. Serializing drains the internal log passed in.
 */
using System.Collections.Generic;
using Telerik.Analytics.Interfaces;
using Telerik.Analytics.Json;
using Telerik.Analytics.Utility;
using Telerik.Analytics.Cardinality;

namespace Telerik.Analytics.Data
{
    internal class SessionDataPacket
    {
        /// <summary>
        /// A field rather than a property because LastEvent is a struct: callers can set its
        /// members in place, which a property getter's copy would not allow.
        /// </summary>
        public LastEvent LastEvent;
        public int Part { get; set; }
        public long Elapsed { get; set; }
        public bool Stop { get; set; }
        public UniquenessMask UniqueMask { get; set; }
        public int EstimatedJsonSerializedSize { get; set; }
        public bool IsLastEventNeeded { get; set; }
        public readonly IList<Event> Events = new List<Event>();
        public readonly IList<Error> Errors = new List<Error>();

        public SessionDataPacket()
        {
            // -1 marks a packet without an assigned part, which HasData treats as empty.
            Part = -1;
        }

        public bool HasData
        {
            get
            {
                // Needs an assigned part and at least one event or error; Elapsed, Stop or
                // LastEvent alone do not count.
                return (Part >= 0 && (Events.Count > 0 || Errors.Count > 0));
            }
        }

        public string JsonSerialize(IInternalLog internallog, 
            IEnvironmentInfo environment,
            ILocalSettings localsettings,
            IRealTimeClock clock,
            MonitorSettings settings,
            string sessionId)
        {
            var json = new JsonSerializer();
            // The session object opened here stays open for location, lastevent and common.
            json.BeginObject()
                .AddProperty("version", 1L)
                .BeginObject("monitor")
                    .AddProperty("type", "dotnet")
                    .AddProperty("version", "4.0.104")
                .EndObject()
                .BeginObject("product")
                    .AddProperty("id", settings.AppId)
                    .AddProperty("version", settings.ProductVersion)
                .EndObject()
                .BeginObject("session")
                    .AddProperty("id", sessionId)
                    .AddProperty("part", (long)Part)
                    .AddProperty("started", TimeUtil.ToLocalIso8601(clock.StartTimeLocal))
                    .AddProperty("internal", settings.IsInternalData)
                    .AddProperty("elapsed", Elapsed)
                    .AddPropertyIfNotEmpty("ip", settings.ClientIp)
                    .AddProperty("super", settings.SuperProperties)
                    .AddPropertyIfNotFalse("stop", Stop);

            // Location
            if (settings.Location != null)
            {
                json.BeginObject("location")
                        .AddProperty("latitude", settings.Location.Latitude)
                        .AddProperty("longitude", settings.Location.Longitude)
                    .EndObject();

            }

            if (LastEvent.Exists)
            {
                json.BeginObject("lastevent")
                        .AddProperty("name", LastEvent.Name)
                        .AddProperty("at", LastEvent.Time)
                    .EndObject();
            }

            // Only part 0 writes the common block, so only part 0 carries the session-level umask.
            if (Part == 0)
            {
                json.BeginObject("common")
                    .AddProperty("deviceid", localsettings.DeviceId)
                    .AddProperty("startnumber", (long)localsettings.StartNumber)
                    .AddPropertyIfNotZero("umask", (long)UniqueMask)
                    .AddProperty("properties", settings.SessionProperties)
                    .AddProperty("environment", environment)
                    .EndObject();
            }

            // This EndObject closes session; events, errors and internal follow at top level.
            // InternalLog.JsonSerialize clears its collections, so a second call sends no earlier
            // internal entries.
            json
                    .EndObject()
                    .AddProperty("events", Events)
                    .AddProperty("errors", Errors)
                    .AddProperty("internal", internallog)
                    .EndObject();

            string result = json.ToString();
            return result;
        }
    }
}
