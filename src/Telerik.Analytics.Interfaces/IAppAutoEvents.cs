/*
 * Subscribing to and unsubscribing from process lifecycle events per monitor settings.
 */
namespace Telerik.Analytics.Interfaces
{
    internal interface IAppAutoEvents
    {
        void Start(MonitorSettings settings);
        void Stop();
    }


}
