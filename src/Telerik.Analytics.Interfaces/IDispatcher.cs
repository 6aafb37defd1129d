/*
 * Sender of session data; SessionData calls NotifyNextSessionDataReady when a packet can be
 * pulled.
 */
using Telerik.Analytics.Helpers;

namespace Telerik.Analytics.Interfaces
{
    internal interface IDispatcher
    {
        void Start(MonitorSettings settings);

        void StopProcessing();

        void Stop(DynamicTimeout timeout, bool isSuspending);

        void NotifyNextSessionDataReady();
    }
}
