namespace Telerik.Analytics
{
    /// <summary>
    /// Provides simple default logging support.
    /// </summary>
    public interface ILogger
    {
        /// <summary>
        /// Logs informative message. Set the logger via <see cref="Telerik.Analytics.IMonitor.Start(Telerik.Analytics.MonitorSettings)"/> 
        /// </summary>
        void LogInfo(string message);

        /// <summary>
        /// Logs error message. Set the logger via <see cref="Telerik.Analytics.IMonitor.Start(Telerik.Analytics.MonitorSettings)"/> 
        /// </summary>
        void LogError(string message);
    }

}
