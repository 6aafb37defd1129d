/*
 * Sends one body by HTTP POST and turns each outcome into a ServiceResponse: either a reply,
 * including an error status, or a message when no reply arrives. SendRequest blocks until the
 * exchange ends. Cancel aborts the request and can wait on the completion event that SendRequest
 * sets on exit.
 */
using System;
using System.Net;
using System.Threading;
using Telerik.Analytics.Utility;

namespace Telerik.Analytics.Network
{
    // One POST of a body to the server, which can be cancelled while in flight
    internal class ServiceRequest : IDisposable
    {
        private readonly HttpWebRequest _request;
        private readonly byte[] _body;
        /// <summary>
        /// Set when SendRequest finishes, however it ends; Dispose closes it.
        /// </summary>
        private readonly ManualResetEvent _completed = new ManualResetEvent(false);
        private ServiceResponseState _state = ServiceResponseState.NotStarted;

        public ServiceRequest(MonitorSettings settings, Uri endpoint, WebHeaderCollection headers, string contentType, byte[] body)
        {
            _request = (HttpWebRequest)WebRequest.Create(endpoint);
            _request.Method = "POST";
            _request.Headers = headers;
            _request.ContentType = contentType;
            if (settings.Proxy != null)
            {
                _request.Proxy = settings.Proxy;
            }
            _body = body;
        }

        public ServiceResponse SendRequest(TimeSpan timeout)
        {
            _state = ServiceResponseState.Started;
            try
            {
                // Timeout covers getting the stream and the response, and ReadWriteTimeout covers
                // writing and reading, both in milliseconds: 30 seconds gives 30000.
                _request.Timeout = (int)timeout.TotalMilliseconds;
                _request.ReadWriteTimeout = (int)timeout.TotalMilliseconds;
                // The length has to be set before the request stream is opened.
                _request.ContentLength = _body.Length;
                using (var stream = _request.GetRequestStream())
                {
                    stream.Write(_body, 0, _body.Length);
                }
                using (var response = (HttpWebResponse)_request.GetResponse())
                {
                    return new ServiceResponse(response);
                }
            }
            catch (WebException ex)
            {
                // Error statuses such as 403 or 503 arrive as a WebException with a response,
                // which still yields its status; failures without a reply yield only the message.
                var response = ex.Response as HttpWebResponse;
                if (response == null)
                {
                    return new ServiceResponse(ex.Message);
                }
                using (response)
                {
                    return new ServiceResponse(response);
                }
            }
            catch (Exception ex)
            {
                return new ServiceResponse(ex.Message);
            }
            finally
            {
                _state = ServiceResponseState.Completed;
                _completed.Set();
            }
        }

        // Aborts the request and waits for it to end, up to the timeout
        public void Cancel(TimeSpan timeout)
        {
            _request.Abort();
            // Waits only when a send has begun, so cancelling an unsent request returns at once.
            if (_state == ServiceResponseState.Started)
            {
                WaitHandleUtil.WaitOne(_completed, timeout);
            }
        }

        public void Dispose()
        {
            _completed.Close();
        }
    }
}
