// Stand-in for the web services the program calls, which can't be had here: the software version
// service, the support request service, the telemetry (Application Insights) ingestion endpoint and
// the map tile server. One HTTP server on 127.0.0.1 that
//   GET  /software/versions   answers with the version-information document it was given (the file
//                             is read on each request, so it can be changed while the server runs);
//   POST /support/requests    takes a JSON support request {Subject, Name, Email, Description}:
//                             201 Created when every field is filled in and the e-mail address is
//                             valid, otherwise 400 Bad Request with the reasons;
//   POST /v2/track, /v2.1/track  takes telemetry as the SDK sends it (JSON lines, maybe gzip'ed);
//   GET  /tiles/{basic|satellite}/{z}/{x}/{y}.{png|jpg}  answers with a 256x256 placeholder tile in
//                             the format the extension names, one plain shade after the style and
//                             the tile numbers.
// What it receives is appended to the record file, one JSON object a line:
//   {"Kind":"support-request","Status":201,"Request":{...}} or {"Kind":"telemetry","Item":{...}}.
// Usage: ServiceStandIn --port N [--versions FILE] [--record FILE] [--exit-after SECONDS]
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace ServiceStandIn
{
    public static class Program
    {
        private static readonly Regex EmailPattern = new Regex(@"^[^@\s]+@[^@\s]+\.[^@\s]+$");
        private static readonly Regex TilePattern = new Regex(@"^/tiles/(basic|satellite)/(\d+)/(\d+)/(\d+)\.(png|jpg)$");
        private static readonly object RecordLock = new object();
        private static string _versionsFile;
        private static string _recordFile;
        private static int _supportRequestCount;

        public static int Main(string[] args)
        {
            int port = 0;
            int exitAfterSeconds = 0;
            for (int i = 0; i + 1 < args.Length; i += 2)
            {
                switch (args[i])
                {
                    case "--port": port = int.Parse(args[i + 1]); break;
                    case "--versions": _versionsFile = Path.GetFullPath(args[i + 1]); break;
                    case "--record": _recordFile = Path.GetFullPath(args[i + 1]); break;
                    case "--exit-after": exitAfterSeconds = int.Parse(args[i + 1]); break;
                    default:
                        Console.Error.WriteLine("unknown option " + args[i]);
                        return 2;
                }
            }
            if (port <= 0 || args.Length % 2 != 0)
            {
                Console.Error.WriteLine("usage: ServiceStandIn --port N [--versions FILE] [--record FILE] [--exit-after SECONDS]");
                return 2;
            }

            var listener = new HttpListener();
            listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            listener.Start();
            if (exitAfterSeconds > 0)
            {
                new Timer(_ => Environment.Exit(0), null, exitAfterSeconds * 1000, Timeout.Infinite);
            }
            Console.WriteLine($"Listening on http://127.0.0.1:{port}/");

            while (true)
            {
                var context = listener.GetContext();
                try
                {
                    Handle(context);
                }
                catch (Exception e)
                {
                    Console.Error.WriteLine($"{context.Request.HttpMethod} {context.Request.Url}: {e}");
                    Respond(context, 500, new JObject { ["Error"] = e.Message });
                }
            }
        }

        private static void Handle(HttpListenerContext context)
        {
            var method = context.Request.HttpMethod;
            var path = context.Request.Url.AbsolutePath.TrimEnd('/');

            if (method == "GET" && path == "/software/versions")
            {
                if (_versionsFile == null || !File.Exists(_versionsFile))
                {
                    Respond(context, 404, new JObject { ["Error"] = "no version information" });
                    return;
                }
                RespondText(context, 200, File.ReadAllText(_versionsFile));
            }
            else if (method == "POST" && path == "/support/requests")
            {
                HandleSupportRequest(context);
            }
            else if (method == "POST" && (path == "/v2/track" || path == "/v2.1/track"))
            {
                HandleTelemetry(context);
            }
            else if (method == "GET" && TilePattern.IsMatch(path))
            {
                RespondTile(context, TilePattern.Match(path));
            }
            else
            {
                Respond(context, 404, new JObject { ["Error"] = $"nothing at {method} {path}" });
            }
        }

        private static void HandleSupportRequest(HttpListenerContext context)
        {
            JObject request;
            try
            {
                request = JObject.Parse(ReadBody(context.Request));
            }
            catch (JsonException e)
            {
                Record(new JObject { ["Kind"] = "support-request", ["Status"] = 400, ["Body"] = e.Message });
                Respond(context, 400, new JObject { ["Errors"] = new JArray("the request is not a JSON object") });
                return;
            }

            var errors = new List<string>();
            foreach (var field in new[] { "Subject", "Name", "Email", "Description" })
            {
                if (string.IsNullOrWhiteSpace((string)request[field]))
                {
                    errors.Add(field + " is missing");
                }
            }
            var email = (string)request["Email"];
            if (!string.IsNullOrWhiteSpace(email) && !EmailPattern.IsMatch(email.Trim()))
            {
                errors.Add("Email is not a valid e-mail address");
            }

            var status = errors.Count == 0 ? 201 : 400;
            Record(new JObject { ["Kind"] = "support-request", ["Status"] = status, ["Request"] = request });
            if (status == 201)
            {
                Respond(context, 201, new JObject { ["Id"] = Interlocked.Increment(ref _supportRequestCount) });
            }
            else
            {
                Respond(context, 400, new JObject { ["Errors"] = new JArray(errors) });
            }
        }

        private static void HandleTelemetry(HttpListenerContext context)
        {
            var lines = ReadBody(context.Request).Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
            var errors = new JArray();
            for (int i = 0; i < lines.Length; i++)
            {
                try
                {
                    Record(new JObject { ["Kind"] = "telemetry", ["Item"] = JObject.Parse(lines[i]) });
                }
                catch (JsonException e)
                {
                    errors.Add(new JObject { ["index"] = i, ["statusCode"] = 400, ["message"] = e.Message });
                }
            }
            // The answer is 200 even when some lines failed to parse, with each failure listed
            // under errors. The Application Insights ingestion endpoint instead answers 206
            // Partial Content when only some of the items are accepted, so a sender never sees a
            // partial-success status from this stub.
            Respond(context, 200, new JObject
            {
                ["itemsReceived"] = lines.Length,
                ["itemsAccepted"] = lines.Length - errors.Count,
                ["errors"] = errors
            });
        }

        private static void RespondTile(HttpListenerContext context, Match tile)
        {
            var step = (int.Parse(tile.Groups[2].Value) + int.Parse(tile.Groups[3].Value) + int.Parse(tile.Groups[4].Value)) % 4 * 12;
            var shade = tile.Groups[1].Value == "basic" ? Color.FromArgb(200 + step, 200 + step, 190 + step) : Color.FromArgb(50 + step, 90 + step, 50 + step);
            var png = tile.Groups[5].Value == "png";
            using (var image = new Bitmap(256, 256))
            using (var stream = new MemoryStream())
            {
                using (var graphics = Graphics.FromImage(image))
                {
                    graphics.Clear(shade);
                }
                image.Save(stream, png ? ImageFormat.Png : ImageFormat.Jpeg);
                context.Response.StatusCode = 200;
                context.Response.ContentType = png ? "image/png" : "image/jpeg";
                context.Response.ContentLength64 = stream.Length;
                stream.WriteTo(context.Response.OutputStream);
                context.Response.Close();
            }
        }

        private static string ReadBody(HttpListenerRequest request)
        {
            Stream body = request.InputStream;
            if (string.Equals(request.Headers["Content-Encoding"], "gzip", StringComparison.OrdinalIgnoreCase))
            {
                body = new GZipStream(body, CompressionMode.Decompress);
            }
            using (var reader = new StreamReader(body, Encoding.UTF8))
            {
                return reader.ReadToEnd();
            }
        }

        private static void Record(JObject entry)
        {
            if (_recordFile == null)
            {
                return;
            }
            lock (RecordLock)
            {
                File.AppendAllText(_recordFile, entry.ToString(Formatting.None) + Environment.NewLine);
            }
        }

        private static void Respond(HttpListenerContext context, int status, JObject body)
        {
            RespondText(context, status, body.ToString(Formatting.None));
        }

        private static void RespondText(HttpListenerContext context, int status, string text)
        {
            var bytes = Encoding.UTF8.GetBytes(text);
            context.Response.StatusCode = status;
            context.Response.ContentType = "application/json; charset=utf-8";
            context.Response.ContentLength64 = bytes.Length;
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }
    }
}
