/*
 * Tests the authentication bridge calls, the API proxy on the app's local server, content pack
 * download, cancellation and serving, and the HTTP client's certificate check, using the fixture's
 * fake backend server. xUnit creates a new instance for each test, and the constructor logs in, so
 * every test starts with a session. Bridge calls go through _app.Call and are checked either as
 * Reply values, with a success flag and a numeric code, or through the Data and Value of the
 * answer. Every test that stops or reconfigures the server restores it in a finally block, because
 * later tests in the collection reuse it.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using RalvoTo.Xwc.Core.Infrastructure.ServiceInterface;
using Xamarin.Forms;
using Xunit;

namespace Xwc.Tests
{
    [Collection("app")]
    public class TelmenoTests
    {
        /// <summary>
        /// Request body that names the pack the download tests use; Pack1Zip is the file the app
        /// stores for that pack.
        /// </summary>
        private const string Pack1 = "{\"mediaId\":\"media1\",\"packId\":\"pack1\"}";
        private readonly AppFixture _app;

        public TelmenoTests(AppFixture app)
        {
            _app = app;
            _app.Login();
        }

        private string Pack1Zip => Path.Combine(_app.Storage, "cache", ".content-pack", "XamContentPack_media1-pack1");

        [Fact]
        public void ClientAuth_ValidatesStoresLoadsAndLogsOutTheSession()
        {
            var keys = _app.Call("ClientAuthGetKeys").Data;
            Assert.Equal("bildpreisliste-android", keys.Value<string>("clientKey"));
            Assert.True(Guid.TryParse(keys.Value<string>("deviceId"), out _));

            // Logging out answers code 1; after that, loading the stored session answers -304
            // instead of a session.
            Assert.Equal(new Reply(true, 1, null), _app.Call("ClientAuthLogout"));
            Assert.Equal(new Reply(true, -304, null), _app.Call("ClientAuthLoadSession", "{}"));
            // Validating with store false succeeds but keeps nothing, as the repeated -304 below
            // shows, so Login is needed again before a load returns true.
            Assert.True(_app.Call("ClientAuthValidateLogin", $"{{\"sessionToken\":\"{AppFixture.SessionToken}\",\"store\":false}}").Value.Value<bool>());
            Assert.Equal(new Reply(true, -304, null), _app.Call("ClientAuthLoadSession", "{}"));
            _app.Login();
            Assert.True(_app.Call("ClientAuthLoadSession", "{\"useBiometrics\":false}").Value.Value<bool>());
        }

        [Fact]
        public void ClientAuth_RefusesWrongTokensPinCodesAndClientSecrets()
        {
            // An unknown token is answered with a success flag and code -301 rather than a thrown
            // error.
            Assert.Equal(new Reply(true, -301, null), _app.Call("ClientAuthValidateLogin", "{\"sessionToken\":\"stolen\"}"));

            // Storing with a PIN makes later loads depend on it: no PIN gives -22, a wrong PIN
            // gives -21, and only 1234 returns true.
            _app.Call("ClientAuthValidateLogin", $"{{\"sessionToken\":\"{AppFixture.SessionToken}\",\"store\":true,\"usePinCode\":\"1234\"}}");
            Assert.Equal(new Reply(true, -22, null), _app.Call("ClientAuthLoadSession", "{\"useBiometrics\":false}"));
            Assert.Equal(new Reply(true, -21, null), _app.Call("ClientAuthLoadSession", "{\"useBiometrics\":false,\"usePinCode\":\"0000\"}"));
            Assert.True(_app.Call("ClientAuthLoadSession", "{\"useBiometrics\":false,\"usePinCode\":\"1234\"}").Value.Value<bool>());

            // A server restarted with another client secret makes the valid token fail with -302;
            // the finally block restarts it with the fixture's secret for the other tests.
            _app.StartServer("another-client-secret");
            try
            {
                Assert.Equal(new Reply(true, -302, null), _app.Call("ClientAuthValidateLogin", $"{{\"sessionToken\":\"{AppFixture.SessionToken}\"}}"));
            }
            finally
            {
                _app.StartServer(AppFixture.ClientSecret);
            }
        }

        [Fact]
        public async Task TelmenoProxy_AddsTheSessionAndClientSecretThroughTheHttpClientServiceAndAnswersCors()
        {
            var url = _app.AppUrl + "/xwc/telmeno/core-api/v1/client-auth/test";
            var mark = _app.Mark();

            // The local /xwc/... path is forwarded to the fake server's /core-api/... path, and
            // the AndroidMessageHandler log line shows that the request went out through the HTTP
            // client service's handler.
            var response = await _app.Http.SendAsync(new HttpRequestMessage(HttpMethod.Get, url) { Headers = { { "Origin", _app.AppUrl } } });
            Assert.Equal("true", await response.Content.ReadAsStringAsync());
            Assert.Equal(_app.AppUrl, response.Headers.GetValues("Access-Control-Allow-Origin").Single());
            _app.WaitFor($"log: AndroidMessageHandler: GET {_app.ServerUrl}/core-api/v1/client-auth/test", mark);

            mark = _app.Mark();
            // The preflight OPTIONS request is answered locally with 200 and the allowed headers,
            // and no handler line appears after the mark, so it is never forwarded.
            var options = await _app.Http.SendAsync(new HttpRequestMessage(HttpMethod.Options, url) { Headers = { { "Origin", _app.AppUrl } } });
            Assert.Equal(200, (int)options.StatusCode);
            Assert.EndsWith(",x-current-tenant", options.Headers.GetValues("Access-Control-Allow-Headers").Single());
            Assert.DoesNotContain(_app.Lines.Skip(mark), l => l.Contains("AndroidMessageHandler"));

            // another site's page may not read the answers
            var foreign = await _app.Http.SendAsync(new HttpRequestMessage(HttpMethod.Get, url) { Headers = { { "Origin", "http://example.com" } } });
            Assert.Equal(_app.AppUrl, foreign.Headers.GetValues("Access-Control-Allow-Origin").Single());

            // A request with another method and no Origin header is still forwarded.
            Assert.Equal("true", await (await _app.Http.SendAsync(new HttpRequestMessage(HttpMethod.Patch, url))).Content.ReadAsStringAsync());

            // With the fake server gone, the proxy answers 500.
            _app.Server.Dispose();
            try
            {
                Assert.Equal(500, (int)(await _app.Http.GetAsync(url)).StatusCode);
            }
            finally
            {
                _app.StartServer(AppFixture.ClientSecret);
            }
        }

        [Fact]
        public void ContentPacks_AreListedDownloadedOnceAndDeleted()
        {
            Assert.Equal(new[] { "pack1", "pack2" }, _app.Call("ContentPackList").Data.Select(p => p.Value<string>("packId")));

            DownloadPack1();
            Assert.True(File.Exists(Pack1Zip));
            // Updating a pack that is already downloaded answers status 4, not the 1 that
            // DownloadPack1 expects from a fresh start.
            Assert.Equal(4, _app.Call("ContentPackUpdate", Pack1).Data.Value<int>("status"));

            _app.Call("ContentPackDelete", Pack1);
            Assert.False(File.Exists(Pack1Zip));
        }

        [Fact]
        public void ContentPackUpdate_RefusesUnknownAndUnpublishedPacksAndIsCancelled()
        {
            Assert.Equal(new Reply(true, -401, null), _app.Call("ContentPackUpdate", "{\"mediaId\":\"media1\",\"packId\":\"none\"}"));
            // An unknown pack gives -401; pack2, and pack1 while the server is marked unavailable,
            // both give -402.
            Assert.Equal(new Reply(true, -402, null), _app.Call("ContentPackUpdate", "{\"mediaId\":\"media1\",\"packId\":\"pack2\"}"));
            _app.Server.Unavailable = true;
            try
            {
                Assert.Equal(new Reply(true, -402, null), _app.Call("ContentPackUpdate", Pack1));
            }
            finally
            {
                _app.Server.Unavailable = false;
            }

            _app.Call("ContentPackDelete", Pack1);
            // Delaying the zip by 5 seconds keeps the download pending, and the test waits for the
            // KeepScreenOn flag before cancelling.
            _app.Server.ZipDelayMs = 5000;
            try
            {
                var mark = _app.Mark();
                _app.Call("ContentPackUpdate", Pack1);
                // The id of the update call is used both as the task token for cancelling and as
                // the id the delayed reply is matched to.
                var download = _app.LastId;
                _app.WaitFor("log: Window: flags: KeepScreenOn", mark);

                mark = _app.Mark();
                Assert.Equal(new Reply(true, 1, null), _app.Call("ContentPackCancelDownload", $"{{\"taskToken\":\"{download}\"}}"));
                // The pending update call then replies with status 3, and no zip is left behind.
                _app.ReplyTo(download, mark, "\"status\":3");
                Assert.False(File.Exists(Pack1Zip));
            }
            finally
            {
                _app.Server.ZipDelayMs = 0;
            }
        }

        [Fact]
        public void ContentPackDebugEvents_AreSentUntilStopped()
        {
            var mark = _app.Mark();
            _app.Call("ContentPackDebugStartEvents");
            Assert.Equal(2, _app.Event("ContentPackDownloadProgress", mark).Value<int>("status"));

            _app.Call("ContentPackDebugStopEvents");
            // The mark is taken after the stop call, and the 1.5 second sleep gives any events
            // still being sent time to appear before the test checks that none did.
            mark = _app.Mark();
            Thread.Sleep(1500);
            Assert.DoesNotContain(_app.Lines.Skip(mark), l => l.Contains("ContentPackDownloadProgress"));
        }

        [Fact]
        public async Task PackContent_IsServedFromTheDownloadedZip()
        {
            DownloadPack1();

            // The pack's info URL reports it as available, and files from the zip are served below
            // that URL.
            var info = JObject.Parse(await _app.Http.GetStringAsync(_app.AppUrl + "/xwc/pack/media1/pack1"));
            Assert.True(info.Value<bool>("available"));
            Assert.Equal("Preisliste 2026: Rahmen A4 12,50 EUR\n", await _app.Http.GetStringAsync(_app.AppUrl + "/xwc/pack/media1/pack1/prices.txt"));
            // An unknown pack gives 404, while a path without a pack id gives 400.
            Assert.Equal(404, (int)(await _app.Http.GetAsync(_app.AppUrl + "/xwc/pack/media1/none")).StatusCode);
            Assert.Equal(400, (int)(await _app.Http.GetAsync(_app.AppUrl + "/xwc/pack/media1")).StatusCode);
        }

        [Fact]
        public void HttpClientService_AcceptsValidCertificatesAndRefusesUntrustedChains()
        {
            var validate = ((HttpClientHandler)DependencyService.Get<IHttpClientService>().GetClientHandler()).ServerCertificateCustomValidationCallback!;
            // This self-signed certificate is valid from yesterday to tomorrow; its chain is built
            // without revocation checks, and the result of Build is ignored.
            using var key = RSA.Create(2048);
            using var certificate = new CertificateRequest("CN=untrusted", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)
                .CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddDays(1));
            using var chain = new X509Chain { ChainPolicy = { RevocationMode = X509RevocationMode.NoCheck } };
            chain.Build(certificate);

            // For these inputs, the callback's answer follows the policy errors passed in: None
            // accepts the self-signed certificate, while a name mismatch or chain errors refuse
            // it.
            Assert.True(validate(null, certificate, chain, SslPolicyErrors.None));
            Assert.False(validate(null, certificate, chain, SslPolicyErrors.RemoteCertificateNameMismatch));
            Assert.False(validate(null, certificate, chain, SslPolicyErrors.RemoteCertificateChainErrors));
        }

        private void DownloadPack1()
        {
            // Deleting first makes the update start a fresh download that answers status 1; the
            // helper then looks for a progress event with status 4 after the mark before callers
            // check the zip.
            _app.Call("ContentPackDelete", Pack1);
            var mark = _app.Mark();
            Assert.Equal(1, _app.Call("ContentPackUpdate", Pack1).Data.Value<int>("status"));
            _app.Event("ContentPackDownloadProgress", mark, e => e.Value<int>("status") == 4);
        }
    }
}
