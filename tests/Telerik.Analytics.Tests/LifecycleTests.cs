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

        [Fact]
        public void WinFormsApplicationExit_StopsTheSession()
        {
            using (var server = new TestServer())
            {
                var settings = Setup.Settings(server, new TestLogger());
                var monitor = new Monitor();
                monitor.Start(settings);

                // Application.Exit() needs a display: call the handler that the monitor joined to the event
                RegisteredHandler(typeof(System.Windows.Forms.Application), null, "ApplicationExit").DynamicInvoke(null, EventArgs.Empty);
                Assert.False(monitor.IsStarted);

                var next = new Monitor();
                next.Start(Setup.Settings(server, new TestLogger(), settings.AppId));
                server.WaitUntil(() => server.Events.Any(e => (string)e["name"] == "$Stop.ApplicationExit"));
                next.Stop();
            }
        }

        [Fact]
        public void UnhandledException_IsTrackedAndStopsTheSession()
        {
            using (var server = new TestServer())
            {
                var settings = Setup.Settings(server, new TestLogger());
                var monitor = new Monitor();
                monitor.Start(settings);

                // a real crash can't be had in-process: call the handler that the monitor registered
                RegisteredHandler(typeof(AppDomain), AppDomain.CurrentDomain, "UnhandledException")
                    .DynamicInvoke(AppDomain.CurrentDomain, new UnhandledExceptionEventArgs(new InvalidOperationException("crash"), true));
                Assert.False(monitor.IsStarted);

                // the last packet is kept and sent at the next start
                var next = new Monitor();
                next.Start(Setup.Settings(server, new TestLogger(), settings.AppId));
                server.WaitUntil(() => server.Events.Any(e => (string)e["name"] == "$Stop.UnhandledException"));
                server.WaitUntil(() => server.Errors.Any());
                var error = server.Errors[0];
                Assert.Equal("crash", (string)error["message"]);
                Assert.Equal("CurrentDomain.UnhandledException", (string)error["context"]);
                next.Stop();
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
