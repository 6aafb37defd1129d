using System;
using System.Linq;
using System.Reflection;
using Telerik.Analytics.Core;
using Telerik.Analytics.Helpers;
using Xunit;

namespace Telerik.Analytics.Tests
{
    // The handlers that AppAutoEvents registers, and suspension of the session
    public class LifecycleTests
    {
        // The monitor's handler among those of an event (Mono keeps an event's handlers in a field of its name)
        private static Delegate RegisteredHandler(Type type, object instance, string eventName)
        {
            var flags = BindingFlags.NonPublic | (instance == null ? BindingFlags.Static : BindingFlags.Instance);
            var handlers = (Delegate)type.GetField(eventName, flags).GetValue(instance);
            return handlers.GetInvocationList().Single(d => d.Target is AppAutoEvents);
        }

        [Theory]
        [InlineData("ApplicationExit", null)]
        [InlineData("UnhandledException", "CurrentDomain.UnhandledException")]
        public void TerminationHandler_StopsTheSessionWhoseLastPacketIsSentAtTheNextStart(string eventName, string errorContext)
        {
            using (var server = new TestServer())
            {
                var settings = Setup.Settings(server, new TestLogger());
                var monitor = new Monitor();
                monitor.Start(settings);

                // a real crash, or Application.Exit() that needs a display, can't be had here: call the handler the monitor joined
                if (errorContext == null)
                {
                    RegisteredHandler(typeof(System.Windows.Forms.Application), null, eventName).DynamicInvoke(null, EventArgs.Empty);
                }
                else
                {
                    RegisteredHandler(typeof(AppDomain), AppDomain.CurrentDomain, eventName)
                        .DynamicInvoke(AppDomain.CurrentDomain, new UnhandledExceptionEventArgs(new InvalidOperationException("crash"), true));
                }
                Assert.False(monitor.IsStarted);

                var next = new Monitor();
                next.Start(Setup.Settings(server, new TestLogger(), settings.AppId));
                server.WaitUntil(() => server.Events.Any(e => (string)e["name"] == "$Stop." + eventName) &&
                                       server.Errors.Length == (errorContext == null ? 0 : 1));
                next.Stop();
                Assert.Equal(errorContext, server.Errors.Select(e => (string)e["context"]).SingleOrDefault());
            }
        }

        [Fact]
        public void WinFormsThreadException_IsTracked()
        {
            using (var server = new TestServer())
            {
                var monitor = new Monitor();
                monitor.Start(Setup.Settings(server, new TestLogger()));
                System.Windows.Forms.Application.OnThreadException(new ArgumentException("in a form"));

                server.WaitUntil(() => server.Errors.Any());
                var error = server.Errors[0];
                Assert.Equal("ThreadException", (string)error["context"]);
                Assert.True(monitor.IsStarted);
                monitor.Stop();
            }
        }

        [Theory]
        [InlineData(3600, true)]
        [InlineData(0, false)]
        public void Resume_KeepsOrRestartsTheSessionAsSessionTimeoutSays(int timeoutSeconds, bool resumed)
        {
            using (var server = new TestServer())
            {
                var settings = Setup.Settings(server, new TestLogger());
                settings.SessionTimeout = TimeSpan.FromSeconds(timeoutSeconds);
                var monitor = new Monitor();
                monitor.Start(settings);
                var impl = (MonitorEx)typeof(Monitor).GetProperty("Private", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(monitor);

                impl.SessionSuspend();
                Assert.Equal(resumed, impl.SessionResume());
                var sign = resumed ? "$Lifecycle.Suspended" : "$Stop.Timeout";
                server.WaitUntil(() => server.Events.Any(e => (string)e["name"] == sign));
                monitor.Stop();

                var sessions = server.Packets.Select(r => (string)r.Json["session"]["id"]).Distinct().Count();
                Assert.Equal(resumed ? 1 : 2, sessions);
            }
        }
    }
}
