using System;
using System.Net;

namespace Telerik.Analytics
{
    /// <summary>
    /// Contains the settings used to start a monitor
    /// </summary>
    public sealed class MonitorSettings
    {
        /// <summary>
        /// Initializes the settings with default values for the given application
        /// </summary>
        /// <param name="appId">Your application unique Id</param>
        public MonitorSettings(string appId)
        {
            AppId = appId;
            AutoTrackUnhandledExceptions = true;
            SendInterval = TimeSpan.FromSeconds(60);
            SessionTimeout = TimeSpan.FromMinutes(30);
            StorageQuotaInMb = 10;
            UseHttps = true;
        }

        /// <summary>
        /// Your application unique Id
        /// </summary>
        public string AppId { get; private set; }

        /// <summary>
        /// Version of your application, e.g. "1.2.3.4"
        /// </summary>
        public string ProductVersion { get; set; }

        /// <summary>
        /// Secret used to sign the data sent to the server
        /// </summary>
        public string ProductSecret { get; set; }

        /// <summary>
        /// Whether unhandled exceptions are tracked automatically
        /// </summary>
        public bool AutoTrackUnhandledExceptions { get; set; }

        /// <summary>
        /// IP address reported for the client
        /// </summary>
        public string ClientIp { get; set; }

        /// <summary>
        /// Whether the data is internal (e.g. from your own testing)
        /// </summary>
        public bool IsInternalData { get; set; }

        /// <summary>
        /// Position of the device
        /// </summary>
        public Geolocation Location { get; set; }

        /// <summary>
        /// Logger receiving the monitor's messages
        /// </summary>
        public ILogger Logger { get; set; }

        /// <summary>
        /// Interval between sending the session data
        /// </summary>
        public TimeSpan SendInterval { get; set; }

        /// <summary>
        /// Server address; the default server is used when not set
        /// </summary>
        public Uri ServerEndpoint { get; set; }

        /// <summary>
        /// Properties reported once for the session
        /// </summary>
        public Properties SessionProperties { get; set; }

        /// <summary>
        /// Time a suspended application may stay away and still resume the same session
        /// </summary>
        public TimeSpan SessionTimeout { get; set; }

        /// <summary>
        /// Name of the folder inside the monitor's storage
        /// </summary>
        public string StorageFolderPrefix { get; set; }

        /// <summary>
        /// Storage quota for unsent data in MB
        /// </summary>
        public int StorageQuotaInMb { get; set; }

        /// <summary>
        /// Properties reported with every part of the session
        /// </summary>
        public Properties SuperProperties { get; set; }

        /// <summary>
        /// Whether the data is sent gzip compressed
        /// </summary>
        public bool UseHttpCompression { get; set; }

        /// <summary>
        /// Whether the default server is reached through https
        /// </summary>
        public bool UseHttps { get; set; }

        /// <summary>
        /// Proxy used for sending the data
        /// </summary>
        public IWebProxy Proxy { get; set; }
    }
}
