using RalvoTo.Xwc.Core.Models.Settings;
using Swan.Logging;
using System;
using Xamarin.Forms;
using static RalvoTo.Xwc.Core.XwcContext;

namespace RalvoTo.Xwc.Core.Infrastructure.WebHost
{
    /// <summary>
    /// This class can be used to provide an "offline optimized" host process based on EmbedIO.
    /// Create an instance of this class in your normal application entry point, eg. MainActivity.cs in 
    /// android or Appdelegate.cs in apple devices. This class will take care of most things which would need 
    /// to be handled by an application which needs to render app content.
    /// </summary>
    public class WebServerIntegration
    {
        private static string LogSource => "WebServerIntegration";
        /// <summary>
        /// Only valid after StartWebServerWithContent has run; WebServer is null before that.
        /// </summary>
        public bool DisplaysOfflineContent => WebServer.ContentType != ServedContentType.Cloud;

        public AppWebServer WebServer { get; private set; }

        public void ResumeWithPreviousContent()
        {
            WebServer?.ResumeWithPreviousContent();
        }

        public void StartWebServerWithContent(ServedContentType type)
        {
            Logger.Trace($"{nameof(StartWebServerWithContent)} with type {type}", LogSource);


            // Each call creates a new server instance and overwrites the reference to the previous
            // one.
            WebServer = new AppWebServer();


            // Subscribes before starting so the port event cannot fire before a handler is
            // attached.
            WebServer.OnListeningOnPort += WebServerOnListeningOnPort;

            WebServer.StartWebServer(type);
        }

        public void Stop()
        {
            // The bridge is told first, while the server instance still exists.
            XwcContext.BridgeInvocationHelper.OnWebServerStopped();
            WebServer?.Stop();
        }

        public void TryReloadPage()
        {
            // Uses the static port of the last started server.
            ConfigureWebViewAndLoad(AppWebServer.Port);
        }

        /// <summary>
        /// The __xwcTicks value changes on every load so the web view cannot reuse a cached page.
        /// Angular content opens its configured route; everything else opens index.html.
        /// </summary>
        private void ConfigureWebViewAndLoad(int port)
        {
            
            XwcContext.HybridWebView.SetBouncesEnabled(false);
            XwcContext.HybridWebView.SetHorizontalScrollBarEnabled(false);

            if (WebServer.ActiveConfiguration?.Type == ContentHostType.Angular)
            {
                XwcContext.HybridWebView.Load(
                    $"http://localhost:{port}/{WebServer.ActiveConfiguration.Route}?__xwcTicks={DateTime.UtcNow.Ticks}");
            }
            else
            {
                XwcContext.HybridWebView.Load($"http://localhost:{port}/index.html?__xwcTicks={DateTime.UtcNow.Ticks}");
            }

            XwcContext.State.UpdateState(KnownState.ContentActive);
            
            Logger.Trace("web frontend load request sent", LogSource);
        }

        private void WebServerOnListeningOnPort(object sender, int port)
        {
            Logger.Info($"web server ready, listening on port {port}", LogSource);
            try
            {
                // The port event may arrive off the UI thread, and the web view must be touched on
                // the main thread. The catch covers only scheduling, not errors inside the lambda.
                Device.BeginInvokeOnMainThread(() =>
                {
                    ConfigureWebViewAndLoad(port);
                });
            }
            catch (Exception e)
            {
                Logger.Warn("failed loading url in web view with error: " + e.Message, LogSource);
            }
        }
    }
}
