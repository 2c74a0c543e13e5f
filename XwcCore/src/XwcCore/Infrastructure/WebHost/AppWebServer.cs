using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using EmbedIO;
using EmbedIO.Files;
using EmbedIO.Net;
using EmbedIO.Sessions;
using RalvoTo.Xwc.Core.Infrastructure.Telmeno;
using RalvoTo.Xwc.Core.Infrastructure.Content;
using RalvoTo.Xwc.Core.Models.Events;
using RalvoTo.Xwc.Core.Models.Settings;
using Swan.Logging;
using Xamarin.Forms;

namespace RalvoTo.Xwc.Core.Infrastructure.WebHost
{
    /// <summary>
    /// Hosts the local EmbedIO server that serves app content for one ServedContentType at a time.
    /// It tells a resume (same port and type as before Stop) apart from a fresh start.
    /// </summary>
    public class AppWebServer
    {
        private const string LogSource = "AppWebServer";
        private const string DeviceFileCacheSegment = ".http-device-cache";

        /// <summary>
        /// Temp folder served as static files under "/.http-device-cache/" on every run.
        /// </summary>
        internal static readonly string DeviceFileCachePath =
            Path.Combine(Path.GetTempPath(), DeviceFileCacheSegment);

        private readonly Semaphore _webServerLock = new Semaphore(1, 1);
        private TelmenoReverseProxy _telmenoReverseProxy;
        private CancellationTokenSource _cancellationTokenSource;
        private ServedContentType _previousContentType;
        private int? _previousPort;
        private LocalReverseProxy _reverseProxy;

        public event EventHandler<WebServerStartingEventArgs> WebServerStarting;

        /// <summary>
        /// Port is only set by StartWebServer, so this URL uses port 0 before the first start.
        /// </summary>
        public static string DeviceFileCacheUrl => $"http://localhost:{Port}/{DeviceFileCacheSegment}/";

        internal static int Port { get; private set; }

        public XamActiveContent ActiveConfiguration { get; set; }

        public ServedContentType ContentType { get; private set; }

        public WebServer InternalWebServer { get; private set; }

        public MultiFileModule MultiFileModule { get; private set; }


        /// <summary>
        /// Uses XwcContext.Port if it is non-zero and can be bound on loopback. Otherwise binding
        /// port 0 makes the OS assign a free port, which is then read back from LocalEndpoint.
        /// </summary>
        private static int FreeTcpPort()
        {
            // primary override
            if (XwcContext.Port != 0)
            {
                try
                {
                    var primaryListener = new TcpListener(IPAddress.Loopback, XwcContext.Port);
                    primaryListener.Start();
                    primaryListener.Stop();
                    return XwcContext.Port;
                }
                catch (Exception primaryListenerEx)
                {
                }
            }

            // try choose random port
            var tempListener = new TcpListener(IPAddress.Loopback, 0);
            tempListener.Start();
            var port = ((IPEndPoint)tempListener.LocalEndpoint).Port;
            tempListener.Stop();
            return port;
        }

        public void RestartWithContent(ServedContentType contentType)
        {
            // Runs off the calling thread. Stop and StartWebServer are marshalled to the main
            // thread, where the UI toolkit expects them.
            Task.Run(async () =>
            {
                Logger.Info($"(restart) stopping for content type {Enum.GetName(typeof(ServedContentType), _previousContentType)}", LogSource);
                await Device.InvokeOnMainThreadAsync(Stop);

                // Gives the server time to leave Listening. StartWebServer waits at most 2.5 s
                // more. This must come after Stop, because Stop sets _previousPort, which is
                // cleared next.
                Thread.Sleep(250);

                _previousPort = null; // a restart is no resume: the web view loads the new content
                Logger.Info($"(restart) starting for content type {Enum.GetName(typeof(ServedContentType), contentType)}", LogSource);
                await Device.InvokeOnMainThreadAsync(() => StartWebServer(contentType));
            });
            
        }

        /// <summary>
        /// Reuses the type saved by Stop and keeps _previousPort. If the same port is bound again,
        /// WsOnStateChanged treats this as a resume.
        /// </summary>
        public void ResumeWithPreviousContent()
        {
            StartWebServer(_previousContentType);
        }

