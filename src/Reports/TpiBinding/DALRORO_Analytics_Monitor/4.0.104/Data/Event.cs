/*
 * Describes one tracked event, timing or value and writes it as JSON whose fields depend on its
 * type; only plain events take part in uniqueness tracking.
 */
using System;
using Telerik.Analytics.Interfaces;
using Telerik.Analytics.Json;
using Telerik.Analytics.Cardinality;

namespace Telerik.Analytics.Data
{
    internal class Event : IJsonSerializable
    {
        public string Name { get; set; }
        public EventType Type { get; set; }
        public Timestamp Time { get; set; }
        public Properties EventProperties { get; set; }
        public UniquenessMask UniqueMask { get; set; }
        public long Value { get; set; }

        public void JsonSerialize(JsonSerializer json)
        {
            json
                .BeginObject()
                .AddProperty("name", Name);
            // Any other type writes only the name and properties.
            switch (Type)
            {
                case EventType.Event:
                    json
                        .AddProperty("is", "event")
                        .AddProperty("at", Time)
                        .AddPropertyIfNotZero("umask", (long)UniqueMask);
                    break;
                // Timing and value entries both carry Value, written as elapsed or as value
                // respectively.
                case EventType.Timing:
                    json
                        .AddProperty("is", "timing")
                        .AddProperty("at", Time)
                        .AddProperty("elapsed", Value);
                    break;
                case EventType.Value:
                    json
                        .AddProperty("is", "value")
                        .AddProperty("at", Time)
                        .AddProperty("value", Value);
                    break;
            }
            json
                .AddProperty("properties", EventProperties)
                .EndObject();
        }

        public void CreateUniqueMask(IUniquenessTracker tracker)
        {
            // Each call records the name as seen and changes what later calls return, so call it
            // once per event.
            if (Type == EventType.Event)
            {
                UniqueMask = tracker.Track("E" + Name);
            }
        }
    }
}
