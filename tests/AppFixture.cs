/*
 * Runs the app once for a whole xUnit collection. It copies the build's www folder into a fresh
 * temporary root, starts a TelmenoServer over that copy, and launches the app through an
 * AndroidDevice whose printed lines arrive in Record. It then waits until start-up and a network
 * drop and return are logged. Tests act mainly by Call and read the shared line log, where Mark
 * notes a position and WaitFor, ReplyTo and Event block until a matching line appears after it.
 * Take the mark before the action. Server settings, the published config and device modes persist
 * between tests.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading;
using AndroidHost;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RalvoTo.Xwc.Core;
using Xunit;

namespace Xwc.Tests
{
    // The app, started once for all tests as the device starts it, with the server stand-in on the port its
    // manifest names.
    public sealed class AppFixture : IDisposable
    {
        public const int ServerPort = 5080;
        public const string SessionToken = "session-token-1";
        public const string ClientSecret = "bildpreisliste-client-secret";
        /// <summary>
        /// Parses a line such as msgToMobileWithData("3", true, 1, true, {"pongValue":7}) into ok
        /// true, status 1 and that data; when the fourth argument is false, as in ("3", false, -1,
        /// false), the data group does not match, and $ requires the reply to end the line.
        /// </summary>
        private static readonly Regex DataReply = new Regex(@"msgToMobileWithData\(""(?<id>[^""]*)"", (?<ok>true|false), (?<status>-?\d+), (true, (?<data>.*)|false)\)$");
        /// <summary>
        /// Every printed line in order, also the monitor that Record pulses and WaitFor waits on,
        /// so it is only touched under its lock.
        /// </summary>
        private readonly List<string> _lines = new List<string>();
        private int _nextId;

        public AppFixture()
        {
            // A new folder per fixture holds both the server's copy of www and the device storage.
            var root = Path.Combine(Path.GetTempPath(), "xwc-tests-" + Guid.NewGuid().ToString("N"));
            ServerFolder = Path.Combine(root, "www");
            // Copies keep their paths relative to www, so PublishConfig edits this copy and never
            // the build output.
            foreach (var file in Directory.GetFiles(Path.Combine(AppContext.BaseDirectory, "www"), "*", SearchOption.AllDirectories))
            {
                var target = Path.Combine(ServerFolder, Path.GetRelativePath(Path.Combine(AppContext.BaseDirectory, "www"), file));
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                File.Copy(file, target);
            }

            StartServer(ClientSecret);
            Storage = Path.Combine(root, "device");
            Device = new AndroidDevice(Storage, Record);
            Device.Launch();
            WaitFor("msgToMobileInit");

            // the device loses its network for a moment once the app runs
            Device.Execute("network none");
            Device.Execute("network internet");
            WaitFor("msgToMobileWithEvent(\"PkNetworkStateChanged\", true, \"\", {\"__primitive\":\"lan\"})");
            // Taken once the lan event is logged, so it holds both start-up network events that
            // the connectivity test checks in order.
            StartLines = Lines;
        }

        // what the device printed while starting
        public string[] StartLines { get; }

        public string ServerFolder { get; }

        public string Storage { get; }

        public TelmenoServer.TelmenoServer Server { get; private set; }

        public AndroidDevice Device { get; }

        /// <summary>
        /// Sends Connection: close, so each request, Pause's probes included, opens a new
        /// connection instead of reusing a pooled one.
        /// </summary>
        public HttpClient Http { get; } = new HttpClient { DefaultRequestHeaders = { ConnectionClose = true } };

        public string AppUrl => $"http://localhost:{XwcContext.Port}";

        public string ServerUrl => $"http://localhost:{ServerPort}";

        public string[] Lines
        {
            get
            {
                lock (_lines)
                    return _lines.ToArray();
            }
        }

        public void StartServer(string clientSecret)
        {
            // Disposes the running server before a new one is made on the same ServerPort, for
            // example with another client secret.
            Server?.Dispose();
            Server = new TelmenoServer.TelmenoServer(ServerPort, ServerFolder, SessionToken, clientSecret);
        }

        public int Mark() => Lines.Length;

        // pauses the app and waits until its server refuses connections
        public void Pause()
        {
            var mark = Mark();
            Device.Execute("pause");
            WaitFor("msgToMobileWithEvent(\"AppStateWillPause\"", mark);
            for (var deadline = DateTime.UtcNow.AddSeconds(20); ; Thread.Sleep(100))
            {
                try
                {
                    // Wait wraps failures in AggregateException: the 1 s token ends a request that
                    // gets no answer and falls to the second catch, a refused connection surfaces
                    // as HttpRequestException and ends the wait, and a normal answer just loops.
                    Http.GetAsync(AppUrl, new CancellationTokenSource(1000).Token).Wait();
                }
                catch (AggregateException e) when (e.InnerException is HttpRequestException)
                {
                    return;
                }
                catch (AggregateException)
                {
                    // no answer: still stopping
                }

                Assert.True(DateTime.UtcNow < deadline, "the app's server did not stop");
            }
        }

        // the id of the last call
        public string LastId => _nextId.ToString();

        public Reply Call(string method, string json = null)
        {
            var id = Interlocked.Increment(ref _nextId).ToString();
            // Marked before the command runs, so a fast reply cannot land before the mark and be
            // skipped.
            var mark = Mark();
            Device.Execute($"call {id} {method} {json}");
            return ReplyTo(id, mark);
        }

        public Reply ReplyTo(string id, int from, string containing = "")
        {
            var match = DataReply.Match(WaitFor($"msgToMobileWithData(\"{id}\",", from, line => line.Contains(containing)));
            // A line that starts the reply but does not fit DataReply leaves the groups empty, and
            // int.Parse then throws FormatException.
            return new Reply(match.Groups["ok"].Value == "true", int.Parse(match.Groups["status"].Value),
                match.Groups["data"].Success ? Parse(match.Groups["data"].Value) : null);
        }

        // the data of the first event of that name after the mark
        public JToken Event(string name, int from, Func<JToken, bool> match = null) =>
            EventData(WaitFor($"msgToMobileWithEvent(\"{name}\"", from, line => match == null || match(EventData(line))));

        /// <summary>
        /// For ...PkNetworkStateChanged", true, "", {"__primitive":"lan"}) the first ", " followed
        /// by { or null is before the object, so the group is {"__primitive":"lan"}.
        /// </summary>
        public static JToken EventData(string line) => Parse(Regex.Match(line, @", (\{.*\}|null)\)$").Groups[1].Value);

        /// <summary>
        /// Scans while holding the lock; Monitor.Wait releases it until Record pulses or the time
        /// left runs out, then scans again from from. The 20 s deadline is fixed on entry, so
        /// wake-ups do not extend it.
        /// </summary>
        public string WaitFor(string text, int from = 0, Func<string, bool> match = null)
        {
            var deadline = DateTime.UtcNow.AddSeconds(20);
            lock (_lines)
            {
                while (true)
                {
                    var line = _lines.Skip(from).FirstOrDefault(l => l.Contains(text) && (match == null || match(l)));
                    if (line != null)
                        return line;
                    var left = deadline - DateTime.UtcNow;
                    Assert.True(left > TimeSpan.Zero, $"no line with `{text}` in time");
                    Monitor.Wait(_lines, left);
                }
            }
        }

        // restarts the app's server with a content type and returns the page load
        public string RestartWith(int contentType)
        {
            var mark = Mark();
            Assert.Equal(1, Call("AppRestartWithContent", $"{{\"content\":{contentType}}}").Status);
            var load = WaitFor("load: ", mark);
            // A content restart must not pass through a resume; the check covers only lines logged
            // up to the page load.
            Assert.DoesNotContain(Lines.Skip(mark), l => l.Contains("AppStateDidResume"));
            return load;
        }

        // publishes a newer cloud config (with a newer zip, at another location, if asked) and returns its version
        public int PublishConfig(bool newZip = false, JToken zipLocation = null)
        {
            var path = Path.Combine(ServerFolder, "xwc-config.json");
            var config = JObject.Parse(File.ReadAllText(path));
            // Counts up from the file's current value, so repeated publishes across tests keep
            // rising: a file at 3 becomes 4, and with newZip the zip version becomes 4 too.
            var version = config.Value<int>("version") + 1;
            config["version"] = version;
            if (newZip)
                config["zipContent"]!["version"] = version;
            if (zipLocation != null)
                config["zipContent"]!["location"] = zipLocation;
            File.WriteAllText(path, config.ToString());
            return version;
        }

        // the app's zip content, downloaded
        public void DownloadZip()
        {
            // Publishes a newer zip and asks for the latest info before the update, the order the
            // content tests use; the mark follows so only the update's events count.
            PublishConfig(true);
            Call("ContentLatestInfo");
            var mark = Mark();
            Assert.Equal(1, Call("UpdateZipContent").Data.Value<int>("status"));
            Event("ContentDownloadProgress", mark, e => e.Value<int>("status") == 4);
        }

        // the JSON as the front end gets it: dates stay strings
        public static JToken Parse(string json) =>
            JsonConvert.DeserializeObject<JToken>(json, new JsonSerializerSettings { DateParseHandling = DateParseHandling.None });

        public void Login() => Assert.True(Call("ClientAuthValidateLogin", $"{{\"sessionToken\":\"{SessionToken}\",\"store\":true}}").Value.Value<bool>());

        public void Dispose()
        {
            Server.Dispose();
        }

        private void Record(string line)
        {
            lock (_lines)
            {
                _lines.Add(line);
                Monitor.PulseAll(_lines);
            }
        }
    }

    /// <summary>
    /// Equality compares Success, Status and Data by Data's own Equals, which for a JObject is by
    /// reference, so expected replies use null Data or reuse the actual Data.
    /// </summary>
    public sealed record Reply(bool Success, int Status, JToken Data)
    {
        /// <summary>
        /// Unwraps {"__primitive": x} to x, so {"__primitive":"lan"} gives "lan"; other data, null
        /// included, is returned as is.
        /// </summary>
        public JToken Value => (Data as JObject)?["__primitive"] ?? Data;
    }

    /// <summary>
    /// Classes marked [Collection("app")] share one AppFixture, and xUnit runs a collection's tests
    /// one at a time over the shared log and device.
    /// </summary>
    [CollectionDefinition("app")]
    public class AppCollection : ICollectionFixture<AppFixture>
    {
    }
}
