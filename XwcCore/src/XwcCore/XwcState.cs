/*
 * Tracks the container's KnownState and, on each change, shows or hides the progress HUD and
 * probes the page through JavaScript for window.AppBridge. When the probe finds the bridge, the
 * state is raised to BridgeActive. When the bridge is missing where it should exist, the page is
 * reloaded.
 */
using RalvoTo.Xwc.Core.BridgeModules;
using Microsoft.AppCenter.Analytics;
using Newtonsoft.Json;
using Swan.Logging;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace RalvoTo.Xwc.Core
{
    public class XwcState
    {
        private const string LogSource = nameof(XwcState);
        public KnownState IntegrationState { get; private set; } = KnownState.Stopped;

        private class CheckStateResult
        {
            public bool BridgeAva { get; set; }

            public int? Mode { get; set; }

            public int? Port { get; set; }
        }

        private CheckStateResult LatestBrowserState { get; set; }

        public void UpdateState(KnownState state)
        {
            // Repeated states are ignored, so there is no duplicate HUD, analytics event or probe.
            if (IntegrationState == state) return;

            var oldState = IntegrationState;
            var shouldBeAvailable = false;

            IntegrationState = state;
            Logger.Info($"new application state: {state}", LogSource);
            if (XwcContext.Settings.AppCenterAnalytics)
                Analytics.TrackEvent($"session state change to {state}");

            if (IntegrationState < KnownState.WebServerActive)
            {
                // starting or resuming, show progress hud
                (Application.Current as XwcApplication)?.ProgressHud.Value.Show();
                // States below WebServerActive get a second probe after 2.5 s that expects the
                // bridge. If by then the state is at or past WebServerActive but not BridgeActive
                // and AppBridge is absent, the page reloads. If the state is still below
                // WebServerActive, the probe just clears LatestBrowserState.
                Task.Delay(2500).ContinueWith(_ => CheckState(true));
            }

            if (IntegrationState >= KnownState.Paused)
                (Application.Current as XwcApplication)?.ProgressHud.Value.Dismiss();

            // Only a resume that reaches WebServerActive expects the bridge right away; other
            // changes get that expectation only from the delayed probe.
            if (oldState == KnownState.Resuming && IntegrationState == KnownState.WebServerActive)
            {
                // we should have the bridge again
                shouldBeAvailable = true;
            }

            Task.Run(() => CheckState(shouldBeAvailable));
        }

        private async Task CheckState(bool shouldBeAvailable)
        {
            if (IntegrationState < KnownState.WebServerActive)
            {
                LatestBrowserState = null;
                return;
            }

            // Once BridgeActive, probing stops until the state drops below it.
            if (IntegrationState == KnownState.BridgeActive)
                return;

            var result = await XwcContext.HybridWebView.JsExecCallback(
                "(function () { return  { mode: window.AppBridge?.mMode, port: window.AppBridge?.port, bridgeAva: window.AppBridge !== undefined } })();",
                false);

            // An empty result leaves LatestBrowserState null, which counts as no bridge.
            LatestBrowserState = !string.IsNullOrEmpty(result) ? JsonConvert.DeserializeObject<CheckStateResult>(result) : null;
            if (LatestBrowserState?.BridgeAva != true & shouldBeAvailable)
            {
                Analytics.TrackEvent("bridge unavailable although it should be, reloading content");
                Device.BeginInvokeOnMainThread(XwcContext.WebServerIntegration.TryReloadPage);
            }
            Logger.Info($"state check result: mode {LatestBrowserState?.Mode ?? -1}, available: {(LatestBrowserState?.BridgeAva ?? false)}",
                        LogSource);
            if (LatestBrowserState?.BridgeAva ?? false)
            {
                // Calling UpdateState here runs CheckState again, which stops at the BridgeActive
                // check.
                if (IntegrationState < KnownState.BridgeActive)
                    UpdateState(KnownState.BridgeActive);
            }
        }
    }
}
