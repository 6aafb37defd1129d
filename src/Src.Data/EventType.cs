/*
 * Kinds of tracked item: plain events, timings and numeric values.
 */
namespace Telerik.Analytics.Data
{
    internal enum EventType
    {
        Event = 0,
        Timing,
        Value
    }
}
