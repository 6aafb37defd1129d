using System.Reflection;

namespace Telerik.Analytics.Utility
{
    internal static class AssemblyUtil
    {
        public const string EmptyVersion = "";

        public static string GetAssemblyVersion(Assembly assembly)
        {
            return assembly.GetName().Version.ToString();
        }
    }
}
