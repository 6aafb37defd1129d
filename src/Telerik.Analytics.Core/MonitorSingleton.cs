namespace Telerik.Analytics.Core
{
    // The one shared monitor behind Analytics.Monitor, made on first use
    internal static class MonitorSingleton
    {
        private static readonly object Lock = new object();
        private static IMonitor _monitor;

        public static IMonitor Monitor
        {
            get
            {
                lock (Lock)
                {
                    return _monitor ?? (_monitor = new Telerik.Analytics.Monitor());
                }
            }
        }
    }
}
