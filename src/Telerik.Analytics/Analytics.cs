/*
 * Public entry point exposing the process-wide monitor held by MonitorSingleton.
 */
using Telerik.Analytics.Core;
using Telerik.Analytics.Helpers;
using Telerik.Analytics.Utility;

namespace Telerik.Analytics
{
    public sealed class Analytics
    {
        public static IMonitor Monitor { get { return MonitorSingleton.Monitor; } }
    }
}