        public void StartWebServer(ServedContentType contentType)
        {
            // The "D" format is 36 characters, so characters 32–35 are the last four hex digits.
            // They form a short tag that ties together the log lines of one run.
            var runSeq = Guid.NewGuid().ToString("D").Substring(32, 4);
            Port = FreeTcpPort();

            // ensure web server is stopped
            int waitingFor = 0;
            // Polls every 250 ms. The 11th check pushes waitingFor to 2750, which is above 2500,
            // so it gives up after 2.5 s of sleeping. This blocks the calling thread.
            while (InternalWebServer != null && InternalWebServer.State == WebServerState.Listening)
            {
                Logger.Info($"web server is already or still running, sleeping 250ms (so far {waitingFor}ms) ...", LogSource);
                waitingFor += 250;
                if (waitingFor > 2500)
                {
                    Logger.Warn($"web server did not stop within reasonable time, skipping start request", LogSource);
                    return;
                }
                Thread.Sleep(250);
            }
            
            // A new source for each run. Stop cancels the current one, so calling Stop before any
            // start throws.
            _cancellationTokenSource = new CancellationTokenSource();

            if (!Directory.Exists(DeviceFileCachePath))
            {
                Directory.CreateDirectory(DeviceFileCachePath);
            }

            // On Android it listens on all interfaces, elsewhere only on localhost.
            var url = Device.RuntimePlatform == "Android"
                      ? $"http://*:{XwcContext.Port}"
                      : $"http://localhost:{XwcContext.Port}";

            Logger.Info($"({runSeq}) starting web server on port {XwcContext.Port}, listing on `{url}`", LogSource);

            Task.Run(
                async () =>
                {
                    using (InternalWebServer = new WebServer(url)
                        .WithLocalSessionManager())
                    {
                        InternalWebServer.WithStaticFolder(
                            $"/{DeviceFileCacheSegment}/",
                            DeviceFileCachePath,
                            false);

                        // WebServerStarting is raised twice: before the content routes
                        // (DocRootConfigured false) and after them. This lets handlers register
                        // modules ahead of or behind the content.
                        var wsStarting = new WebServerStartingEventArgs
                        {
                            WebServer = InternalWebServer,
                            DocRootConfigured = false
                        };

                        WebServerStarting?.Invoke(this, wsStarting);
                        GetRootPathConfig(contentType);
                        wsStarting.DocRootConfigured = true;
                        WebServerStarting?.Invoke(this, wsStarting);

                        InternalWebServer.StateChanged += WsOnStateChanged;
                        InternalWebServer.OnHttpException += OnHttpException;

                        try
                        {
                            // Held for the whole run, so a second run's RunAsync waits until the
                            // previous server has returned.
                            _webServerLock.WaitOne();
                            await InternalWebServer.RunAsync(_cancellationTokenSource.Token);
                            InternalWebServer.StateChanged -= WsOnStateChanged;
                            Logger.Info($"({runSeq}) web server stopped", LogSource);
                        }
                        catch (Exception ex)
                        {
                            Logger.Error($"({runSeq}) web server failed with {ex.GetType().Name}: {ex.Message}", LogSource);
                        }
                        finally
                        {
                            _webServerLock.Release();
                        }
                    }
                    // Runs after the server is disposed, whether RunAsync ended normally or threw.
                    EndPointManager.ClearListeners();
                });
        }

        /// <summary>
        /// Records the port and type that a later resume compares against. Requires a prior
        /// StartWebServer.
        /// </summary>
        public void Stop()
        {
            _previousPort = XwcContext.Port;
            _previousContentType = ContentType;
            _cancellationTokenSource.Cancel();
            _reverseProxy = null;
        }

        private void AddTelmenoProxy()
        {
            // Created once and reused across restarts. Its route must be added to each new
            // WebServer.
            if (_telmenoReverseProxy == null)
            {
                _telmenoReverseProxy = new TelmenoReverseProxy();
            }

            InternalWebServer
                .WithAction(TelmenoReverseProxy.DefaultPrefix, HttpVerbs.Any, context => _telmenoReverseProxy.Process(context));
        }

        private void AddPackSupport()
        {
            if (MultiFileModule == null)
            {
                MultiFileModule = new MultiFileModule(MultiFileModule.DefaultPrefix);
            }

            InternalWebServer
                .WithAction(
                    MultiFileModule.DefaultPrefix,
                    HttpVerbs.Any,
                    context => MultiFileModule.Process(context));
        }

        private void AddZipProxy(string baseRoute, string filePath, XamActiveContent content)
        {
            ActiveConfiguration = XwcContext.LocalConfig.ZipContentActive;
            InternalWebServer
                .WithModule(
                    new FileModule(
                        baseRoute,
                        new SimpleZipProvider(filePath, content)));
        }

