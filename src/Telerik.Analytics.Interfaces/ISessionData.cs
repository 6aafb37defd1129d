/*
 * Producers call the Add methods after Start; the dispatcher, notified through IDispatcher, pulls
 * finished packets with GetNextSessionData.
 */
using System;
using Telerik.Analytics.Data;
using Telerik.Analytics.Json;

namespace Telerik.Analytics.Interfaces
{
    /// <summary>
    /// Manages collection and processing of session event data all in-memory with no storage
    /// </summary>
    internal interface ISessionData
    {
        string SessionId { get; }

        void Start(IDispatcher dispatcher, string sessionId);

        void Stop();

        void SendDataNow();

        void AddEvent(string name, Properties properties);

        void AddTiming(string name, TimeSpan elapsed, Properties properties);

        void AddValue(string name, long value, Properties properties);

        void AddException(Exception exception, string message);
        void AddExceptionRawMessage(string exceptionType, string exceptionMessage, string stacktrace, string message);

        /// <summary>
        /// In SessionData this returns null when nothing is pending, and otherwise hands over the
        /// packet and starts a new one.
        /// </summary>
        SessionDataPacket GetNextSessionData();
    }
}
