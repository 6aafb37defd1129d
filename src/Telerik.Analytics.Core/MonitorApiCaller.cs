/*
 * Wraps each public monitor call. A disabled monitor returns the default at once, and any
 * exception is logged and tracked internally instead of being thrown to the caller.
 */
using System;
using Telerik.Analytics.Interfaces;
using Telerik.Analytics.Utility;

namespace Telerik.Analytics.Core
{
    // Runs the public calls: nothing runs once disabled, and no exception reaches the client code
    internal class MonitorApiCaller : IMonitorApiCaller
    {
        private readonly MonitorEx _impl;
        private readonly IMonitor _publicMonitor;

        public MonitorApiCaller(MonitorEx impl, IMonitor publicMonitor)
        {
            _impl = impl;
            _publicMonitor = publicMonitor;
            Enabled = true;
        }

        public bool Enabled { get; set; }

        public IMonitor Call(string callerId, Action<string> action)
        {
            // Adapts the action to the generic overload and hands back the public monitor, so
            // calls can be chained even when the action failed or was skipped.
            Call(callerId, id =>
            {
                action(id);
                return true;
            }, false);
            return _publicMonitor;
        }

        public T Call<T>(string callerId, CodeUtil.Func<string, T> action, T defaultValue)
        {
            if (!Enabled)
            {
                return defaultValue;
            }
            try
            {
                return action(callerId);
            }
            catch (Exception ex)
            {
                LogInternalError(callerId, ex);
                return defaultValue;
            }
        }

        public void LogInternalError(string callerId, Exception ex)
        {
            // either may be missing if the monitor failed to initialize
            CodeUtil.SafeAction(() => _impl.Log.LogErrorF("{0} failed: {1}", callerId, ex.Message));
            // Each step is wrapped on its own, so a failing logger still lets the exception be
            // tracked.
            CodeUtil.SafeAction(() => _impl.Internal.TrackException(callerId, ex));
        }
    }
}
