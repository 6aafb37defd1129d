/*
 * Checks and cleans arguments of public calls: the Is methods answer whether a value is
 * acceptable, the Sanitize methods return a value to use instead. Each takes the caller id and
 * argument name, naming the call and parameter a bad value came from.
 */
using System;

namespace Telerik.Analytics.Interfaces
{
    internal interface IArgumentChecker
    {
        bool IsNullOrInvalidOrEmpty(string callerId, string argName, string str);
        bool IsNullOrInvalidObject(string callerId, string argName, object obj);
        bool IsValidAppId(string callerId, string argName, string appId);
        bool IsValidUri(string callerId, string argName, Uri uri);
        bool IsValidGeolocation(string callerId, string argName, Geolocation location);
        bool IsValidVersion(string callerId, string argName, string version);
        bool IsValidIpAddress(string callerId, string argName, string ipAddress);

        string SanitizeEventName(string callerId, string argName, string name);
        string SanitizeString(string callerId, string argName, string str, int maxLength);
        /// <summary>
        /// The accepted range is given by min and max, as for SanitizeTimespan.
        /// </summary>
        int SanitizeValue(string callerId, string argName, int value, int min, int max);
        TimeSpan SanitizeTimespan(string callerId, string argName, TimeSpan value, TimeSpan min, TimeSpan max);
        string SanitizePath(string callerId, string argName, string path);
        Properties SanitizeProperties(string callerId, string argName, Properties properties);
        string SanitizeFormat(string callerId, string argName, string message, params object[] args);
    }
}
