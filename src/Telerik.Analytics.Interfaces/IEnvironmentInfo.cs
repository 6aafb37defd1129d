/*
 * Marks environment data that is written out as JSON; it adds no members.
 */
using Telerik.Analytics.Json;

namespace Telerik.Analytics.Interfaces
{
    internal interface IEnvironmentInfo : IJsonSerializable
    {
    }
}
