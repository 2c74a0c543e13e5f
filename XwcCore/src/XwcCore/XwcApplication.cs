/*
 * Xamarin.Forms application that drives the container's lifecycle through XwcContext. On start it
 * picks which content to serve on a background task. On resume it refreshes the cloud config and
 * either restores or reboots the content. On sleep it notifies the page and stops the web server.
 * Each handler also reports a KnownState to XwcContext.State, and XwcContext.Initialize must run
 * before OnStart.
 */
using RalvoTo.Xwc.Core.BridgeModules;
using RalvoTo.Xwc.Core.Infrastructure.Logging;
using RalvoTo.Xwc.Core.Infrastructure.ServiceInterface;
using RalvoTo.Xwc.Core.Infrastructure.WebHost;
using System;
using System.Threading;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.PlatformConfiguration;
using Xamarin.Forms.PlatformConfiguration.AndroidSpecific;
using Application = Xamarin.Forms.Application;

namespace RalvoTo.Xwc.Core
{
    public class XwcApplication : Application
    {
        private const string LogSource = "XwcApplication";
        /// <summary>
        /// PublicationOnly lets racing threads each call DependencyService.Get but publishes only
        /// the first result.
        /// </summary>
        public readonly Lazy<IProgressHudService> ProgressHud = new Lazy<IProgressHudService>(() => DependencyService.Get<IProgressHudService>(), LazyThreadSafetyMode.PublicationOnly);

        public XwcApplication()
        {
            StaticLog.EnsureDebugLoggerIsRegistered();

            // Android-specific setting so the soft keyboard resizes the window.
            Current.On<Android>()
                   .UseWindowSoftInputModeAdjust(WindowSoftInputModeAdjust.Resize);
        }

        protected override void OnResume()
        {
            StaticLog.Trace();
            var hasInternet = ModNetwork.MightHaveInternet();
            if (hasInternet)
            {
                // we have connectivity
                // check whether we have new configuration available
                XwcContext.CloudConfigManager.CheckCloudConfigAsync();
            }

            XwcContext.State.UpdateState(KnownState.Resuming);

            // When offline and the shown content is not offline content, the app falls back to
            // boot content instead of resuming.
            if (hasInternet || XwcContext.WebServerIntegration.DisplaysOfflineContent)
            {
                XwcContext.WebServerIntegration.ResumeWithPreviousContent();
            }
            else
            {
                XwcContext.WebServerIntegration.StartWebServerWithContent(ServedContentType.Boot);
            }
        }

        protected override void OnSleep()
        {
            StaticLog.Trace();
            // The pause event is sent before the web server stops; ?. skips it when there is no
            // helper.
            XwcContext.BridgeInvocationHelper?.SendLifecycleEvent(HostBasics.EventNameAppWillPause);
            XwcContext.WebServerIntegration.Stop();
            XwcContext.State.UpdateState(KnownState.Paused);
        }

        protected override void OnStart()
        {
            StaticLog.Trace();
            // The state change happens before the guard, so it is recorded even when Initialize
            // was skipped.
            XwcContext.State.UpdateState(KnownState.Starting);
            if (XwcContext.WebServerIntegration == null)
                throw new Exception("make sure to call XwcContext.Initialize before the OnStart method is called");

            // The work runs on a pool thread, so blocking on DetermineStartupType().Result does
            // not stall the UI thread.
            Task.Run(() =>
            {
                var serveType = XwcContext.AppContentManager.DetermineStartupType().Result;

                if (serveType == ServedContentType.Boot)
                    XwcContext.CloudConfigManager.WillStartWithBootContent();

                // An attached debugger with EnableDevWebContent on overrides the chosen type with
                // Dev, after the boot-content notice was already sent.
                if (System.Diagnostics.Debugger.IsAttached && XwcContext.Settings.EnableDevWebContent)
                {
                    Swan.Logging.Logger.Warn("starting with attached debugger, loading development boot content");
                    serveType = ServedContentType.Dev;
                }

                if (XwcContext.Settings.WebServerDisabled == false)
                {
                    XwcContext.WebServerIntegration.StartWebServerWithContent(serveType);
                }
                else if (!string.IsNullOrWhiteSpace(XwcContext.Settings.StaticBrowserUrl))
                {
                    // HybridWebView.Load is marshalled to the main thread because this code runs
                    // on a pool thread.
                    Xamarin.Essentials.MainThread.BeginInvokeOnMainThread(() => XwcContext.HybridWebView.Load(XwcContext.Settings.StaticBrowserUrl));
                }
                else
                {
                    Swan.Logging.Logger.Error(
                        "web server disabled and no static content set",
                        LogSource);
                }
            });
        }
    }
}
