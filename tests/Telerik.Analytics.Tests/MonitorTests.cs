/*
 * Exercises Monitor only through its public calls against a local TestServer that records every
 * request it receives and exposes the packets, events and errors decoded from them. Setup builds
 * settings that point the monitor at that server, and the tests assert on what arrived. The
 * default endpoint is never contacted: each test either targets the server or swaps the dispatcher
 * factory. Each test stops the monitor inside its using block so sending is finished before the
 * server is disposed.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json.Linq;
using Telerik.Analytics.Core;
using Telerik.Analytics.Helpers;
using Telerik.Analytics.Interfaces;
using Xunit;

namespace Telerik.Analytics.Tests
{
    // One test a job, through Monitor as a program uses it
    public class MonitorTests
    {
        /// <summary>
        /// Returns the first received event with this name, or null when none arrived; the
        /// Cancelled check relies on that null.
        /// </summary>
        private static JObject Event(TestServer server, string name)
        {
            return server.Events.FirstOrDefault(e => (string)e["name"] == name);
        }

        [Fact]
        public void Start_SendsFirstPacketWithStartAndCommonData()
        {
            using (var server = new TestServer())
            {
                var settings = Setup.Settings(server, new TestLogger());
                settings.SessionProperties = new Properties("plan", "pro");
                settings.Location = new Geolocation(1.5, -2.25);
                var monitor = new Monitor();
                monitor.Start(settings);

                // Blocks until a packet whose session part is 0 arrives, which is the session's
                // opening packet carrying $Start and the common data.
                var first = server.WaitFor(p => (int)p["session"]["part"] == 0);
                Assert.True(monitor.IsStarted);
                Assert.Equal("$Start", (string)first["events"][0]["name"]);
                Assert.False(string.IsNullOrEmpty((string)first["session"]["id"]));
                Assert.Equal(monitor.DeviceId, (string)first["session"]["common"]["deviceid"]);
                // A fresh app id has never started before, so its first start counts as 1; the
                // DeviceId test checks that the count grows.
                Assert.Equal(1, (int)first["session"]["common"]["startnumber"]);
                Assert.True((int)first["session"]["common"]["environment"]["hw"]["cpus"] > 0);
                Assert.Equal("pro", (string)first["session"]["common"]["properties"]["plan"]);
                Assert.Equal(-2.25, (double)first["session"]["location"]["longitude"]);
                monitor.Stop();
            }
        }

        /// <summary>
        /// No server is needed: with an empty app id Start returns without starting, so nothing is
        /// sent and only the logger hears about it.
        /// </summary>
        [Fact]
        public void Start_WithInvalidAppId_DoesNotStartAndTellsTheLogger()
        {
            var logger = new TestLogger();
            var monitor = new Monitor();
            monitor.Start(new MonitorSettings("") { Logger = logger });

            Assert.False(monitor.IsStarted);
            Assert.Contains("AppId", logger.All);
        }

        /// <summary>
        /// Records the settings handed to Start, and its other members do nothing, so no data
        /// leaves the process.
        /// </summary>
        private class CapturingDispatcher : IDispatcher
        {
            public MonitorSettings Settings;
            public void Start(MonitorSettings settings) { Settings = settings; }
            public void StopProcessing() { }
            public void Stop(DynamicTimeout timeout, bool isSuspending) { }
            public void NotifyNextSessionDataReady() { }
        }

        [Fact]
        public void StartWithAppId_ReportsTheCallingProgramsVersion()
        {
            // Start(appId) has no endpoint setting: catch the settings before anything is sent
            var dispatcher = new CapturingDispatcher();
            // The dispatcher factory is static and shared, so the finally block must call Reset
            // even when an assertion fails.
            Bootstrap.CreateDispatcher = delegate { return dispatcher; };
            try
            {
                var monitor = new Monitor();
                monitor.Start(Setup.NewAppId());
                Assert.True(monitor.IsStarted);
                // Start(appId) fills ProductVersion itself, and the captured settings show which
                // value it chose.
                Assert.Equal("2.3.4.5", dispatcher.Settings.ProductVersion);
                monitor.Stop();
            }
            finally
            {
                Bootstrap.Reset();
            }
        }

        [Fact]
        public void Track_EventsValuesAndTimingsArriveWithTheirData()
        {
            using (var server = new TestServer())
            {
                var monitor = Setup.Start(server, Setup.Settings(server, new TestLogger()));
                monitor.TrackEvent("Plain");
                monitor.TrackEvent("Plain");
                // A property with a null value must still arrive, as an empty string, as the
                // assertion further down shows.
                monitor.TrackEvent("WithProps", new Properties("color", "red").Add("empty", null));
                monitor.TrackValue("Size", 42, new Properties("unit", "kb"));
                monitor.TrackTimingRaw("Raw", TimeSpan.FromMilliseconds(1500));
                var timer = monitor.TrackTimingStart("Timed", new Properties("k", "v"));
                System.Threading.Thread.Sleep(30);
                timer.Stop();
                // The second Stop must be ignored: exactly one Timed event is expected.
                timer.Stop();
                // A cancelled timing produces no event at all.
                monitor.TrackTimingStart("Cancelled").Cancel();
                // Events are read only after Stop, which delivers everything still queued.
                monitor.Stop();

                var plain = server.Events.Where(e => (string)e["name"] == "Plain").ToArray();
                Assert.Equal(2, plain.Length);
                // Only the first event with a given name carries umask; the repeat arrives without
                // it.
                Assert.Equal(7, (int)plain[0]["umask"]);
                Assert.Null(plain[1]["umask"]);
                Assert.Equal("red", (string)Event(server, "WithProps")["properties"]["color"]);
                Assert.Equal("", (string)Event(server, "WithProps")["properties"]["empty"]);
                Assert.Equal("value", (string)Event(server, "Size")["is"]);
                Assert.Equal(42, (long)Event(server, "Size")["value"]);
                Assert.Equal("kb", (string)Event(server, "Size")["properties"]["unit"]);
                Assert.Equal(1500, (long)Event(server, "Raw")["elapsed"]);
                Assert.Single(server.Events, e => (string)e["name"] == "Timed");
                // The 30 ms sleep bounds the measured elapsed time from below.
                Assert.True((long)Event(server, "Timed")["elapsed"] >= 30);
                Assert.Equal("v", (string)Event(server, "Timed")["properties"]["k"]);
                Assert.Null(Event(server, "Cancelled"));
            }
        }

        [Fact]
        public void TrackException_IsSentAtOnceWithItsDetails()
        {
            using (var server = new TestServer())
            {
                var monitor = new Monitor();
                monitor.Start(Setup.Settings(server, new TestLogger()));
                try
                {
                    try
                    {
                        throw new IOException("disk full");
                    }
                    catch (Exception inner)
                    {
                        throw new InvalidOperationException("save failed", inner);
                    }
                }
                catch (Exception ex)
                {
                    monitor.TrackException(ex, "saving {0}", "report.txt");
                    // A malformed format string is kept as the literal context rather than causing
                    // a throw.
                    monitor.TrackException(ex, "bad {format", 1);
                }
                monitor.TrackExceptionRaw("Native.Fault", "access violation", "at native()", "raw");

                // Errors arrive while the monitor is still running, without Stop, so the test
                // polls until all three are there.
                server.WaitUntil(() => server.Errors.Length == 3);
                // Arrival order is not relied on; sorting by the integer before the first colon in
                // "at" puts the errors back in the order they were tracked.
                var errors = server.Errors.OrderBy(e => int.Parse(((string)e["at"]).Split(':')[0])).ToArray();
                var error = errors[0];
                Assert.Equal("System.InvalidOperationException", (string)error["type"]);
                Assert.Equal("save failed", (string)error["message"]);
                // The exception was thrown inside this method, so its name must appear in the
                // captured stack.
                Assert.Contains("TrackException_IsSentAtOnceWithItsDetails", (string)error["stack"]);
                // "saving {0}" with "report.txt" is formatted to "saving report.txt".
                Assert.Equal("saving report.txt", (string)error["context"]);
                Assert.Equal("System.IO.IOException", (string)error["inner"]["type"]);
                Assert.Equal("disk full", (string)error["inner"]["message"]);
                Assert.Equal("bad {format", (string)errors[1]["context"]);
                Assert.Equal("Native.Fault", (string)errors[2]["type"]);
                Assert.Equal("at native()", (string)errors[2]["stack"]);
                Assert.True(monitor.IsStarted);
                monitor.Stop();
            }
        }

        [Fact]
        public void Stop_SendsTheLastPacketAndEndsTheSession()
        {
            using (var server = new TestServer())
            {
                var monitor = Setup.Start(server, Setup.Settings(server, new TestLogger()));
                monitor.TrackEvent("Work");
                monitor.Stop();

                Assert.False(monitor.IsStarted);
                // Exactly one packet may carry session.stop; Single fails on none or several.
                var last = server.Packets.Single(r => r.Json["session"]["stop"] != null).Json;
                Assert.True((bool)last["session"]["stop"]);
                var names = last["events"].Select(e => (string)e["name"]).ToArray();
                Assert.Contains("Work", names);
                Assert.Contains("$Lifecycle.Running", names);
                // $Stop.Stop has to close the final packet, after the tracked work and lifecycle
                // events.
                Assert.Equal("$Stop.Stop", names.Last());
            }
        }

        [Fact]
        public void Disable_StopsAndNothingMoreIsSent()
        {
            using (var server = new TestServer())
            {
                var monitor = Setup.Start(server, Setup.Settings(server, new TestLogger()));
                monitor.Disable();
                // The request count is taken right after Disable, and every later call must leave
                // it unchanged.
                var count = server.Received.Length;

                Assert.False(monitor.IsStarted);
                monitor.TrackEvent("Later");
                monitor.TrackException(new Exception("later"));
                // A disabled monitor still hands back a timer object, so callers need no null
                // check.
                Assert.NotNull(monitor.TrackTimingStart("Later"));
                // Start after Disable must not restart the monitor or send anything.
                monitor.Start(Setup.Settings(server, new TestLogger()));
                monitor.Stop();

                Assert.False(monitor.IsStarted);
                // The device id is cleared once the monitor is disabled.
                Assert.Equal("", monitor.DeviceId);
                Assert.Equal(count, server.Received.Length);
            }
        }

        [Fact]
        public void DeviceId_StaysForTheAppAndStartNumberGrows()
        {
            using (var server = new TestServer())
            {
                var appId = Setup.NewAppId();
                // Both starts share one app id, so they must report the same device and
                // consecutive start numbers.
                var first = Setup.Start(server, Setup.Settings(server, new TestLogger(), appId));
                first.Stop();
                var second = Setup.Start(server, Setup.Settings(server, new TestLogger(), appId));
                second.Stop();
                // The default settings carry a different app id, which gets a different device id.
                var other = Setup.Start(server, Setup.Settings(server, new TestLogger()));
                other.Stop();

                Assert.Equal(first.DeviceId, second.DeviceId);
                Assert.NotEqual(first.DeviceId, other.DeviceId);
                // Only opening packets (part 0) of the shared app id are counted, one for each
                // start, giving 1 then 2.
                var starts = server.Packets.Where(r => (string)r.Json["product"]["id"] == appId && (int)r.Json["session"]["part"] == 0)
                    .Select(r => (int)r.Json["session"]["common"]["startnumber"]).ToArray();
                Assert.Equal(new[] { 1, 2 }, starts);
            }
        }

        [Fact]
        public void Transport_CompressesAndSignsTheBody()
        {
            using (var server = new TestServer())
            {
                var settings = Setup.Settings(server, new TestLogger());
                settings.UseHttpCompression = true;
                Setup.Start(server, settings).Stop();

                var request = server.Received.First();
                Assert.Equal("/api/v1/monitordata/" + settings.AppId, request.Path);
                Assert.Equal("gzip", request.Headers["Content-Encoding"]);
                Assert.NotNull(request.Json);
                // The expected signature is HMAC-SHA256 over the received body bytes, keyed with
                // the UTF-8 bytes of Setup.Secret and sent as "HMAC " plus Base64.
                using (var hmac = new HMACSHA256(Encoding.UTF8.GetBytes(Setup.Secret)))
                {
                    Assert.Equal("HMAC " + Convert.ToBase64String(hmac.ComputeHash(request.Body)), request.Headers["Authorization"]);
                }
            }
        }
    }
}
