/*
 * Manages downloaded content files on disk and decides which kind of content the app serves at
 * startup. Each file type has its own directory, which the constructor creates. Files in it are
 * matched by a name prefix, and the newest is chosen by the text after the last dot. Startup first
 * loads the local configuration through the owned CloudConfigManager and may fetch a newer cloud
 * configuration. It then weighs network state, the bundled-content setting and whether the active
 * zip file exists. Zip updates run through one ContentFetcherTask held in a field, which is
 * cleared on completion or failure.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using RalvoTo.Xwc.Core.BridgeModules;
using RalvoTo.Xwc.Core.Infrastructure.Logging;
using RalvoTo.Xwc.Core.Infrastructure.ServiceInterface;
using RalvoTo.Xwc.Core.Infrastructure.WebHost;
using RalvoTo.Xwc.Core.Models.BridgeModules.Content;
using RalvoTo.Xwc.Core.Models.Internals;
using RalvoTo.Xwc.Core.Models.Settings;
using Swan.Logging;
using Xamarin.Forms;
using Xamarin.Forms.Internals;

namespace RalvoTo.Xwc.Core.Infrastructure.Content
{
    class AppContentManager
    {
        private const string LogSource = nameof(AppContentManager);

        public CloudConfigManager CloudConfigManager { get; } = new CloudConfigManager();

        /// <summary>
        /// Non-null only while a zip update runs: UpdateZipContent uses it to refuse a second
        /// start, and CancelDownload uses it to stop the running one.
        /// </summary>
        private ContentFetcherTask _contentFetcher;

        /// <summary>
        /// Creates any missing directory for every file type, so the Directory.GetFiles call in
        /// FilesOfType does not throw on a missing directory.
        /// </summary>
        public AppContentManager()
        {
            Enum.GetValues(typeof(FileType)).OfType<FileType>()
                .Select(p => p.Path())
                .Where(p => !Directory.Exists(p))
                .ForEach(p => Directory.CreateDirectory(p));
        }

        /// <summary>
        /// Deletes every file in the type's directory whose name starts with the type prefix,
        /// except the one named by except. Only the file-name part of except is compared, so a full
        /// path works. A null or empty except deletes them all.
        /// </summary>
        internal static void CleanupForType(FileType type, string except)
        {
            var path = type.Path();
            var filesOfType = FilesOfType(type, path);
            if (!filesOfType.Any())
                return;

            if (!string.IsNullOrEmpty(except))
                filesOfType.Remove(Path.GetFileName(except));

            filesOfType.ForEach(file =>
            {
                var removalPath = Path.Combine(path, file);
                Logger.Info($"cleanup removal of: {removalPath}", LogSource);
                File.Delete(removalPath);
            });
        }

        /// <summary>
        /// Returns the full path of the newest file of a type, or null when there is none or none
        /// can be ranked. A single match is returned directly.
        /// </summary>
        internal static string LatestFileOfTypeInternal(FileType type)
        {
            var path = type.Path();
            var filesOfType = FilesOfType(type, path);
            if (!filesOfType.Any())
            {
                Logger.Trace($"found no file of type {type} at `{path}`", LogSource);
                return null;
            }

            if (filesOfType.Count == 1)
            {
                Logger.Trace($"found single file of type {type} named `{filesOfType[0]}`", LogSource);
                return Path.Combine(path, filesOfType[0]);
            }

            // Several matches are ranked by their last dot-separated segment, compared as strings
            // in descending order. Example: names ending in .2 and .1 yield the .2 file.
            var latestFile = filesOfType
                .Select(file =>
                {
                    var split = file.Split('.');
                    var version = split?.Last();
                    return new { file, version };
                })
                .Where(map => map.version != null)
                .OrderByDescending(map => map.version)
                .FirstOrDefault();

            if (latestFile == null)
            {
                Logger.Error($"found {filesOfType.Count} files of type {type} at `{path}`, but failed determining latest", LogSource);
                return null;
            }
            else
            {
                Logger.Trace($"found {filesOfType.Count} files of type {type} at `{path}`, latest is {latestFile.file}", LogSource);
                return Path.Combine(path, latestFile.file);
            }
        }

        private static System.Collections.Generic.List<string> FilesOfType(FileType type, string path = null)
        {
            return Directory.GetFiles(path ?? type.Path())
                .Select(Path.GetFileName)
                .Where(fileName => fileName.StartsWith(type.Prefix())).ToList();
        }

        /// <summary>
        /// Does nothing when no download runs; errors from cancelling are logged and swallowed.
        /// </summary>
        public void CancelDownload()
        {
            try
            {
                _contentFetcher?.Cancel();
            }
            catch (Exception e)
            {
                Logger.Error("failed cancelling download with error: " + e.Message, LogSource);
            }
        }

        /// <summary>
        /// Builds the offline zip path from the active zip version and the name "default".
        /// HasOfflineContent and the post-download cleanup use the same location.
        /// </summary>
        public string CurrentContentFile(FileType fileType)
        {
            var local = CloudConfigManager.LocalConfig;
            if (fileType == FileType.XamOfflineZipContent)
            {
                return FileTypeExt.FilePath(fileType, local.ZipContentActive.Version, "default");
            }

            throw new NotImplementedException();
        }

        /// <summary>
        /// Deletes the active zip only when it exists on disk. It returns false otherwise,
        /// including when only bundled content is available, because that case carries no path.
        /// </summary>
        public bool DeleteZipContent(InvocationContext context)
        {
            var (offlineAvailable, _, path) = HasOfflineContent();
            if (!offlineAvailable || path == null)
                return false;

            File.Delete(path);
            return true;
        }

        public async Task<ServedContentType> DetermineStartupType()
        {
            StaticLog.Trace();
            // Must run first, because HasOfflineContent and the checks below read the
            // configuration this loads.
            CloudConfigManager.LoadOrInitLocalConfig();

            var hasNetwork = ModNetwork.MightHaveInternet();
            var hasBundledContent = XwcContext.Settings.EnableBundledContent;
            if (!hasNetwork && XwcContext.LocalConfig.ZipContentActive == null)
            {
                Logger.Info("no network and no zip content available, showing boot or bundled content", LogSource);
                return hasBundledContent ? ServedContentType.BundledContent : ServedContentType.Boot;
            }

            // The cloud config is fetched only when the network check passed. A true result means
            // a newer config was merged and persisted.
            var hasUpdatedConfig = hasNetwork && await CloudConfigManager.TryGetCloudConfig();
            var (offlineAvailable, offlineType, _) = HasOfflineContent();
            var pendingUpdates = hasNetwork && XwcContext.LocalConfig.HasPendingUpdates;
            Logger.Trace($"startup type determination result: offlineAvailable = {offlineAvailable}, offlineType = {offlineType?.ToString() ?? "none"}, hasNetwork = {hasNetwork}, pendingUpdates = {pendingUpdates}", LogSource);

            // With no new config and no pending updates, existing offline content is served, or
            // Boot if there is none. Otherwise offline content is served only when bundled content
            // is enabled. Example: with network up, a newer config fetched, bundled content
            // disabled and a zip on disk, the result is Boot; with bundled content enabled it is
            // LocalZip.
            var res = !hasUpdatedConfig && !pendingUpdates
                ? (offlineType ?? ServedContentType.Boot)
                : (hasBundledContent && offlineType.HasValue ? offlineType.Value : ServedContentType.Boot);
            Logger.Info($"content to serve: {res}", LogSource);
            return res;
        }

        /// <summary>
        /// Answers at once with Finished when no zip is available, or with Loading and the running
        /// task's token when a download is already in progress; otherwise it starts a new download.
        /// </summary>
        public void UpdateZipContent(InvocationContext context)
        {
            if (CloudConfigManager.LocalConfig.ZipContentAvailable == null)
            {
                context.SendOk(new ProgressInfo
                {
                    Status = ProgressStatus.Finished,
                    TaskToken = context.RequestId
                });
                return;
            }
            else if (_contentFetcher != null)
            {
                context.SendOk(new ProgressInfo
                {
                    Status = ProgressStatus.Loading,
                    TaskToken = _contentFetcher.Token
                });
                return;
            }

            var eventHandler = XwcContext.BridgeInvocationHelper.GetEventInvoker<ModContentEvents>();

            _contentFetcher = new ContentFetcherTask(context, progressInfo =>
            {
                eventHandler.ContentDownloadProgress(progressInfo);
            });
            _contentFetcher.DownloadAsync(
                completed: () =>
                {
                    // ZipContentUpdated must run first, because the file kept by the cleanup is
                    // computed afterwards from ZipContentActive's version. Every other zip file is
                    // then deleted and the config is saved.
                    CloudConfigManager.LocalConfig.ZipContentUpdated();
                    CleanupForType(FileType.XamOfflineZipContent,
                        FileTypeExt.FilePath(FileType.XamOfflineZipContent,
                            CloudConfigManager.LocalConfig.ZipContentActive.Version, "default"));
                    CloudConfigManager.PersistConfig();
                    // Clearing the field, here and on failure, lets the next UpdateZipContent call
                    // start a new download.
                    _contentFetcher = null;
                },
                failed: () => { _contentFetcher = null; });
        }

        /// <summary>
        /// Returns (available, content type, zip path). The bundled-content setting gives the
        /// default, with no path. An active zip version whose file exists overrides it with
        /// LocalZip and that path.
        /// </summary>
        private (bool, ServedContentType?, string) HasOfflineContent()
        {
            var res = XwcContext.Settings.EnableBundledContent ? (true, ServedContentType.BundledContent, (string)null) : (false, (ServedContentType?)null, (string)null);
            var local = CloudConfigManager.LocalConfig;
            if (local?.ZipContentActive?.Version == null)
                return res;

            var path = FileTypeExt.FilePath(FileType.XamOfflineZipContent, local.ZipContentActive.Version, "default");
            return File.Exists(path) ? (true, ServedContentType.LocalZip, path) : res;
        }
    }
}
