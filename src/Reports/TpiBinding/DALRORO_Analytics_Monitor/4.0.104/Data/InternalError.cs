/*
 * One entry of the monitor's own error log, written as JSON with time, location, message and
 * repeat count.
 */
using Telerik.Analytics.Interfaces;
using Telerik.Analytics.Json;
using Telerik.Analytics.Utility;

namespace Telerik.Analytics.Data
{
    internal class InternalError : IJsonSerializable
    {
        public Timestamp Time { get; set; }
        public string Location { get; set; }
        public string Message { get; set; }
        /// <summary>
        /// Number of times an error was reported at this location; InternalLog increments it.
        /// </summary>
        public int Count { get; set; }

        public void JsonSerialize(JsonSerializer json)
        {
            json.BeginObject()
                .AddProperty("at", Time)
                .AddProperty("location", Location)
                .AddProperty("message", Message)
                .AddProperty("count", (long)Count)
                .EndObject();
        }
    }
}
