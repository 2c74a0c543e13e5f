// Stand-in for the servers the app talks to (they can't be had here): the cloud host and the Telmeno API,
// on http://localhost:<port>/. It serves a folder's files (a missing "x.zip" is made from the folder "x/"),
// stores POSTed bodies and multipart uploads under uploads/ and answers what it stored, and answers the
// Telmeno calls: core-api/v1/client-auth/test (403 without the client secret, else whether the bearer
// token is the session token), core-api/v1/content-pack/{mediaId}/{packId} (the pack's info, computed from
// packs/{mediaId}-{packId}.zip or that folder) and .../zip (the pack). While it is unavailable, it answers
// every request with 503 and a JSON message, as an API down for maintenance does.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace TelmenoServer
{
    public sealed class TelmenoServer : IDisposable
    {
        private const string PackRoute = "core-api/v1/content-pack/";
        private readonly HttpListener _listener = new HttpListener();
        private readonly string _folder;
        private readonly string _sessionToken;
        private readonly string _clientSecret;

        public TelmenoServer(int port, string folder, string sessionToken, string clientSecret)
        {
            _folder = Path.GetFullPath(folder);
            _sessionToken = sessionToken;
            _clientSecret = clientSecret;
            _listener.Prefixes.Add($"http://localhost:{port}/");
            _listener.Start();
            Task.Run(ListenAsync);
        }

        // a slow network: how long a zip takes to start
        public int ZipDelayMs { get; set; }

        // down for maintenance
        public bool Unavailable { get; set; }

        public event Action<string> RequestServed;

        public void Dispose() => _listener.Close();

        private async Task ListenAsync()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = await _listener.GetContextAsync();
                }
                catch (Exception)
                {
                    return;
                }

                _ = Task.Run(() => ServeAsync(context));
            }
        }

        private async Task ServeAsync(HttpListenerContext context)
        {
            var request = context.Request;
            var response = context.Response;
            try
            {
                var path = Uri.UnescapeDataString(request.Url.AbsolutePath).Trim('/');
                var (status, contentType, body) = Unavailable ? (503, "application/json", "{\"message\":\"down for maintenance\"}"u8.ToArray())
                    : request.HttpMethod == "POST" ? Store(request, path) : Answer(request, path);
                if (path.EndsWith(".zip") || path.EndsWith("/zip"))
                    await Task.Delay(ZipDelayMs);

                response.StatusCode = status;
                response.ContentType = contentType;
                response.ContentLength64 = body.Length;
                await response.OutputStream.WriteAsync(body);
                RequestServed?.Invoke($"{request.HttpMethod} /{path} -> {status}");
                response.Close();
            }
            catch (Exception e)
            {
                RequestServed?.Invoke($"{request.HttpMethod} {request.Url} failed: {e.Message}");
                response.Abort();
            }
        }

        private (int, string, byte[]) Answer(HttpListenerRequest request, string path)
        {
            if (path == "core-api/v1/client-auth/test")
                return Authorized(request, false) ?? Json(request.Headers["Authorization"] == "Bearer " + _sessionToken);

            if (path.StartsWith(PackRoute))
            {
                var route = path.Substring(PackRoute.Length).Split('/');
                var zip = route.Length >= 2 ? Zip(Path.Combine("packs", $"{route[0]}-{route[1]}")) : null;
                return Authorized(request, true)
                       ?? (zip == null ? Text(404, "no such pack")
                           : route.Length == 3 && route[2] == "zip" ? (200, "application/zip", zip)
                           : Json(new
                           {
                               contentDate = LastWriteUtc(Path.Combine(_folder, "packs", $"{route[0]}-{route[1]}")),
                               hash = Convert.ToHexString(SHA1.HashData(zip)).ToLowerInvariant(),
                               zipRoute = $"{PackRoute}{route[0]}/{route[1]}/zip"
                           }));
            }

            var file = Path.GetFullPath(Path.Combine(_folder, path));
            if (Directory.Exists(file))
                file = Path.Combine(file, "index.html");
            if (!file.StartsWith(_folder))
                return Text(404, "not found");
            if (File.Exists(file))
                return (200, MimeType(file), File.ReadAllBytes(file));

            var folderZip = path.EndsWith(".zip") ? Zip(path.Substring(0, path.Length - 4)) : null;
            return folderZip == null ? Text(404, "not found") : (200, "application/zip", folderZip);
        }

        private (int, string, byte[])? Authorized(HttpListenerRequest request, bool sessionRequired)
        {
            if (request.Headers["x-client-secret"] != _clientSecret)
                return Text(403, "client secret required");
            if (sessionRequired && request.Headers["Authorization"] != "Bearer " + _sessionToken)
                return Text(401, "session required");
            return null;
        }

        private (int, string, byte[]) Store(HttpListenerRequest request, string path)
        {
            using var buffer = new MemoryStream();
            request.InputStream.CopyTo(buffer);
            var body = buffer.ToArray();
            var uploads = Directory.CreateDirectory(Path.Combine(_folder, "uploads")).FullName;
            var files = new List<object>();
            var fields = new Dictionary<string, string>();

            var boundary = request.ContentType == null ? null
                : MediaTypeHeaderValue.Parse(request.ContentType).Parameters.FirstOrDefault(p => p.Name == "boundary")?.Value?.Trim('"');
            if (boundary == null)
            {
                var name = Path.GetFileName(path) is { Length: > 0 } last ? last : "body";
                File.WriteAllBytes(Path.Combine(uploads, name), body);
                files.Add(new { name, size = body.Length });
            }
            else
            {
                foreach (var (headers, content) in Parts(body, boundary))
                {
                    var disposition = ContentDispositionHeaderValue.Parse(
                        Regex.Match(headers, "^Content-Disposition:(.*)$", RegexOptions.Multiline | RegexOptions.IgnoreCase).Groups[1].Value.Trim());
                    var name = disposition.Name?.Trim('"');
                    var fileName = disposition.FileName?.Trim('"');
                    if (fileName == null)
                    {
                        fields[name] = Encoding.UTF8.GetString(content);
                        continue;
                    }

                    File.WriteAllBytes(Path.Combine(uploads, Path.GetFileName(fileName)), content);
                    files.Add(new { name, fileName, size = content.Length });
                }
            }

            return Json(new { files, fields, headers = request.Headers.AllKeys.ToDictionary(k => k, k => request.Headers[k]) });
        }

        private static IEnumerable<(string Headers, byte[] Content)> Parts(byte[] body, string boundary)
        {
            var marker = Encoding.ASCII.GetBytes("--" + boundary);
            var parts = new List<(string, byte[])>();
            var start = body.AsSpan().IndexOf(marker);
            while (start >= 0)
            {
                var from = start + marker.Length;
                var length = body.AsSpan(from).IndexOf(marker);
                if (length < 0)
                    break;

                var part = body.AsSpan(from, length);
                var headerEnd = part.IndexOf("\r\n\r\n"u8);
                if (headerEnd >= 0)
                    parts.Add((Encoding.UTF8.GetString(part.Slice(0, headerEnd)), part.Slice(headerEnd + 4, part.Length - headerEnd - 6).ToArray()));
                start = from + length;
            }

            return parts;
        }

        // the zip in the folder, else one made from the folder of that name
        private byte[] Zip(string relativePath)
        {
            var path = Path.Combine(_folder, relativePath);
            if (File.Exists(path + ".zip"))
                return File.ReadAllBytes(path + ".zip");
            if (!Directory.Exists(path))
                return null;

            using var zip = new MemoryStream();
            ZipFile.CreateFromDirectory(path, zip);
            return zip.ToArray();
        }

        private static DateTime LastWriteUtc(string path) => File.Exists(path + ".zip")
            ? File.GetLastWriteTimeUtc(path + ".zip")
            : Directory.GetFiles(path, "*", SearchOption.AllDirectories).Max(File.GetLastWriteTimeUtc);

        private static string MimeType(string file) => Path.GetExtension(file) switch
        {
            ".html" => "text/html",
            ".json" => "application/json",
            ".js" => "application/javascript",
            ".zip" => "application/zip",
            _ => "text/plain"
        };

        private static (int, string, byte[]) Json(object value) => (200, "application/json", JsonSerializer.SerializeToUtf8Bytes(value));

        private static (int, string, byte[]) Text(int status, string text) => (status, "text/plain", Encoding.UTF8.GetBytes(text));
    }
}
