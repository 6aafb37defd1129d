/*
 * Self-diagnostics log of named events with string, int or bool values, plus errors and exceptions
 * by location, serializable to JSON.
 */
using System;
using Telerik.Analytics.Json;

namespace Telerik.Analytics.Interfaces
{
    internal interface IInternalLog : IJsonSerializable
    {
        void TrackEvent(string name, string value);
        void TrackEvent(string name, int value);
        void TrackEvent(string name, bool value);
        void TrackError(string location, string message);
        void TrackException(string location, Exception ex);
    }
}
