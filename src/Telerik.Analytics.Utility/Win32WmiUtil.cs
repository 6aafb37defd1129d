/*
 * Reads one property from the first instance of the WMI class Win32_ComputerSystem or
 * Win32_OperatingSystem and returns it as text, or null.
 */
using System.Management;

namespace Telerik.Analytics.Utility
{

    internal class Win32WmiUtil
    {
        public static string GetComputerSystemProperty(string propertyName)
        {
            return GetProperty(propertyName, "Win32_ComputerSystem");
        }

        public static string GetOperatingSystemProperty(string propertyName)
        {
            return GetProperty(propertyName, "Win32_OperatingSystem");
        }
        static string GetProperty(string propertyName, string table)
        {
            // The whole query runs inside CodeUtil.SafeExpr with null as its fallback value.
            return CodeUtil.SafeExpr(() =>
            {
                // The name is concatenated into the WQL text, so anything but letters, digits and
                // underscores yields null.
                if (!IsPlainIdentifier(propertyName))
                    return null;
                var query = new SelectQuery("Select " + propertyName + " from " + table);
                using (var searcher = new ManagementObjectSearcher(query))
                {
                    // Returns on the first object; no objects, or a null property value, gives
                    // null.
                    foreach (var managementBaseObject in searcher.Get())
                    {
                        var rawValue = managementBaseObject.GetPropertyValue(propertyName);
                        return rawValue == null ? null : rawValue.ToString();
                    }

                }
                return null;
            }, null);
        }

        static bool IsPlainIdentifier(string name)
        {
            // Example: "Caption" and "Total_1" pass; "Name, Caption" fails on the comma and space.
            if (string.IsNullOrEmpty(name))
                return false;
            foreach (char c in name)
            {
                if (!char.IsLetterOrDigit(c) && c != '_')
                    return false;
            }
            return true;
        }
    }
}
