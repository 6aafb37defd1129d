/*
 * Snapshots a server reply's status, description, and Warning and Retry-After headers, built
 * either from an HttpWebResponse or from a description alone.
 */
using System.Net;

namespace Telerik.Analytics.Network
{
    internal enum ServiceResponseState
    {
        NotStarted,
        Started,
        Completed
    }

    // The status and headers of a server's answer; Status is 0 where no answer came
    internal class ServiceResponse
    {
        public ServiceResponse(HttpWebResponse response)
        {
            Status = response.StatusCode;
            StatusDescription = response.StatusDescription;
            // A header the server did not send comes back null, so these properties can be null.
            HeaderWarning = response.Headers["Warning"];
            HeaderRetryAfter = response.Headers["Retry-After"];
        }

        /// <summary>
        /// Only the description is set here, so both header properties stay null.
        /// </summary>
        public ServiceResponse(string statusDescription)
        {
            StatusDescription = statusDescription;
        }

        /// <summary>
        /// Private setters mean each instance keeps its values once built.
        /// </summary>
        public HttpStatusCode Status { get; private set; }
        public string StatusDescription { get; private set; }
        public string HeaderWarning { get; private set; }
        public string HeaderRetryAfter { get; private set; }
    }
}
