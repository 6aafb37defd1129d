using System;
using Telerik.Analytics.Utility;

namespace Telerik.Analytics.Interfaces
{
    // The execution between the client caller and the .NET library implementation can perform additional tasks like
    // checking the library state, guarding the client code from unexpected exceptions thrown by the library, etc.
    internal interface IMonitorApiCaller
    {
        bool Enabled { get; set; }
        IMonitor Call(string callerId, Action<string> action);
        T Call<T>(string callerId, CodeUtil.Func<string, T> action, T defaultValue);

        void LogInternalError(string callerId, Exception ex);
    }
}
