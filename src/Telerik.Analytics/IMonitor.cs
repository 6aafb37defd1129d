using System;

namespace Telerik.Analytics
{
    /// <summary>
    /// Provides methods for tracking the application.
    /// </summary>
    public interface IMonitor
    {
        /// <summary>
        /// Gets the <see cref="IMonitor.DeviceId"/> in string format.
        /// </summary>
        string DeviceId { get; }

        /// <summary>
        /// Disable the loop and any further attempts to response/track data 
        /// </summary>
        void Disable();

        /// <summary>
        /// Gets a value indicating whether this <see cref="IMonitor.IsStarted"/> is started.
        /// </summary>
        bool IsStarted { get; }

        /// <summary>
        /// Requests session to be started. This will validate the AppId, send appropriate environment data unless it has been done on the previous run.
        /// </summary>
        /// <param name="appId">Your application unique Id</param>
        IMonitor Start(string appId);

        /// <summary>
        /// Requests session to be started. This will validate the AppId, send appropriate environment data unless it has been done on the previous run.
        /// </summary>
        IMonitor Start(MonitorSettings settings);

        /// <summary>
        /// Stops the session and ends the updates to the backend
        /// </summary>
        void Stop();

        /// <summary>
        /// Stops the session processing with completion timeout.
        /// </summary>
        void Stop(TimeSpan waitForCompletion);

        /// <summary>
        /// Record an event has been occured. Note the server cardinality limits
        /// </summary>
        IMonitor TrackEvent(string name);

        /// <summary>
        /// Record an event has been occured. Note the server cardinality limits
        /// </summary>
        IMonitor TrackEvent(string name, Properties properties);

        /// <summary>
        /// Record an exception occured. The message is automatically extracted from the exception
        /// </summary>
        IMonitor TrackException(Exception exception);

        /// <summary>
        /// Record an exception occured with a given message. Note the server cardinality limits
        /// </summary>
        IMonitor TrackException(Exception exception, string message);

        /// <summary>
        /// Record an exception occured with a given message format. Note the server cardinality limits
        /// </summary>
        IMonitor TrackException(Exception exception, string format, params object[] args);

        /// <summary>
        /// Record an exception occured using raw data to prevent exception serialization. Note the server cardinality limits
        /// </summary>
        IMonitor TrackExceptionRaw(string exceptionType, string exceptionMessage, string stacktrace, string message);

        /// <summary>
        /// Record the starting of a given event, ended with <see cref="Telerik.Analytics.ITimer.Stop()"/>. Note the server cardinality limits
        /// </summary>
        ITimer TrackTimingStart(string name);

        ITimer TrackTimingStart(string name, Properties properties);

        /// <summary>
        /// Record an event with it's duration elapsed. Note the server cardinality limits
        /// </summary>
        IMonitor TrackTimingRaw(string name, TimeSpan elapsed);

        /// <summary>
        /// Record an event with it's duration elapsed and optional properties
        /// </summary>
        IMonitor TrackTimingRaw(string name, TimeSpan elapsed, Properties properties);

        /// <summary>
        /// Record a numeric value associated with the event name
        /// </summary>
        IMonitor TrackValue(string name, long value);

        /// <summary>
        /// Record a numeric value associated with the event name and with optional properties
        /// </summary>
        IMonitor TrackValue(string name, long value, Properties properties);
    }
}
