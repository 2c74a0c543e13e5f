/*
 * Builds the content status sent over the bridge from the local configuration. It holds the app
 * name, the active and available content versions, the update flags and, when bundled content is
 * being served, its version. ContentVersionInfo copies the version numbers; ContentInfo wraps it
 * and derives the flags.
 */
using RalvoTo.Xwc.Core.Models.Settings;
using Newtonsoft.Json;

namespace RalvoTo.Xwc.Core.Models.BridgeModules.Content
{
    public class ContentVersionInfo
    {
        public ContentVersionInfo(XamLocalConfig config)
        {
            // Always set by this constructor, so it is written as false when no debugger is
            // attached; for nullable properties only null is left out.
            Debug               = System.Diagnostics.Debugger.IsAttached;
            Version             = config.CloudVersion;
            // Missing content entries give null versions, which are omitted from the JSON.
            ZipVersion          = config.ZipContentActive?.Version;
            RpVersion           = config.RpContentActive?.Version;
            ZipVersionAvailable = config.ZipContentAvailable?.Version;
            RpVersionAvailable  = config.RpContentAvailable?.Version;
        }

        [JsonProperty("debug", DefaultValueHandling = DefaultValueHandling.Ignore)]
        public bool? Debug { get; set; }

        [JsonProperty("rpV", DefaultValueHandling = DefaultValueHandling.Ignore)] public uint? RpVersion { get; set; }
        [JsonProperty("rpVAvailable", DefaultValueHandling = DefaultValueHandling.Ignore)] public uint? RpVersionAvailable { get; set; }
        [JsonProperty("version", DefaultValueHandling = DefaultValueHandling.Ignore)] public uint? Version { get; set; }
        [JsonProperty("zipV", DefaultValueHandling = DefaultValueHandling.Ignore)] public uint? ZipVersion { get; set; }
        [JsonProperty("zipVAvailable", DefaultValueHandling = DefaultValueHandling.Ignore)] public uint? ZipVersionAvailable { get; set; }
    }

    public class ContentInfo
    {
        public ContentInfo(XamLocalConfig config)
        {
            AppName = XwcContext.Settings.AppName ?? "<unknown app>";

            // Without a configuration only the app name is filled in, and info is written as null.
            if (config == null)
                return;

            Info = new ContentVersionInfo(config);

            // An available entry means an update exists; false flags are still written, since only
            // null is ignored.
            HasStaticProxyUpdate    = config.RpContentAvailable    != null;
            HasStaticDownloadUpdate = config.ZipContentAvailable != null;

            // The bundled version is reported only when settings define one and the web server is
            // currently serving bundled content.
            if (XwcContext.Settings.BundledContentVersion.HasValue &&
                XwcContext.WebServerIntegration.WebServer.ContentType == Infrastructure.WebHost.ServedContentType.BundledContent)
            {
                BundledContentVersion = XwcContext.Settings.BundledContentVersion;
            }
        }

        /// <summary>
        /// Used by JSON deserialization so that the configuration-reading constructor is not
        /// called.
        /// </summary>
        [JsonConstructor]
        public ContentInfo() { }

        [JsonProperty("appName")] public string AppName { get; set; }
        [JsonProperty("bundledContentVersion", DefaultValueHandling = DefaultValueHandling.Ignore)] public int? BundledContentVersion { get; set; }
        [JsonProperty("hasStaticDownloadUpdate", DefaultValueHandling = DefaultValueHandling.Ignore)] public bool? HasStaticDownloadUpdate { get; set; }
        [JsonProperty("hasStaticProxyUpdate", DefaultValueHandling = DefaultValueHandling.Ignore)] public bool? HasStaticProxyUpdate { get; set; }
        [JsonProperty("info")] public ContentVersionInfo Info { get; set; }
    }
}
