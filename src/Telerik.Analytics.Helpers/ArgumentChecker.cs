/*
 * Validates and trims the arguments of public calls. The checking methods return a flag and log an
 * error when it is false; a bad version only logs an info warning. The Sanitize methods return a
 * corrected value and log when it differs from the input, so callers get a flag or a value to act
 * on.
 */
using System;
using System.IO;
using System.Net;
using Telerik.Analytics.Interfaces;
using Telerik.Analytics.Utility;

namespace Telerik.Analytics.Helpers
{
    // Checks and sanitizes the arguments of the public calls; every problem is logged and the monitor goes on
    internal class ArgumentChecker : IArgumentChecker
    {
        /// <summary>
        /// Event names longer than 200 characters are cut, and an app id may have at most 63, the
        /// length limit of a DNS label.
        /// </summary>
        private const int MaxEventNameLength = 200;
        private const int MaxAppIdLength = 63;

        private readonly IRichLogger _log;

        public ArgumentChecker(IRichLogger log)
        {
            _log = log;
        }

        /// <summary>
        /// Uses the same test as IsNullOrInvalidObject: only null and the empty string fail, so a
        /// blank string such as " " passes.
        /// </summary>
        public bool IsNullOrInvalidOrEmpty(string callerId, string argName, string str)
        {
            return IsNullOrInvalidObject(callerId, argName, str);
        }

        public bool IsNullOrInvalidObject(string callerId, string argName, object obj)
        {
            if (obj == null || obj as string == string.Empty)
            {
                _log.LogErrorF("{0}: argument '{1}' is null or empty", callerId, argName);
                return true;
            }
            return false;
        }

        // The app id becomes a host name label: {appId}.{endpoint}
        public bool IsValidAppId(string callerId, string argName, string appId)
        {
            // Allows letters, digits and inner hyphens only. "my-app1" passes, "-app" fails on its
            // first character, and "my_app" fails in the loop at '_', which ends the loop early.
            var valid = !string.IsNullOrEmpty(appId) && appId.Length <= MaxAppIdLength &&
                        appId[0] != '-' && appId[appId.Length - 1] != '-';
            for (var i = 0; valid && i < appId.Length; i++)
            {
                var c = appId[i];
                valid = (c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z') || (c >= '0' && c <= '9') || c == '-';
            }
            return Report(valid, callerId, argName, appId);
        }

        public bool IsValidUri(string callerId, string argName, Uri uri)
        {
            // Relative URIs and other schemes, such as ftp, fail.
            var valid = uri != null && uri.IsAbsoluteUri &&
                        (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps);
            return Report(valid, callerId, argName, uri);
        }

        public bool IsValidGeolocation(string callerId, string argName, Geolocation location)
        {
            var valid = location != null &&
                        location.Latitude >= -90 && location.Latitude <= 90 &&
                        location.Longitude >= -180 && location.Longitude <= 180;
            // Bounds are inclusive, so 90,180 passes and 91,0 fails; the log shows the pair as
            // "latitude,longitude".
            return Report(valid, callerId, argName,
                location == null ? null : location.Latitude + "," + location.Longitude);
        }

        public bool IsValidVersion(string callerId, string argName, string version)
        {
            Version parsed;
            if (Version.TryParse(version ?? "", out parsed))
            {
                return true;
            }
            _log.LogInfoF("{0}: warning: argument '{1}' is not a valid version: '{2}'", callerId, argName, version);
            return false;
        }

        public bool IsValidIpAddress(string callerId, string argName, string ipAddress)
        {
            IPAddress parsed;
            // Accepts IPv4 or IPv6 text; null is checked as empty text and fails.
            return Report(IPAddress.TryParse(ipAddress ?? "", out parsed), callerId, argName, ipAddress);
        }

        public string SanitizeEventName(string callerId, string argName, string name)
        {
            // Trimming comes first, so surrounding spaces don't count toward the 200 characters.
            return SanitizeString(callerId, argName, name == null ? null : name.Trim(), MaxEventNameLength);
        }

        public string SanitizeString(string callerId, string argName, string str, int maxLength)
        {
            var result = StringUtil.Chop(str, maxLength);
            // Chop returns the input unchanged when it is null or short enough, so only a real cut
            // is logged.
            if (result != str)
            {
                _log.LogInfoF("{0}: argument '{1}' is cut to {2} characters", callerId, argName, maxLength);
            }
            return result;
        }

        public int SanitizeValue(string callerId, string argName, int value, int min, int max)
        {
            // Clamps into [min, max]: with min 0 and max 100, 150 becomes 100 and -5 becomes 0,
            // and each change is logged.
            var result = Math.Min(Math.Max(value, min), max);
            if (result != value)
            {
                _log.LogInfoF("{0}: argument '{1}' is changed from {2} to {3}", callerId, argName, value, result);
            }
            return result;
        }

        public TimeSpan SanitizeTimespan(string callerId, string argName, TimeSpan value, TimeSpan min, TimeSpan max)
        {
            var result = value < min ? min : value > max ? max : value;
            if (result != value)
            {
                _log.LogInfoF("{0}: argument '{1}' is changed from {2} to {3}", callerId, argName, value, result);
            }
            return result;
        }

        public string SanitizePath(string callerId, string argName, string path)
        {
            if (path == null)
            {
                return null;
            }
            // Splitting at every invalid path character and joining the pieces drops those
            // characters, e.g. a tab in "a\tb" gives "ab".
            var result = string.Concat(path.Split(Path.GetInvalidPathChars()));
            if (result != path)
            {
                _log.LogInfoF("{0}: argument '{1}' is changed to '{2}'", callerId, argName, result);
            }
            return result;
        }

        // A copy, where a missing value becomes empty
        public Properties SanitizeProperties(string callerId, string argName, Properties properties)
        {
            if (properties == null)
            {
                return null;
            }
            // Builds a fresh instance, so later changes to the caller's object don't reach it;
            // nothing is logged here.
            var result = new Properties();
            foreach (var item in properties.Items)
            {
                result.Add(item.Key, item.Value ?? "");
            }
            return result;
        }

        public string SanitizeFormat(string callerId, string argName, string message, params object[] args)
        {
            try
            {
                // "{0} pages" with 12 gives "12 pages". A bad pattern such as "{1}" with one
                // argument throws, and the message is then returned as given.
                return string.Format(message, args);
            }
            catch (Exception ex)
            {
                _log.LogErrorF("{0}: argument '{1}' is not a valid format: {2}", callerId, argName, ex.Message);
                return message;
            }
        }

        private bool Report(bool valid, string callerId, string argName, object value)
        {
            if (!valid)
            {
                _log.LogErrorF("{0}: argument '{1}' is invalid: '{2}'", callerId, argName, value);
            }
            return valid;
        }
    }
}
