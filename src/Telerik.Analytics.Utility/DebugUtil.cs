/*
 * An empty static class; it declares no members to call.
 */
namespace Telerik.Analytics.Utility
{
    internal static class DebugUtil
    {
    }
}
