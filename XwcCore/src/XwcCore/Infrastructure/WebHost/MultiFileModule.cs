/*
 * Serves files from downloaded content-pack zip archives under a URL prefix shaped like
 * /xwc/pack/{mediaId}/{packId}/{path}. A request with exactly two segments returns the pack's
 * loaded info as JSON. Process resolves the pack through GetPackInfo, which looks it up in the
 * local config, refreshes its update information when it is stale, caches a LocalPackInfo under
 * "mediaId-packId", and, when the pack is available and its hash changed, builds a ZipFileProvider
 * and FileModule over the pack's cache file. _factoryLock guards the cache and module creation,
 * and _readLock guards request handling. A content-pack update takes both locks and disposes every
 * module, so the next request rebuilds it.
 */
using EmbedIO;
using EmbedIO.Files;
using RalvoTo.Xwc.Core.BridgeModules;
using RalvoTo.Xwc.Core.Infrastructure.Telmeno;
using RalvoTo.Xwc.Core.Infrastructure.Content;
using RalvoTo.Xwc.Core.Models.BridgeModules.ContentPack;
using RalvoTo.Xwc.Core.Models.Settings;
using Swan.Logging;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Xamarin.Forms.Internals;
using HttpStatusCode = System.Net.HttpStatusCode;

namespace RalvoTo.Xwc.Core.Infrastructure.WebHost
{
    public class MultiFileModule
    {
        public const string DefaultPrefix = "/xwc/pack/";
        private static readonly string LogSource = "MultiFileModule";

        /// <summary>
        /// This is a Semaphore with no thread affinity, so GetPackInfo can release it on a
        /// different thread after its awaits. A second WaitOne from the same caller blocks, so no
        /// method holding it may call another method that takes it.
        /// </summary>
        private readonly Semaphore _factoryLock = new(1, 1);


        /// <summary>
        /// The key is mediaId + "-" + packId. Entries are created only by GetPackInfo and are never
        /// removed; only their modules are reset.
        /// </summary>
        private readonly Dictionary<string, LocalPackInfo> _fileModules = new();
        /// <summary>
        /// This is held for a whole HandleRequestAsync call. Pack file requests are therefore
        /// served one at a time, and module disposal waits for any request in progress.
        /// </summary>
        private readonly Semaphore _readLock = new(1, 1);
        private string _stripPathPrefix;

        public MultiFileModule(string prefix = DefaultPrefix)
        {
            // The locks are taken in the same order as everywhere else, factory lock then read
            // lock. Only the modules are disposed and cleared. The cached entries and their
            // ZipFileProvider stay, so GetFileStream keeps using the provider, and GetPackInfo
            // rebuilds a module because Module is null.
            ContentPackHelper.ContentPackUpdating += (_, s) =>
            {
                _factoryLock.WaitOne();
                _readLock.WaitOne();
                try
                {
                    _fileModules.Values.ForEach(fm =>
                    {
                        fm.Module?.Dispose();
                        fm.Module = null;
                    });
                }
                finally
                {
                    _readLock.Release();
                    _factoryLock.Release();
                }
            };
            // With the default, the stored prefix is "/xwc/pack".
            StripPathPrefix = prefix;
        }

        private string StripPathPrefix {
            get => _stripPathPrefix;
            set => _stripPathPrefix = value.TrimEnd('/');
        }

