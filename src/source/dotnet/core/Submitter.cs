/*
 * Sends one serialized batch of monitor data to the analytics service and turns the HTTP reply
 * into a success flag and blocking periods in local settings. Start and Stop toggle whether Submit
 * may send. Submit builds the signed request under _lock and sends it outside the lock, so Stop
 * can cancel it mid-send, then interprets the status code and the Retry-After header. Dispose
 * releases a request that is still held.
 */
using System;
using System.Text;
using System.Net;
using Telerik.Analytics.Interfaces;
using Telerik.Analytics.Json;
using Telerik.Analytics.Network;
using Telerik.Analytics.Utility;
using Telerik.Analytics.Helpers;
using Timer = Telerik.Analytics.Helpers.Timer;

namespace Telerik.Analytics.Core
{
    internal class Submitter : IDisposable
    {
        readonly ICryptographyUtil _crypto;
        readonly ILocalSettings _localsettings;
        readonly IRichLogger _log;
        readonly object _lock = new object();

        /// <summary>
        /// Set by Start and cleared by Stop; Submit refuses to send while it is false.
        /// </summary>
        bool _isRunning;
        /// <summary>
        /// The request in flight, created and cleared under _lock so Stop can reach it to cancel;
        /// null between submissions.
        /// </summary>
        ServiceRequest _serviceRequest;

        public Submitter(ICryptographyUtil crypto, ILocalSettings localsettings, IRichLogger log)
        {
            _crypto = crypto;
            _localsettings = localsettings;
            _log = log;
        }

        public void Start()
        {
            _isRunning = true;
        }

        public void Stop(TimeSpan timeout)
        {
            lock (_lock)
            {
                _isRunning = false;
                if (_serviceRequest != null)
                {
                    _serviceRequest.Cancel(timeout);
                }
            }
        }

        /// <summary>
        /// Returns true when the data counts as delivered: on 202 Accepted, and also on 400 Bad
        /// Request, whose data cannot be repaired and is dropped. It returns false without sending
        /// when the submitter is stopped, local settings are blocked or timeout is zero or
        /// negative, and also when the request cannot be built.
        /// </summary>
        public bool Submit(MonitorSettings settings, TimeSpan timeout, string description, string content)
        {
            lock (_lock)
            {
                if (!_isRunning || _localsettings.IsBlocked || timeout <= TimeSpan.Zero)
                {
                    return false;
                }

                // detect protocol version from JSON content (data format version)
                var parser = new JsonSimpleParser(content);
                // Reads the top-level version property of the content, defaulting to 1; the result
                // selects the /api/v{n}/ path.
                var protocolVersion = parser.GetObjectPropertyValue("version", 1);

                // modify request data
                var headers = new WebHeaderCollection();
                var data = Encoding.UTF8.GetBytes(content);
                if (settings.UseHttpCompression)
                {
                    data = GZipUtil.Compress(data);
                    headers["Content-Encoding"] = "gzip";
                }
                // The signature is computed, with the product secret as key, over the bytes
                // actually sent, after any gzip step.
                var signature = _crypto.CreateSignature(settings.ProductSecret, data);
                headers["Authorization"] = String.Format("HMAC {0}", signature);
                headers["X-Date"] = TimeUtil.ToHttpFormat(TimeUtil.UtcNow);

                var endpoint = BuildMonitorEndpoint(settings, protocolVersion);

                try
                {
                    // Created inside the lock so a concurrent Stop can cancel it; SendRequest
                    // below runs outside the lock so Stop is not blocked for the whole send.
                    _serviceRequest = new ServiceRequest(settings, endpoint, headers, "application/json", data);
                }
                catch (Exception exception)
                {
                    _log.LogInfoF("{0} failed: {1}", description, exception.Message);
                    return false;
                }
            }
            var response = _serviceRequest.SendRequest(timeout);

            // analyze/handle response
            var block = TimeSpan.Zero;
            var message = string.IsNullOrEmpty(response.HeaderWarning) ? null : response.HeaderWarning;
            var extended = message == null ? "" : String.Format(": {0}", message);

            var success = false;
            switch (response.Status)
            {
                case HttpStatusCode.Accepted:

                    _log.LogInfoF("{0} sent successfully{1}", description, extended);
                    success = true;
                    break;

                case HttpStatusCode.BadRequest:

                    _log.LogErrorF("{0} is invalid: {1}", description, message ?? "unknown reason");
                    success = true; // can't repair, skip data
                    break;

                case HttpStatusCode.Forbidden:

                    // well-known response for service stop/disable:
                    _log.LogErrorF("{0} rejected by server: {1}", description, message ?? "unknown reason");
                    block = Config.BlockPeriodAfterForbidden;
                    break;

                case HttpStatusCode.ServiceUnavailable:

                    // well-known response for service maintenance
                    _log.LogInfoF("{0} will be sent later: {1}", description, message ?? "service is currently unavailable");
                    _localsettings.UpdateBlockedSoftPeriod(Config.BlockPeriodAfterServiceUnavailable);
                    break;

                default:

                    _log.LogErrorF("{0} could not be sent: {1} {2}{3}",
                        description, (int)response.Status, response.StatusDescription, extended);
                    break;
            }
            var retryAfter = response.HeaderRetryAfter;
            // Retry-After overrides the block chosen above whenever it parses as an integer, for
            // any status; otherwise the earlier value stays. For example, 403 without the header
            // gives Config.BlockPeriodAfterForbidden, while 503 with Retry-After 120 gives a hard
            // block of 120 s on top of the soft block.
            block = TimeSpan.FromSeconds(ParserUtil.ParseInt(retryAfter, (int)block.TotalSeconds));
            if (block > TimeSpan.Zero)
            {
                _localsettings.UpdateBlockedHardPeriod(block);
            }

            lock (_lock)
            {
                _serviceRequest = null;
            }
            return success;
        }

        static Uri BuildMonitorEndpoint(MonitorSettings settings, int protocolVersion)
        {
            var defaultEndpoint = settings.ServerEndpoint;
            if (defaultEndpoint == null)
            {
                var endpoint = Config.ServerEndpoint;
                defaultEndpoint = new Uri(String.Format("{0}://{1}.{2}",
                    settings.UseHttps ? "https" : "http",
                    settings.AppId,
                    endpoint));
            }
            var prefix = new Uri(defaultEndpoint, String.Format("/api/v{0}/monitordata/{1}", 
                    protocolVersion, settings.AppId));

            return prefix;
        }

        public void Dispose()
        {
            if (_serviceRequest != null)
            {
                _serviceRequest.Dispose();
            }
        }
    }
}
