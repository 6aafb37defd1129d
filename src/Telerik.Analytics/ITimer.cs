using System;

namespace Telerik.Analytics
{


    /// <summary>
    /// Represents a timer-based stop watch associated with specific tracking event. Usually created via <see cref="Telerik.Analytics.IMonitor.TrackTimingStart(string)"/> 
    /// </summary>
    public interface ITimer : IDisposable
    {
        /// <summary>
        /// A name of the tracking timing event
        /// </summary>
        string Name { get; }

        /// <summary>
        /// Stops the timer and reports the tracking timing event with information on duration.
        /// </summary>
        TimeSpan Stop();

        /// <summary>
        /// Stops the timer and reports the tracking timing event with information on duration, and with additional properties.
        /// </summary>
        TimeSpan Stop(Properties properties);

        /// <summary>
        /// Stops the timer cancelling the tracking timing event.
        /// </summary>
        TimeSpan Cancel();

        /// <summary>
        /// Stops the timer cancelling the tracking timing event.
        /// </summary>
        TimeSpan Cancel(Properties properties);

        /// <summary>
        /// Gets the tracking timing event time span so far.
        /// </summary>
        TimeSpan Elapsed { get; }
    };


}
