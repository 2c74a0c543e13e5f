/*
 * Holds the local configuration, loaded from the newest stored cloud-config file or created empty.
 * It replaces the configuration's content when a downloaded cloud configuration is newer.
 * LoadOrInitLocalConfig must run before the other members, which read LocalConfig. Changes are
 * written back through PersistConfig, and a newer download is announced through
 * CloudConfigUpdateAvailable.
 */
using System;
using System.IO;
using System.Net;
using System.Threading.Tasks;
using RalvoTo.Xwc.Core.Infrastructure.Logging;
using RalvoTo.Xwc.Core.Models.Settings;
using Newtonsoft.Json;
using Swan.Logging;
using Xamarin.Essentials;

namespace RalvoTo.Xwc.Core.Infrastructure.Content
{
    class CloudConfigManager
    {
        private const string LogSource = nameof(CloudConfigManager);

        internal XamLocalConfig LocalConfig { get; private set; }

        public event EventHandler<XamCloudConfig> CloudConfigUpdateAvailable;

        /// <summary>
        /// Starts a background check and returns at once; the result is discarded.
        /// </summary>
        public void CheckCloudConfigAsync()
        {
            Task.Run(() =>
            {
                Logger.Info("on-resume checking cloud host path at " + XwcContext.Settings.CloudConfigUrl, LogSource);
                TryGetCloudConfig().Wait();
            });
        }

        /// <summary>
        /// Returns true only when a newer configuration was downloaded, merged and persisted. Being
        /// offline, a missing URL, a remote config that is not newer, and any download or parse
        /// error all return false.
        /// </summary>
        public async Task<bool> TryGetCloudConfig()
        {
            // NetworkAccess values are ordered, so this accepts ConstrainedInternet and Internet.
            var isOnline = Connectivity.NetworkAccess >= NetworkAccess.ConstrainedInternet;
            if (!isOnline)
                return false;
            
            var url = XwcContext.Settings.CloudConfigUrl;
            if (string.IsNullOrEmpty(url))
            {
                Logger.Warn("no cloud config url available, skipping download", LogSource);
                return false;
            }

            using var webClient = new WebClient();
            try {
                // The remote file is downloaded to a temporary file, read, and the temporary file
                // is deleted before parsing.
                var downloadPath = Path.GetTempFileName();
                Logger.Trace("trying to get cloud configuration from " + XwcContext.Settings.CloudConfigUrl, LogSource);
                await webClient.DownloadFileTaskAsync(XwcContext.Settings.CloudConfigUrl, downloadPath);
                var contents = await File.ReadAllTextAsync(downloadPath);
                File.Delete(downloadPath);
                var config = JsonConvert.DeserializeObject<XamCloudConfig>(contents);
                if (config == null)
                    throw new Exception("failed deserializing cloud configuration file");
                else if (!config.IsLaterThan(LocalConfig))
                {
                    Logger.Info($"cloud configuration stored in the application is latest", LogSource);
                    return false;
                }
                Logger.Info($"newer cloud configuration than stored in the application available", LogSource);

                // Merging and saving happen before the event, so handlers see the stored, updated
                // configuration.
                LocalConfig.UpdateFrom(config);
                PersistConfig();

                CloudConfigUpdateAvailable?.Invoke(this, config);
                return true;
            }
            catch (Exception e) {
                Logger.Error("failed getting cloud config from remote url with error: " + e.Message, LogSource);
                return false;
            }
        }

        /// <summary>
        /// Reloads and saves only when RP content is available; otherwise the configuration is left
        /// untouched.
        /// </summary>
        public void WillStartWithBootContent()
        {
            if (LocalConfig.RpContentAvailable != null)
            {
                LocalConfig.RpContentReload();
                PersistConfig();
            }
        }

        /// <summary>
        /// A missing file, or one that fails to read or parse, leaves a fresh empty configuration,
        /// so LocalConfig is non-null afterwards.
        /// </summary>
        internal void LoadOrInitLocalConfig()
        {
            var latestFile = AppContentManager.LatestFileOfTypeInternal(FileType.XamCloudConfig);
            if (latestFile == null) {
                Logger.Warn("initialized new, empty local configuration", LogSource);
                LocalConfig = new XamLocalConfig();
                return;
            }

            try {
                var contents = File.ReadAllText(latestFile);
                LocalConfig = JsonConvert.DeserializeObject<XamLocalConfig>(contents);
                if (LocalConfig == null)
                    throw new Exception("failed deserializing cached cloud configuration");
                
                Logger.Trace($"loaded configuration version {LocalConfig.CloudVersion} from file", LogSource);
            }
            catch (Exception e)
            {
                Logger.Error("failed reading cloud config from existing file at `" + latestFile + "` with error: " + e.Message, LogSource);
                LocalConfig = new XamLocalConfig();
            }
        }

        /// <summary>
        /// Write errors are logged and not rethrown, so the file may lag behind the in-memory
        /// configuration.
        /// </summary>
        internal void PersistConfig()
        {
            var data = JsonConvert.SerializeObject(LocalConfig);
            var definitionPath = FileTypeExt.FilePath(FileType.XamCloudConfig);
            try
            {
                File.WriteAllText(definitionPath, data);
                Logger.Trace("updated local configuration file at " + definitionPath, LogSource);
            }
            catch (Exception e)
            {
                Logger.Error("failed writing cloud config to file at `" + definitionPath + "` with error: " + e.Message, LogSource);
            }
        }
    }
}
