namespace Telerik.Analytics.Network
{
    internal enum ServiceResponseState
    {
        NotStarted,
        Started,
        Completed
    }
}
