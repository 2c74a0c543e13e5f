/*
 * Container startup options, filled by XwcContext.Initialize from the app type, the environment
 * and modifier callbacks. DebugToJsConsole, EnableDebugLogging and EnableDevWebContent start as
 * true.
 */
using RalvoTo.Xwc.Core.Misc;
using System;
using System.Reflection;

namespace RalvoTo.Xwc.Core.Models.Settings
{
    public class XamContainerSettings
    {
        public bool AppCenterAnalytics { get; set; }

        public string AppCenterKey { get; set; }

        public string AppName { get; set; }

        public Assembly BootContentAssembly { get; set; }

        public string BootContentPathPrefix { get; set; }

        public Assembly BundledContentAssembly { get; set; }

        public string BundledContentPathPrefix { get; set; }

        public int? BundledContentVersion { get; set; }

        public string CloudConfigUrl { get; set; }

        internal string CloudConfigPath
        {
            // Keeps everything before the last '/', so "a/b/cloud.json" gives "a/b". With no '/',
            // LastIndexOf returns -1 and Substring throws; a null CloudConfigUrl throws too.
            get => CloudConfigUrl.Substring(0, CloudConfigUrl.LastIndexOf('/'));
        }

        public bool DebugToJsConsole { get; set; } = true;

        /// <summary>
        /// XwcContext.Initialize throws once local time is past this date.
        /// </summary>
        public DateTime? DieAfterDate { get; set; }

        public bool EnableBundledContent { get; set; }

        public bool EnableDebugLogging { get; set; } = true;

        public bool EnableDevWebContent { get; set; } = true;

        public bool EnableChromeDebugging { get; set; }

        public string StaticBrowserUrl { get; set; }

        public bool WebServerAddTelmenoProxy { get; set; }

        public bool WebServerAddPackSupport { get; set; }

        public bool WebServerDisabled { get; set; }
    }
}
