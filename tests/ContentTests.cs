/*
 * Exercises the app's content handling against the test server: current and latest config info,
 * downloading, cancelling and deleting the zip content, serving zip and forwarded cloud content
 * from the app's own port, and fetching or uploading files through the bridge. Most tests publish
 * a newer config with PublishConfig, ask for ContentLatestInfo, take a mark and wait for reply and
 * event lines after it. Zip delays and locations are put back in finally blocks because the server
 * and config are shared with every other test.
 */
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Xwc.Tests
{
    [Collection("app")]
    public class ContentTests
    {
        private readonly AppFixture _app;

        public ContentTests(AppFixture app)
        {
            _app = app;
        }

        [Fact]
        public void ContentInfo_ReportsTheAppAndANewerCloudConfigRaisesUpdateAvailable()
        {
            Assert.Equal("Bildpreisliste", _app.Call("ContentCurrentInfo").Data.Value<string>("appName"));

            var version = _app.PublishConfig();
            // The event is looked for only after this mark, that is, after the info call.
            var mark = _app.Mark();
            Assert.Equal(version, _app.Call("ContentLatestInfo").Data["info"]!.Value<int>("version"));
            Assert.Equal(version, _app.Event("ContentUpdateAvailable", mark)["info"]!.Value<int>("version"));
        }

        [Fact]
        public async Task UpdateZipContent_DownloadsWithProgressAndTheZipIsServedAtTheRoot()
        {
            _app.PublishConfig(true);
            _app.Call("ContentLatestInfo");
            var mark = _app.Mark();

            Assert.Equal(1, _app.Call("UpdateZipContent").Data.Value<int>("status"));
            // The first progress event must have status 2; the wait for status 4 then passes over
            // any others.
            Assert.Equal(2, _app.Event("ContentDownloadProgress", mark).Value<int>("status"));
            _app.Event("ContentDownloadProgress", mark, e => e.Value<int>("status") == 4);

            // After restarting with content 4 the page and files come from the downloaded zip;
            // /prices/frames falls back to index.html while /missing.js answers 404.
            Assert.EndsWith("200 \"Bildpreisliste v2\"", _app.RestartWith(4));
            Assert.Contains("console.log", await _app.Http.GetStringAsync(_app.AppUrl + "/app.js"));
            Assert.Equal(await _app.Http.GetStringAsync(_app.AppUrl + "/index.html"), await _app.Http.GetStringAsync(_app.AppUrl + "/prices/frames"));
            Assert.Equal(404, (int)(await _app.Http.GetAsync(_app.AppUrl + "/missing.js")).StatusCode);
        }

        [Fact]
        public void CancelDownload_ReportsCancelledAndSleepModeIsEnabledAgain()
        {
            // Delays the server's zip by 5000 ms so the download is still running when it is
            // cancelled.
            _app.Server.ZipDelayMs = 5000;
            try
            {
                _app.PublishConfig(true);
                _app.Call("ContentLatestInfo");
                var mark = _app.Mark();
                _app.Call("UpdateZipContent");
                // The task token to cancel is the id of the UpdateZipContent call.
                var download = _app.LastId;
                _app.WaitFor("log: Window: flags: KeepScreenOn", mark);

                mark = _app.Mark();
                Assert.Equal(new Reply(true, 1, null), _app.Call("CancelDownload", $"{{\"taskToken\":\"{download}\"}}"));
                // The download call answers a second time after the cancel; the new mark skips its
                // first reply, and this one carries status 3.
                Assert.Equal(3, _app.ReplyTo(download, mark).Data.Value<int>("status"));
                Assert.Equal(3, _app.Event("ContentDownloadProgress", mark).Value<int>("status"));
                _app.WaitFor("log: Window: flags: 0", mark);
            }
            finally
            {
                _app.Server.ZipDelayMs = 0;
            }
        }

        [Fact]
        public void UpdateZipContent_FromAMalformedUrlFailsAndCanBeStartedAgain()
        {
            // The URL lacks the colon after http, so the download fails with progress status -2.
            _app.PublishConfig(true, new JObject { ["isAbsolute"] = true, ["url"] = "http//localhost/app.zip" });
            _app.Call("ContentLatestInfo");
            try
            {
                var mark = _app.Mark();
                Assert.Equal(1, _app.Call("UpdateZipContent").Data.Value<int>("status"));
                Assert.Equal(-2, _app.Event("ContentDownloadProgress", mark).Value<int>("status"));
                _app.WaitFor("log: Window: flags: 0", mark);
                Assert.Equal(1, _app.Call("UpdateZipContent").Data.Value<int>("status"));
            }
            finally
            {
                // Puts back the relative app.zip location and reloads the info so later downloads
                // use the server again.
                _app.PublishConfig(true, new JObject { ["isAbsolute"] = false, ["url"] = "app.zip" });
                _app.Call("ContentLatestInfo");
            }
        }

        [Fact]
        public void DeleteZipContent_RemovesTheDownloadedZip()
        {
            _app.RestartWith(1);
            _app.DownloadZip();
            var content = Path.Combine(_app.Storage, "cache", ".content");
            // DownloadZip leaves exactly one XamOfflineZipContent_ file in cache/.content; the
            // delete must leave none.
            Assert.Single(Directory.GetFiles(content, "XamOfflineZipContent_*"));

            Assert.Equal(new Reply(true, 1, null), _app.Call("DeleteZipContent"));
            Assert.Empty(Directory.GetFiles(content, "XamOfflineZipContent_*"));
        }

        [Fact]
        public async Task CloudContent_IsForwardedWithHeadersAndBodyAndFallsBackToIndex()
        {
            // With content 3 the page is forwarded from the server, and unknown paths again fall
            // back to index.html.
            Assert.EndsWith("200 \"Bildpreisliste cloud\"", _app.RestartWith(3));
            Assert.Equal(await _app.Http.GetStringAsync(_app.AppUrl + "/index.html"), await _app.Http.GetStringAsync(_app.AppUrl + "/prices/frames"));

            var body = new ByteArrayContent(Encoding.UTF8.GetBytes("{\"frame\":\"A4\"}"));
            body.Headers.ContentType = MediaTypeHeaderValue.Parse("application/json; charset=utf-8");
            var post = new HttpRequestMessage(HttpMethod.Post, _app.AppUrl + "/orders") { Content = body, Headers = { { "x-order", "42" } } };
            var stored = JObject.Parse(await (await _app.Http.SendAsync(post)).Content.ReadAsStringAsync());

            // 14 is the UTF-8 length of {"frame":"A4"}: 1 for the brace, 7 for "frame", 1 for the
            // colon, 4 for "A4" and 1 for the closing brace.
            Assert.Equal(14, stored["files"]![0]!.Value<int>("size"));
            Assert.Equal("42", stored["headers"]!.Value<string>("x-order"));
            // The server stores each body under uploads, named after the request path.
            Assert.Equal("{\"frame\":\"A4\"}", File.ReadAllText(Path.Combine(_app.ServerFolder, "uploads", "orders")));

            // A binary body with a zero byte, compared byte for byte, so forwarding must pass it
            // unchanged.
            var picture = new byte[] { 0xFF, 0xD8, 0x00, 0xFE };
            await _app.Http.PostAsync(_app.AppUrl + "/pictures", new ByteArrayContent(picture) { Headers = { { "Content-Type", "image/jpeg" } } });
            Assert.Equal(picture, File.ReadAllBytes(Path.Combine(_app.ServerFolder, "uploads", "pictures")));
        }

        [Fact]
        public async Task RemoteFiles_AreFetchedByCacheBehaviourAndServedFromTheDeviceCache()
        {
            var note = $"{{\"files\":[\"{_app.ServerUrl}/files/note.txt\"],\"cacheBehaviour\":";
            // Clears the device cache first so the cacheOnly request finds nothing.
            _app.Call("FapClearRemoteFiles");

            var mark = _app.Mark();
            // cacheOnly with an empty cache replies success but reports the file failed, followed
            // by a completion line carrying this call's id.
            Assert.Equal(new Reply(true, 1, null), _app.Call("FapGetRemoteFiles", note + "\"cacheOnly\"}"));
            Assert.Equal(_app.ServerUrl + "/files/note.txt", _app.Event("FapFileFailed", mark).Value<string>("remoteFile"));
            _app.WaitFor($"msgToMobileEventCompleted(\"FapFileAvailable\", \"{_app.LastId}\")", mark);

            mark = _app.Mark();
            _app.Call("FapGetRemoteFiles", note + "\"remoteOnMiss\"}");
            var local = _app.Event("FapFileAvailable", mark).Value<string>("localFile");
            // remoteOnMiss downloads the file and hands back a URL on the app's own server under
            // .http-device-cache.
            Assert.StartsWith(_app.AppUrl + "/.http-device-cache/", local);
            Assert.Equal("a remote file\n", await _app.Http.GetStringAsync(local));

            mark = _app.Mark();
            _app.Call("FapGetRemoteFiles", $"{{\"files\":[\"{_app.ServerUrl}/files/note.txt?v=2\"],\"cacheBehaviour\":\"remoteOnly\"}}");
            Assert.Equal("a remote file\n", await _app.Http.GetStringAsync(_app.Event("FapFileAvailable", mark).Value<string>("localFile")));

            mark = _app.Mark();
            _app.Call("FapGetRemoteFiles", $"{{\"files\":[\"{_app.ServerUrl}/files/none.txt\"],\"cacheBehaviour\":\"remoteOnly\"}}");
            _app.Event("FapFileFailed", mark);

            _app.Call("FapClearRemoteFiles");
            // Once cleared, the earlier cached URL answers 404.
            Assert.Equal(404, (int)(await _app.Http.GetAsync(local)).StatusCode);
        }

        [Fact]
        public void PostLocalFile_UploadsACacheFileWithFormDataAndHeaders()
        {
            // The file sits in the cache and is named only by its file name with fileRefType 0.
            File.WriteAllText(Path.Combine(_app.Storage, "cache", "order.txt"), "frame A4");

            var reply = _app.Call("FapPostLocalFile",
                $"{{\"fileRef\":\"order.txt\",\"fileRefType\":0,\"uri\":\"{_app.ServerUrl}/uploads\",\"formData\":{{\"name\":\"order\",\"customer\":\"7\"}},\"headers\":{{\"x-order\":\"42\",\"Authorization\":\"Bearer 7\"}}}}");

            var stored = JObject.Parse(reply.Data.Value<string>("body"));
            // formData's name becomes the file part's name, sent as order.txt with the 8 bytes of
            // "frame A4"; the other field and both headers reach the server.
            Assert.Equal(new JObject { ["name"] = "order", ["fileName"] = "order.txt", ["size"] = 8 }, stored["files"]![0]);
            Assert.Equal("7", stored["fields"]!.Value<string>("customer"));
            Assert.Equal("42", stored["headers"]!.Value<string>("x-order"));
            Assert.Equal("Bearer 7", stored["headers"]!.Value<string>("Authorization"));
            // A missing local file still replies success, with status -8 and no data.
            Assert.Equal(new Reply(true, -8, null), _app.Call("FapPostLocalFile", $"{{\"fileRef\":\"none.txt\",\"uri\":\"{_app.ServerUrl}/uploads\"}}"));
        }
    }
}
