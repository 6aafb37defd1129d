/*
 * Provides test helpers: TestServer, a loopback HttpListener that records each request and answers
 * with a configurable status; TestLogger, which collects log lines; and Setup, which builds
 * MonitorSettings and starts monitors. Requests are served on a background thread. Each handled
 * request releases a semaphore, and WaitUntil rechecks its condition after each release, up to a
 * 15-second deadline. The assembly attribute runs tests one at a time, so static state such as the
 * swapped clock is never shared by two tests at once.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Newtonsoft.Json.Linq;
using Telerik.Analytics;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Telerik.Analytics.Tests
{
    // What the monitor posted to the test's own listener on 127.0.0.1
    internal class Received
    {
        public string Path;
        public WebHeaderCollection Headers;
        public byte[] Body;
        /// <summary>
        /// Filled in only when the answer status is 202 and the body parses as JSON.
        /// </summary>
        public JObject Json;
    }

    // An HttpListener on 127.0.0.1 that records each request and answers with Status (and RetryAfter)
    internal sealed class TestServer : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();
        private readonly List<Received> _received = new List<Received>();
        /// <summary>
        /// Counts handled requests and lets WaitUntil sleep until the next one.
        /// </summary>
        private readonly SemaphoreSlim _arrived = new SemaphoreSlim(0);

        /// <summary>
        /// Public fields are read at every request, so a test can change the answer mid-run.
        /// </summary>
        public int Status = 202;
        public string RetryAfter;

        public TestServer()
        {
            // Port 0 lets the system choose a free port. The probe is then stopped so that
            // HttpListener can bind that port.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            Uri = new Uri("http://127.0.0.1:" + port + "/");
            _listener.Prefixes.Add(Uri.ToString());
            _listener.Start();
            // A background thread does not keep the test process alive.
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public Uri Uri { get; private set; }

        public Received[] Received
        {
            // The list is copied under the lock because the Serve thread adds to it at the same
            // time.
            get { lock (_received) { return _received.ToArray(); } }
        }

        public Received[] Packets
        {
            get { return Received.Where(r => r.Json != null).ToArray(); }
        }

        // Waits until a packet matches
        public JObject WaitFor(Func<JObject, bool> match)
        {
            JObject found = null;
            // found is assigned inside the condition, so the matching packet itself is returned.
            WaitUntil(() => (found = Packets.Select(r => r.Json).FirstOrDefault(match)) != null);
            return found;
        }

        public void WaitUntil(Func<bool> condition)
        {
            var deadline = DateTime.UtcNow.AddSeconds(15);
            while (!condition())
            {
                var remaining = deadline - DateTime.UtcNow;
                // Each Wait returns once a request has been handled or the remaining time runs
                // out. Several quick requests leave several counts, so the condition is rechecked
                // once for each.
                if (remaining <= TimeSpan.Zero || !_arrived.Wait(remaining))
                {
                    throw new TimeoutException("condition not met after " + Received.Length + " requests");
                }
            }
        }

        // Every event of every packet, in order of arrival
        public JObject[] Events
        {
            // Flattens the "events" arrays of all parsed packets in arrival order.
            get { return Packets.SelectMany(r => r.Json["events"].Cast<JObject>()).ToArray(); }
        }

        public JObject[] Errors
        {
            get { return Packets.SelectMany(r => r.Json["errors"].Cast<JObject>()).ToArray(); }
        }

        public void Dispose()
        {
            // Closing the listener makes GetContext throw, which ends the Serve thread.
            _listener.Close();
        }

        private void Serve()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    // Blocks until a request comes in. It throws once the listener is closed, and
                    // the thread then returns.
                    context = _listener.GetContext();
                }
                catch (Exception)
                {
                    return;
                }
                try
                {
                    Answer(context);
                }
                catch (Exception)
                {
                    // a request that the monitor aborted
                }
                // Released even when Answer throws, so waiters still recheck their condition.
                _arrived.Release();
            }
        }

        private void Answer(HttpListenerContext context)
        {
            var body = new MemoryStream();
            context.Request.InputStream.CopyTo(body);
            var received = new Received
            {
                Path = context.Request.Url.AbsolutePath,
                Headers = new WebHeaderCollection { context.Request.Headers },
                Body = body.ToArray()
            };
            if (Status == 202)
            {
                try
                {
                    // The body is gunzipped first when the request says it is gzip-encoded.
                    received.Json = JObject.Parse(new StreamReader(Decode(received)).ReadToEnd());
                }
                catch (Newtonsoft.Json.JsonException)
                {
                    // answered as the server answers what is not JSON
                }
            }
            // A 202 whose body is not JSON is answered with 400. For example, Status 202 with a
            // non-JSON body sends 400, while Status 500 is sent as it is.
            context.Response.StatusCode = Status == 202 && received.Json == null ? 400 : Status;
            if (RetryAfter != null)
            {
                context.Response.Headers["Retry-After"] = RetryAfter;
            }
            // This header carries the configured Status, not the code actually sent, and the tests
            // look for its text in the log.
            context.Response.Headers["Warning"] = "test answer " + Status;
            context.Response.Close();
            // The request is recorded after the response is closed. The semaphore is released only
            // after this, so a waiter that wakes up sees the request.
            lock (_received)
            {
                _received.Add(received);
            }
        }

        private static Stream Decode(Received received)
        {
            Stream stream = new MemoryStream(received.Body);
            // The body is decompressed only when Content-Encoding is exactly "gzip"; anything else
            // is read as it stands.
            return received.Headers["Content-Encoding"] == "gzip"
                ? new GZipStream(stream, CompressionMode.Decompress)
                : stream;
        }
    }

    internal class TestLogger : ILogger
    {
        public readonly List<string> Lines = new List<string>();

        public void LogInfo(string message)
        {
            // Appends are locked because the monitor may log from its own threads while a test
            // reads All.
            lock (Lines) Lines.Add("info: " + message);
        }

        public void LogError(string message)
        {
            lock (Lines) Lines.Add("error: " + message);
        }

        public string All
        {
            // Lines are joined with newlines so that one Assert.Contains can search every line at
            // once.
            get { lock (Lines) return string.Join("\n", Lines); }
        }
    }

    internal static class Setup
    {
        public const string Secret = "test-secret";

        // A new app id for each test keeps its storage apart (the storage folder is the app id's first 12 chars)
        public static string NewAppId()
        {
            // The "N" format has no hyphens, so the 12 characters are all hex digits.
            return Guid.NewGuid().ToString("N").Substring(0, 12);
        }

        // A started monitor whose first packet has been answered: the loop that sends it is idle when the test goes on
        public static Monitor Start(TestServer server, MonitorSettings settings)
        {
            // Counting first means that a server already used by an earlier session still waits
            // for a new request.
            var before = server.Received.Length;
            var monitor = new Monitor();
            monitor.Start(settings);
            server.WaitUntil(() => server.Received.Length > before);
            return monitor;
        }

        public static MonitorSettings Settings(TestServer server, TestLogger logger, string appId = null)
        {
            // Passing an existing app id gives a later monitor the same storage as an earlier one.
            return new MonitorSettings(appId ?? NewAppId())
            {
                ServerEndpoint = server.Uri,
                ProductSecret = Secret,
                ProductVersion = "1.0.0.0",
                Logger = logger
            };
        }
    }
}
