// Stand-in for the analytics server, which can't be had here: it takes what the monitor's Submitter posts,
// checks it as the server would (gzip, HMAC signature, JSON) and shows it. Not the real server.
// Usage: dotnet run --project stubs/AnalyticsServer -- PORT SECRET [FILE]
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace AnalyticsServer
{
    internal static class Program
    {
        private static readonly Regex MonitorDataPath = new Regex("^/api/v[0-9]+/monitordata/([^/]+)$");

        private static int Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.Error.WriteLine("usage: AnalyticsServer PORT SECRET [FILE]");
                return 2;
            }
            var port = int.Parse(args[0]);
            var secret = args[1];
            var file = args.Length > 2 ? args[2] : "received.jsonl";

            var listener = new HttpListener();
            listener.Prefixes.Add(string.Format("http://127.0.0.1:{0}/", port));
            listener.Start();
            Console.WriteLine("stand-in analytics server on http://127.0.0.1:{0}/, packets kept in {1}", port, Path.GetFullPath(file));

            while (true)
            {
                var context = listener.GetContext();
                try
                {
                    Handle(context, secret, file);
                }
                catch (Exception ex)
                {
                    Console.WriteLine("error: {0}", ex.Message);
                    context.Response.StatusCode = 500;
                }
                context.Response.Close();
            }
        }

        private static void Handle(HttpListenerContext context, string secret, string file)
        {
            var request = context.Request;
            var response = context.Response;
            var match = MonitorDataPath.Match(request.Url.AbsolutePath);
            if (request.HttpMethod != "POST" || !match.Success)
            {
                response.StatusCode = 404;
                return;
            }

            var body = new MemoryStream();
            request.InputStream.CopyTo(body);
            var data = body.ToArray();

            // the signature covers the body as sent
            string expected;
            using (var hmac = new HMACSHA256(Encoding.UTF8.GetBytes(secret)))
            {
                expected = "HMAC " + Convert.ToBase64String(hmac.ComputeHash(data));
            }
            if (request.Headers["Authorization"] != expected)
            {
                Answer(response, 403, "invalid signature", match.Groups[1].Value);
                return;
            }

            if (request.Headers["Content-Encoding"] == "gzip")
            {
                using (var gzip = new GZipStream(new MemoryStream(data), CompressionMode.Decompress))
                {
                    var plain = new MemoryStream();
                    gzip.CopyTo(plain);
                    data = plain.ToArray();
                }
            }

            var json = Encoding.UTF8.GetString(data);
            JsonDocument document;
            try
            {
                document = JsonDocument.Parse(json);
            }
            catch (JsonException ex)
            {
                Answer(response, 400, "invalid JSON: " + ex.Message, match.Groups[1].Value);
                return;
            }

            using (document)
            {
                Console.WriteLine(Describe(match.Groups[1].Value, document.RootElement));
            }
            File.AppendAllText(file, json + "\n");
            response.StatusCode = 202;
        }

        private static void Answer(HttpListenerResponse response, int status, string warning, string appId)
        {
            Console.WriteLine("{0}: answered {1}: {2}", appId, status, warning);
            response.StatusCode = status;
            response.Headers["Warning"] = warning;
        }

        // app id, session id, part, event names, error count, stop (and the device id of a first part)
        private static string Describe(string appId, JsonElement root)
        {
            var session = Property(root, "session");
            var device = Property(Property(session, "common"), "deviceid");
            var events = Property(root, "events");
            var errors = Property(root, "errors");
            var stop = Property(session, "stop");
            var names = events.ValueKind == JsonValueKind.Array
                ? events.EnumerateArray().Select(e => Property(e, "name").ToString())
                : Enumerable.Empty<string>();
            return string.Format("{0} session={1} part={2} events=[{3}] errors={4} stop={5}{6}",
                appId,
                Property(session, "id"),
                Property(session, "part"),
                string.Join(", ", names),
                errors.ValueKind == JsonValueKind.Array ? errors.GetArrayLength() : 0,
                stop.ValueKind == JsonValueKind.True ? "true" : "false",
                device.ValueKind == JsonValueKind.String ? " device=" + device : "");
        }

        private static JsonElement Property(JsonElement element, string name)
        {
            JsonElement value;
            return element.ValueKind == JsonValueKind.Object && element.TryGetProperty(name, out value) ? value : default(JsonElement);
        }
    }
}
