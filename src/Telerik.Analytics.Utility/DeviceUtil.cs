namespace Telerik.Analytics.Utility
{
    internal static class DeviceUtil
    {
        // A virtual machine tells its model (e.g. "Virtual Machine", "VMware Virtual Platform")
        public static bool IsEmulator
        {
            get
            {
                string model = Win32WmiUtil.GetComputerSystemProperty("Model") ?? "";
                return model.ToLowerInvariant().Contains("virtual");
            }
        }
    }
}
