/*
 * Serializes as an object with one property, whose name and value are this event's Name and Value.
 */
using Telerik.Analytics.Interfaces;
using Telerik.Analytics.Json;
using Telerik.Analytics.Utility;

namespace Telerik.Analytics.Data
{
    internal class InternalEvent : IJsonSerializable
    {
        public string Name { get; set; }
        public string Value { get; set; }

        public void JsonSerialize(JsonSerializer json)
        {
            json.BeginObject()
                .AddProperty(Name, Value)
                .EndObject();
        }
    }
}
