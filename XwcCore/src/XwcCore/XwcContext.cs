/*
 * Static hub through which the container reaches its settings, state, content and web-server
 * services, and the single XwcPage. Initialize must run first. It points boot and bundled content
 * at the app assembly, applies environment defaults, runs the caller's modifiers, enforces
 * DieAfterDate and starts App Center. Page-based members resolve through XwcPage.Singleton, so
 * they work only after that page is constructed.
 */
using RalvoTo.Xwc.Core.BridgeModules;
using RalvoTo.Xwc.Core.Infrastructure;
using RalvoTo.Xwc.Core.Infrastructure.Bridge;
using RalvoTo.Xwc.Core.Infrastructure.Content;
using RalvoTo.Xwc.Core.Infrastructure.ServiceInterface;
using RalvoTo.Xwc.Core.Infrastructure.WebHost;
using RalvoTo.Xwc.Core.Misc;
using RalvoTo.Xwc.Core.Models.Settings;
using Microsoft.AppCenter;
using Newtonsoft.Json;
using Swan.Logging;
using System;
using System.Reflection;
using Xamarin.Forms;

namespace RalvoTo.Xwc.Core
{
    public static class XwcContext
    {
        /// <summary>
        /// Raised by InternalWebServerConfiguring with a null sender, handing subscribers the
        /// AppWebServer to configure.
        /// </summary>
        public static event EventHandler<AppWebServer> OnWebServerConfiguring;

        public static XamContainerSettings Settings { get; } = new XamContainerSettings();

        public static XwcState State { get; } = new XwcState();

        public static string EnvironmentText { get; set; }

        public static KnownEnvironment Environment { get; set; }

        internal static AppContentManager AppContentManager { get; } = new AppContentManager();
        internal static WebServerIntegration WebServerIntegration { get; } = new WebServerIntegration();


        /// <summary>
        /// Each read walks XwcPage.Singleton to its HybridWebView, so it throws
        /// NullReferenceException while no page exists.
        /// </summary>
        public static BridgeInvocationHelper BridgeInvocationHelper => WcPage.HybridWebView.BridgeInvocationHelper;

        public static HybridWebView HybridWebView => WcPage.HybridWebView;

        public static int Port => AppWebServer.Port;

        /// <summary>
        /// Both reach through AppContentManager, created with this class, to its
        /// CloudConfigManager.
        /// </summary>
        internal static CloudConfigManager CloudConfigManager => AppContentManager.CloudConfigManager;

        internal static XamLocalConfig LocalConfig => AppContentManager.CloudConfigManager.LocalConfig;

        internal static XwcPage WcPage => XwcPage.Singleton;

        public static void Initialize(
            Type appType,
            RuntimeEnvironment env,
            params Action<XamContainerSettings>[] modifiers)
        {
            Settings.BootContentAssembly = appType.Assembly;
            // Resource prefixes follow the app type's namespace, so "My.App" gives
            // "My.App.html_boot" and "My.App.html_bundled".
            Settings.BootContentPathPrefix = $"{appType.Namespace}.html_boot";
            Settings.BundledContentAssembly = appType.Assembly;
            Settings.BundledContentPathPrefix = $"{appType.Namespace}.html_bundled";

            // Development switches on debug logging and dev content, which are already true by
            // default. The other three listed environments switch on App Center analytics, and any
            // unlisted value changes nothing.
            switch (env)
            {
                case RuntimeEnvironment.Development:
                    Settings.EnableDebugLogging = true;
                    Settings.EnableDevWebContent = true;
                    break;
                case RuntimeEnvironment.StagingInternal:
                    Settings.AppCenterAnalytics = true;
                    break;
                case RuntimeEnvironment.StagingCustomer:
                    Settings.AppCenterAnalytics = true;
                    break;
                case RuntimeEnvironment.AppStore:
                    Settings.AppCenterAnalytics = true;
                    break;
            }

            // At least one modifier is required. They run in order after the environment defaults,
            // so later ones override earlier values.
            if (modifiers.Length == 0)
                throw new Exception("no app configuration passed, possibly no configuration was matched?");

            foreach (var mod in modifiers)
                mod(Settings);

            // This is checked after the modifiers, so a modifier can set or clear the cutoff; it
            // is compared with local time.
            if (Settings.DieAfterDate != null && (DateTime.Now > Settings.DieAfterDate.Value))
            {
                throw new Exception("app version no longer valid");
            }

            Logger.Info($"{nameof(XwcContext)} initialized for {Settings.AppName} (dev mode: {Settings.EnableDevWebContent})", nameof(XwcContext));
            Initialize();
        }



        internal static void InternalWebServerConfiguring(AppWebServer webServer)
        {
            OnWebServerConfiguring?.Invoke(null, webServer);
        }

        private static void Initialize()
        {
            // App Center starts only with a non-blank key. Crash reporting is always included;
            // analytics only when AppCenterAnalytics is set.
            if (!string.IsNullOrWhiteSpace(Settings.AppCenterKey))
                InitializeAppCenter();
        }

        private static void InitializeAppCenter()
        {
            if (Settings.AppCenterAnalytics)
                AppCenter.Start(Settings.AppCenterKey,
                                typeof(Microsoft.AppCenter.Crashes.Crashes),
                                typeof(Microsoft.AppCenter.Analytics.Analytics));
            else
                AppCenter.Start(Settings.AppCenterKey,
                                typeof(Microsoft.AppCenter.Crashes.Crashes));
        }
    }
}
