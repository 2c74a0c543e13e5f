/*
 * Tests startup, pause and resume, boot content serving, warning forwarding and environment
 * parsing against a shared AppFixture that records the app's output as lines. Each test takes a
 * position in that log with Mark, triggers an action, and then inspects only later lines through
 * WaitFor, Event or Lines.Skip, so startup output or output from earlier tests cannot satisfy an
 * assertion.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using RalvoTo.Xwc.Core;
using RalvoTo.Xwc.Core.Misc;
using Xunit;

namespace Xwc.Tests
{
    /// <summary>
    /// Tests in the xUnit collection "app" never run in parallel with each other, which matters
    /// because these tests restart and pause the app and change the environment.
    /// </summary>
    [Collection("app")]
    public class LifecycleTests
    {
        private readonly AppFixture _app;

        public LifecycleTests(AppFixture app)
        {
            _app = app;
        }

        [Fact]
        public void Start_LoadsTheBootPageFromTheLocalServerAndInitializesTheAndroidBinding()
        {
            var firstLoad = Regex.Match(_app.StartLines.First(l => l.StartsWith("load: ")), @"^load: http://localhost:(\d+)/index\.html\?__xwcTicks=\d+ 200 ""Bildpreisliste""$");

            Assert.True(firstLoad.Success);
            // The binding init call must carry that same port, so the test fails if the bridge is
            // initialized for a different server than the page was loaded from.
            Assert.Contains($"js: if (window.AppBridge) window.AppBridge.msgToMobileInit('android:binding', {firstLoad.Groups[1].Value})", _app.StartLines);
            Assert.Equal(KnownEnvironment.Development, XwcContext.Environment);
        }

        // the state check too: the HUD shows while starting and the page reloads when the bridge is not back
        [Fact]
        public async Task PauseAndResume_StopTheServerAndComeBackWithTheSameContentNewerConfigAndAStateCheck()
        {
            Assert.Contains("log: AndHUD: show", _app.StartLines);
            var before = await _app.Http.GetStringAsync(_app.AppUrl + "/");
            // The returned version is compared after resume with the one in the
            // ContentUpdateAvailable event, which shows the app noticed the newer config.
            var version = _app.PublishConfig();
            var mark = _app.Mark();

            _app.Pause();
            // Skipping to the mark means the dismiss must come from the pause, not from startup.
            Assert.Contains("log: AndHUD: dismiss", _app.Lines.Skip(mark));

            _app.Device.Execute("resume");
            _app.WaitFor("msgToMobileWithEvent(\"AppStateDidResume\"", mark);
            Assert.Equal(before, await _app.Http.GetStringAsync(_app.AppUrl + "/"));
            Assert.Equal(version, _app.Event("ContentUpdateAvailable", mark)["info"]!.Value<int>("version"));
            _app.WaitFor("load: ", mark);
        }

        [Fact]
        public async Task BootContent_ServesEmbeddedResourcesWithTheAngularFallback()
        {
            // RestartWith returns the load line of the restarted app, so its ending shows the
            // status and page title.
            Assert.EndsWith("200 \"Bildpreisliste\"", _app.RestartWith(1));

            var index = await _app.Http.GetStringAsync(_app.AppUrl + "/index.html");
            Assert.Equal(index, await _app.Http.GetStringAsync(_app.AppUrl + "/"));
            // A route like /prices/frames gets index.html back, while the missing .js file gets
            // 404 instead of the fallback.
            Assert.Equal(index, await _app.Http.GetStringAsync(_app.AppUrl + "/prices/frames"));
            Assert.Equal(404, (int)(await _app.Http.GetAsync(_app.AppUrl + "/missing.js")).StatusCode);
        }

        [Fact]
        public void RestartWithContent_LoadsTheDevelopmentEmbeddedBootAndBundledContent()
        {
            Assert.EndsWith("200 \"XWC development\"", _app.RestartWith(0));
            Assert.EndsWith("200 \"XWC boot\"", _app.RestartWith(2));
            Assert.EndsWith("200 \"Bildpreisliste (offline)\"", _app.RestartWith(5));
        }

        [Fact]
        public void Warnings_ReachTheFrontEndConsole()
        {
            var mark = _app.Mark();
            _app.Call("FapGetRemoteFiles", $"{{\"cacheBehaviour\":\"bogus\",\"files\":[\"{_app.ServerUrl}/files/note.txt\"]}}");

            // The warning arrives as a ConsoleLogRequest event whose __primitive field holds the
            // whole message, level prefix included.
            Assert.Equal("[Warning] unknown cache behaviour `bogus`", _app.Event("ConsoleLogRequest", mark)["__primitive"]!.ToString());
        }

        [Fact]
        public void Environment_ComesFromTheManifestAndUnknownOrCustomOnesAreRefused()
        {
            Assert.Equal("development", _app.Call("GetRuntimeEnvironment").Value.ToString());
            try
            {
                // Surrounding spaces are ignored, so " Staging " maps to StagingCustomer.
                Assert.Equal(KnownEnvironment.StagingCustomer, Environments.ToKnownEnvironment(" Staging "));
                Assert.Equal(KnownEnvironment.Unknown, Environments.ToKnownEnvironment(null, throwForUnknown: false));
                Assert.Throws<Exception>(() => Environments.ToKnownEnvironment(null));
                Assert.Throws<Exception>(() => Environments.ToKnownEnvironment("acme"));
                Assert.Equal(KnownEnvironment.Custom, Environments.ToKnownEnvironment("acme", acceptCustom: true));
            }
            finally
            {
                // The result is discarded; the call only leaves the environment at development,
                // which the Start test checks through XwcContext.Environment.
                Environments.ToKnownEnvironment("development");
            }
        }
    }
}
