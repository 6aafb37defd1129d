/*
 * Types that write themselves into a JsonSerializer, as Timestamp does.
 */
namespace Telerik.Analytics.Json
{
    internal interface IJsonSerializable
    {
        void JsonSerialize(JsonSerializer json);
    }
}