        /// <summary>
        /// Any previous module is disposed first. If the zip is missing, the method returns with
        /// Module null, and Process then answers 500. The file is read from
        /// &lt;cache&gt;/.content-pack/XamContentPack_{mediaId}-{packId}. ModuleForHash records the
        /// hash the module was built from, so GetPackInfo rebuilds only when the hash changes.
        /// </summary>
        private static void InitializeZipProvider(LocalPackInfo packInfo)
        {
            if (packInfo.Module != null)
            {
                // Dispose any existing file module (the old zip file)
                packInfo.Module.Dispose();
                packInfo.Module = null;
            }
            var zipPath = FileType.XamContentPack.FilePath(null, packInfo.Pack.MediaId + "-" +  packInfo.Pack.PackId);


            if (!File.Exists(zipPath))
            {
                Logger.Error("file for package does not exists at: " + zipPath);
                return;
            }

            packInfo.ZipFileProvider = new ZipFileProvider(zipPath);
            // The nested prefix "/{mediaId}/{packId}/" is also used as the FileModule's base
            // route. GetFileStream builds its lookup paths in the same form.
            packInfo.ZipFileProvider.NestedPathPrefix = "/" + packInfo.Pack.MediaId + "/" + packInfo.Pack.PackId + "/";

            packInfo.Module = new FileModule(packInfo.ZipFileProvider.NestedPathPrefix,
                packInfo.ZipFileProvider);

            packInfo.Module.OnLazyStart();
            packInfo.ModuleForHash = packInfo.Pack.LoadedInfo.Hash;
        }


        /// <summary>
        /// Returns null when GetPackInfo has not yet cached the pack, when no zip provider exists,
        /// or when the path does not map to a file. Example: ("m1", "p1", "img/a.png") looks up
        /// "/m1/p1/img/a.png". The caller owns the returned stream.
        /// </summary>
        public Stream GetFileStream(string mediaId, string packId, string url, IMimeTypeProvider mimeTypeProvider)
        {
            _factoryLock.WaitOne();
            try
            {
                if (!_fileModules.TryGetValue(mediaId + "-" + packId, out var info) || info.ZipFileProvider == null)
                {
                    return null;
                }

                var map = info.ZipFileProvider.MapUrlPath("/" + mediaId + "/" + packId + "/" + url, mimeTypeProvider);

                if (map != null)
                {
                    return info.ZipFileProvider.OpenFile(map.Path);
                }

                return null;
            }
            finally
            {
                _factoryLock.Release();
            }
        }

        /// <summary>
        /// A request that ApplyLocalCors fully answers, such as a preflight, ends here. Example:
        /// "/xwc/pack/m1/p1/index.html" is reduced to "/m1/p1/index.html", giving the segments m1,
        /// p1 and index.html.
        /// </summary>
        public async Task Process(IHttpContext context)
        {
            if (context.ApplyLocalCors())
            {
                return;
            }

            var url = context.Request.Url.AbsolutePath;
            
            
            // The path is assumed to start with the prefix: its first StripPathPrefix.Length
            // characters are dropped without checking them.
            if (!string.IsNullOrEmpty(StripPathPrefix))
            {
                url = url.Substring(StripPathPrefix.Length,
                    url.Length - StripPathPrefix.Length);
            }

            var segments = url.Split('/', StringSplitOptions.RemoveEmptyEntries);

            // Fewer than two segments means the media or pack id is missing, which is answered
            // with 400.
            if (segments.Length < 2)
            {
                await context.WriteText("Internal error: missing package or media identifier",
                    HttpStatusCode.BadRequest);
                return;
            }

            (LocalPackInfo info, HttpStatusCode statusCode) packInfo = default;
            try
            {
                packInfo = await GetPackInfo(segments[0], segments[1]);
                // A null info carries the status from GetPackInfo, such as 404 for an unknown pack
                // or the status of a failed update check.
                if (packInfo.info == null)
                {
                    await context.WriteText(
                        $"Internal error: no package found with id {segments[0]}-{segments[1]} or failed getting package info with error: {packInfo.statusCode}",
                        packInfo.statusCode);
                    return;
                }
            }
            catch (Exception e)
            {
                Logger.Error("unknown error: " + e.Message, LogSource);
                throw;
            }
            

            // Exactly two segments asks for the pack's info. An empty XamContentInfo is returned
            // when nothing has been loaded.
            if (segments.Length == 2)
            {
                await context.WriteJson(packInfo.info.Pack.LoadedInfo ?? new XamContentInfo(), HttpStatusCode.OK);
                return;
            }

            // Module is null when the pack is not marked Available or its zip file was missing.
            if (packInfo.info.Module == null)
            {
                await context.WriteText("Internal error: failed getting ZIP content pack handler",
                    HttpStatusCode.InternalServerError);
                return;
            }

            _readLock.WaitOne();
            try
            {
                await packInfo.info.Module.HandleRequestAsync(context);
            }
            finally
            {
                _readLock.Release();
            }
        }

