/*
 * Reports a sample session: it starts a monitor, records two events, a value, a 100 ms timing and
 * a wrapped exception, then stops the monitor and prints its device id. The server and secret come
 * from the optional arguments, and the monitor's messages go to the console.
 */
using System;
using Telerik.Analytics;

namespace Example
{
    // Reports a short session to the server given as argument (e.g. http://127.0.0.1:8080/) and product secret
    internal static class Program
    {
        private static void Main(string[] args)
        {
            var monitor = new Monitor();
            // Without arguments, the local server address and a placeholder secret are used, and
            // every monitor message goes through the console logger.
            monitor.Start(new MonitorSettings("exampleapp")
            {
                ServerEndpoint = new Uri(args.Length > 0 ? args[0] : "http://127.0.0.1:8080/"),
                ProductSecret = args.Length > 1 ? args[1] : "example-secret",
                ProductVersion = "1.0.0.0",
                Logger = new ConsoleLogger()
            });

            monitor.TrackEvent("Opened");
            monitor.TrackEvent("Exported", new Properties("format", "pdf"));
            monitor.TrackValue("Pages", 12);

            var timer = monitor.TrackTimingStart("Export");
            System.Threading.Thread.Sleep(100);
            timer.Stop();

            try
            {
                try
                {
                    throw new System.IO.IOException("disk full");
                }
                catch (Exception inner)
                {
                    // Wrapping gives the tracked exception an inner exception, so the reported
                    // error carries a nested cause.
                    throw new InvalidOperationException("export failed", inner);
                }
            }
            catch (Exception exception)
            {
                monitor.TrackException(exception, "while exporting");
            }

            monitor.Stop();
            Console.WriteLine("DeviceId: {0}", monitor.DeviceId);
        }
    }

    internal class ConsoleLogger : ILogger
    {
        public void LogInfo(string message)
        {
            Console.WriteLine("info: " + message);
        }

        public void LogError(string message)
        {
            Console.WriteLine("error: " + message);
        }
    }
}