        /// <summary>
        /// Sets ContentType before the routes are added, because WsOnStateChanged compares it with
        /// the previous type. Dev, Boot and EmbeddedBoot leave ActiveConfiguration null.
        /// </summary>
        private void GetRootPathConfig(ServedContentType servedContentType)
        {
            ContentType = servedContentType;
            ActiveConfiguration = null;

            if (XwcContext.Settings.WebServerAddTelmenoProxy)
            {
                AddTelmenoProxy();
            }

            if (XwcContext.Settings.WebServerAddPackSupport)
            {
                AddPackSupport();
            }

            // This hook runs after the optional routes and before the content route at "/", so
            // routes it adds come first.
            XwcContext.InternalWebServerConfiguring(this);

            switch (servedContentType)
            {
                case ServedContentType.Dev:
                    WebServerAddEmbeddedResources(GetType().Assembly, $"{typeof(XwcContext).Namespace}.html_dev");
                    break;
                case ServedContentType.Boot:
                    WebServerAddEmbeddedResources(
                        XwcContext.Settings.BootContentAssembly ?? GetType().Assembly,
                        XwcContext.Settings.BootContentPathPrefix ?? $"{typeof(XwcContext).Namespace}.html_boot"
                    );
                    break;
                case ServedContentType.EmbeddedBoot:
                    WebServerAddEmbeddedResources(GetType().Assembly, $"{typeof(XwcContext).Namespace}.html_boot");
                    break;
                case ServedContentType.Cloud:
                    var ac = XwcContext.LocalConfig.RpContentActive;
                    Logger.Info($"serving cloud content from: {ac}", LogSource);
                    ActiveConfiguration = XwcContext.LocalConfig.RpContentActive;
                    // The lambda captures the local variable, so it keeps its proxy after Stop
                    // clears _reverseProxy.
                    var reverseProxy = _reverseProxy = new LocalReverseProxy(XwcContext.LocalConfig.RpContentActive);
                    InternalWebServer
                        .WithAction("/", HttpVerbs.Any, context => reverseProxy.Process(context));
                    break;
                case ServedContentType.LocalZip:
                    ActiveConfiguration = XwcContext.LocalConfig.ZipContentActive;
                    AddZipProxy(
                        "/",
                        XwcContext.AppContentManager.CurrentContentFile(FileType.XamOfflineZipContent),
                        ActiveConfiguration);
                    break;
                case ServedContentType.BundledContent:
                    // A missing version defaults to 1 and is written back into the settings.
                    if (!XwcContext.Settings.BundledContentVersion.HasValue)
                    {
                        Logger.Warn("bundled content used but no bundled content version set, setting to 1 for safety", LogSource);
                        XwcContext.Settings.BundledContentVersion = 1;
                    }

                    // we hardcode angular here
                    ActiveConfiguration = new XamActiveContent {Type = ContentHostType.Angular};
                    WebServerAddEmbeddedResources(
                        XwcContext.Settings.BundledContentAssembly ?? GetType().Assembly,
                        XwcContext.Settings.BundledContentPathPrefix ??
                        $"{typeof(XwcContext).Namespace}.html_bundled");
                    break;
                default:
                    // Thrown inside the server task, so the server is disposed without ever
                    // listening.
                    throw new ArgumentOutOfRangeException(nameof(servedContentType), servedContentType, null);
            }
        }

        private Task OnHttpException(IHttpContext context, IHttpException httpException)
        {
            Logger.Warn($"http exception: {httpException.Message}", LogSource);
            return Task.CompletedTask;
        }

        /// <summary>
        /// Serves embedded resources at "/". A request for a directory gets index.html.
        /// </summary>
        private void WebServerAddEmbeddedResources(System.Reflection.Assembly asm, string pathPrefix)
        {
            Logger.Info($"adding static content from {asm.GetName().Name} with prefix: {pathPrefix}", LogSource);

            var fm = new FileModule(
                "/",
                new AngularResourceFileProvider(
                    asm,
                    pathPrefix));

            InternalWebServer.WithModule(fm, module =>
            {
                module.DefaultDocument = "index.html";
                module.DefaultExtension = ".html";
                module.ContentCaching = true;
            });
        }

        /// <summary>
        /// The resume path needs the same port and type as before Stop. It sends AppDidResume and
        /// refreshes network state. RestartWithContent clears _previousPort, so it always takes the
        /// new-port path.
        /// </summary>
        private void WsOnStateChanged(object sender, WebServerStateChangedEventArgs e)
        {
            if (e.NewState == WebServerState.Listening)
            {
                Logger.Info($"previous port {_previousPort ?? 0}, new port {XwcContext.Port}, previous type {_previousContentType}, new type {ContentType}", LogSource);
                XwcContext.State.UpdateState(KnownState.WebServerActive);
            }

            if (e.NewState == WebServerState.Listening &&
                _previousPort.HasValue && _previousPort.Value == XwcContext.Port &&
                _previousContentType == ContentType)
            {
                Logger.Info($"web server is listing on previous port and in same mode ({ContentType})", LogSource);

                // Notify JS side that app is back
                XwcContext.BridgeInvocationHelper?.SendLifecycleEvent(BridgeModules.HostBasics.EventNameAppDidResume);
                XwcContext.BridgeInvocationHelper?.OnWebServerStarted();

                // Null sender and args just re-broadcast the current connectivity.
                BridgeModules.ModNetworkEvents.ConnectivityOnConnectivityChanged(null, null);
            }
            else if (e.NewState == WebServerState.Listening)
            {
                Logger.Info($"web server is listening on new port or in new mode ({ContentType})", LogSource);
                OnListeningOnPort?.Invoke(this, XwcContext.Port);
                XwcContext.BridgeInvocationHelper?.OnWebServerStarted();
            }
        }

        public event EventHandler<int> OnListeningOnPort;
    }
}