        /// <summary>
        /// The factory lock is held across every await, including the cloud config fetch and the
        /// update check. Meanwhile, other pack requests and GetFileStream wait.
        /// </summary>
        private async Task<(LocalPackInfo info, HttpStatusCode statusCode)> GetPackInfo(string mediaId, string packId)
        {

            _factoryLock.WaitOne();
            try
            {
                var fileModulesId = mediaId + "-" + packId;
                _fileModules.TryGetValue(fileModulesId, out var packInfo);

                // When no packages are configured, a cloud config fetch is tried once before the
                // lookup.
                if (XwcContext.LocalConfig.ContentPackages == null)
                {
                    Logger.Warn("no pack configuration loaded, trying to get cloud config", LogSource);
                    await XwcContext.CloudConfigManager.TryGetCloudConfig();
                }

                var pack =
                    XwcContext.LocalConfig.ContentPackages?.FirstOrDefault(b => b.MediaId == mediaId &&
                        b.PackId == packId);

                if (pack == null)
                {
                    Logger.Warn($"no pack with ID '{fileModulesId}' found", LogSource);
                    return (null, HttpStatusCode.NotFound);
                }

                // Update information is refreshed only when it is missing or was last checked more
                // than five minutes ago. Example: checked at 10:00, a request at 10:04 skips the
                // check and one at 10:06 runs it. The check also needs possible internet access
                // and a non-empty session token.
                if (pack.LoadedInfo == null ||
                    pack.LoadedInfo.LastChecked < DateTime.Now.Subtract(new TimeSpan(0, 0, 5, 0)))
                {
                    // only check for update if we don't have the information or it is too old so we can get a pack which can be used 
                    if (ModNetwork.MightHaveInternet() && !string.IsNullOrEmpty(TelmenoProxy.SessionToken))
                    {
                        var contentPackHelper = new ContentPackHelper(pack, () => { });
                        var (updateInfo, statusCode) =
                            await contentPackHelper.CheckForUpdates(pack);
                        // A failed check returns its status before the pack is cached or rebuilt.
                        // An entry cached earlier is left as it was.
                        if (updateInfo == null)
                        {
                            return (null, statusCode);
                        }

                        XwcContext.CloudConfigManager.PersistConfig();
                    }
                }

                if (packInfo == null)
                {
                    // SessionTokenAvailable is captured only when the entry is first created.
                    packInfo = new LocalPackInfo
                    {
                        Pack = pack, SessionTokenAvailable = !string.IsNullOrEmpty(TelmenoProxy.SessionToken)
                    };
                }

                // The entry is stored even when the pack is not available, so later GetFileStream
                // calls can find it.
                _fileModules[fileModulesId] = packInfo;

                if (pack.LoadedInfo?.Available ?? false)
                {
                    // The zip module is rebuilt only when there is none, or when the loaded hash
                    // differs from the hash it was built from.
                    if (packInfo.Module == null || packInfo.ModuleForHash != pack.LoadedInfo.Hash)
                    {
                        InitializeZipProvider(packInfo);
                    }
                }

                return (packInfo, statusCode: HttpStatusCode.OK);
            }
            finally
            {
                _factoryLock.Release();
            }
        }


        /// <summary>
        /// Cache entry for one pack. It ties the configured package to the zip provider and file
        /// module built for it, plus the hash they were built from.
        /// </summary>
        private class LocalPackInfo
        {
            public ContentPackage Pack { get; set; }
            public bool SessionTokenAvailable { get; set; }
            public FileModule Module { get; set; }

            public ZipFileProvider ZipFileProvider { get; set; }

            public string ModuleForHash { get; set; }
        }
    }
}
