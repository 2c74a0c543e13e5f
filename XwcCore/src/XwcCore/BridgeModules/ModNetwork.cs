/*
 * Exposes network work to the bridge: fetching remote files into a device cache, uploading a local
 * file as multipart form data, and reporting the connection type. FapGetRemoteFiles maps each URL
 * to a cache file named by the SHA-1 of the URL plus its extension. It reports cache hits and
 * refusals at once as events and hands misses to a background task that downloads them one by one.
 * ModNetworkEvents turns these outcomes into bridge events keyed by the request id. Its static
 * constructor subscribes to connectivity changes, so state changes are pushed with the same
 * connection string that PkGetInternetConnection returns.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using RalvoTo.Xwc.Core.Infrastructure;
using RalvoTo.Xwc.Core.Infrastructure.Bridge;
using RalvoTo.Xwc.Core.Infrastructure.WebHost;
using RalvoTo.Xwc.Core.Models.BridgeModules.Network;
using RalvoTo.Xwc.Core.Models.Internals;
using Swan.Logging;
using Xamarin.Essentials;
using Xamarin.Forms.Internals;

namespace RalvoTo.Xwc.Core.BridgeModules
{
    public class ModNetwork
    {
        /// <summary>
        /// Runs on a thread-pool task started by FapGetRemoteFiles and downloads items in order
        /// with one WebClient, writing each straight to its cache path. A failed download is logged
        /// and reported as FileFailed, and the loop continues, so one bad URL does not stop the
        /// rest.
        /// </summary>
        private static void FapGetRemoteFilesAsync(
            IEnumerable<GetFilesQueueItem> filesToFetch, string requestId)
        {
            using var client = new WebClient();
            var evInvoker = XwcContext.BridgeInvocationHelper.GetEventInvoker<ModNetworkEvents>();
            foreach (var file in filesToFetch)
            {
                try
                {
                    client.DownloadFile(new Uri(file.Url), file.Path);
                }
                catch (Exception e)
                {
                    $"failed downloading from url {file.Url} with {e.GetType().Name}: {e.Message} "
                        .Error(LogSource);
                    evInvoker.FileFailed(
                        new FileAvailableEv {RemoteFile = file.Url}, requestId);
                    continue;
                }

                // The local URL is the cache base URL followed by the same SHA-1 file name used
                // for cache hits, so both paths give identical URLs.
                evInvoker.FileAvailable(
                    new FileAvailableEv
                    {
                        LocalFile = $"{AppWebServer.DeviceFileCacheUrl}{file.Sha1}",
                        RemoteFile = file.Url
                    }, requestId);
            }

            // Sent only after every queued item has produced an available or failed event.
            evInvoker.FileQueueCompleted(requestId);
        }

        [BridgeMethod(BridgeMethodType.Ack)]
        public void FapClearRemoteFiles()
        {
            // Only files directly in the cache folder are deleted; subfolders are left as they
            // are.
            Directory.GetFiles(AppWebServer.DeviceFileCachePath)
                .ForEach(File.Delete);
        }

        /// <summary>
        /// Returns an ack at once, and results arrive later as events carrying context.RequestId. A
        /// null or empty list is acked with no events at all, not even a completion.
        /// </summary>
        public IBridgeResponse FapGetRemoteFiles(GetFilesRq request, InvocationContext context)
        {
            if (request.Files == null || request.Files.Count == 0)
            {
                return BridgeVoidResponse.Ack();
            }

            var evInvoker = XwcContext.BridgeInvocationHelper.GetEventInvoker<ModNetworkEvents>();
            var queue = new List<GetFilesQueueItem>();
            foreach (var requestFile in request.Files)
            {
                var fileExtension = Path.GetExtension(requestFile.Split('?', '#')[0]).TrimStart('.');
                // The hash covers the full URL, query included, so the same path with a different
                // query gets its own cache entry.
                var fileSha1 = $"{Helpers.GetSha1(requestFile)}.{fileExtension}";
                var localFilePath = Path.Combine(AppWebServer.DeviceFileCachePath, fileSha1);

                var fetchIfMissing = false;
                var existsLocal = File.Exists(localFilePath);

                // Null, empty and "cacheOnly" serve only from the cache. "remoteOnMiss" downloads
                // when the file is absent, and "remoteOnly" always downloads. Any other value is
                // logged and then treated like cacheOnly.
                switch (request.CacheBehaviour?.Trim())
                {
                    case null:
                    case "":
                    case "cacheOnly":
                        break;
                    case "remoteOnMiss":
                        fetchIfMissing = true;
                        break;
                    case "remoteOnly":
                        fetchIfMissing = true;
                        // Treating the file as absent sends it to the download queue even when it
                        // is cached, and the download overwrites the old copy.
                        existsLocal = false;
                        break;
                    default:
                        $"unknown cache behaviour `{request.CacheBehaviour}`".Warn(LogSource);
                        break;
                }

                if (existsLocal)
                {
                    evInvoker.FileAvailable(
                        new FileAvailableEv
                        {
                            RemoteFile = requestFile,
                            LocalFile = $"{AppWebServer.DeviceFileCacheUrl}{fileSha1}"
                        }, context.RequestId);
                }
                else if (fetchIfMissing)
                {
                    queue.Add(new GetFilesQueueItem
                    {
                        Sha1 = fileSha1,
                        Url = requestFile,
                        Path = localFilePath
                    });
                }
                else
                {
                    // A miss that may not be fetched is reported as a failure with only the remote
                    // URL set.
                    evInvoker.FileFailed(
                        new FileAvailableEv {RemoteFile = requestFile},
                        context.RequestId);
                }
            }

            if (queue.Any())
            {
                // Fire-and-forget, so the ack below returns before any download finishes.
                Task.Run(() => { FapGetRemoteFilesAsync(queue, context.RequestId); });
            }
            else
            {
                // With nothing to download, every event has already been sent above, so the chain
                // can be closed right away.
                evInvoker.FileQueueCompleted(context.RequestId);
            }


            return BridgeVoidResponse.Ack();
        }

        [BridgeMethod(BridgeMethodType.AsyncTask)]
        public async Task FapPostLocalFile(PostFileRq setup, InvocationContext context)
        {
            var requestGuid = Guid.NewGuid().ToString("N");
            // The first five hex characters of the GUID tag this request's log lines.
            var logToken = requestGuid.Substring(0, 5);
            using var client = new HttpClient();
            var content = new MultipartFormDataContent("upload-" + requestGuid + "---");
            try
            {
                if (setup.FormData != null && setup.FormData.Keys.Count > 0)
                {
                    foreach (var k in setup.FormData.Keys)
                    {
                        $"[{logToken}] adding form data key `{k}` to post request for endpoint `{setup.Uri}`"
                            .Trace(LogSource);
                        content.Add(new StringContent(setup.FormData[k]), k);
                    }
                }

                // A CacheDirectory reference is relative to the app cache folder; any other type
                // is used as a path as given.
                var fileRef = setup.RefType switch
                {
                    FileRefType.CacheDirectory => Path.Combine(FileSystem.CacheDirectory, setup.FileRef),
                    _ => setup.FileRef
                };
                if (!File.Exists(fileRef))
                {
                    $"[{logToken}] media ref `{setup.FileRef}` not resolved or not found"
                        .Error(LogSource);
                    context.SendError(BridgeStatusCode.RequestedDataNotFound);
                    return;
                }

                $"[{logToken}] adding media ref `{setup.FileRef}` to post request for endpoint `{setup.Uri}`"
                    .Trace(LogSource);
                // The form field name is FormData["name"] when present, otherwise FileRef, and the
                // file name is always FileRef. The stream belongs to the content and is disposed
                // with it.
                content.Add(new StreamContent(File.Open(fileRef, FileMode.Open, FileAccess.Read,
                        FileShare.Read)),
                    (setup.FormData?.ContainsKey("name") ?? false) ? setup.FormData["name"] :
                    setup.FileRef, setup.FileRef);

                if (setup.Headers != null)
                {
                    foreach (var k in setup.Headers?.Keys)
                    {
                        // Headers that the client will not take as request headers, such as
                        // content headers, are added to the content instead.
                        if (!client.DefaultRequestHeaders.TryAddWithoutValidation(k, setup.Headers[k]))
                            content.Headers.Add(k, setup.Headers[k]);
                    }
                }

                try
                {
                    var resp = await client.PostAsync(setup.Uri, content);
                    // A non-success status throws here and is answered below as
                    // NativeMethodInvocationFailed.
                    resp.EnsureSuccessStatusCode();
                    $"[{logToken}] did post media ref `{setup.FileRef}` to endpoint `{setup.Uri}`"
                        .Info(LogSource);
                    var responseBody = await resp.Content.ReadAsStringAsync();
                    context.SendOk(new
                    {
                        body = responseBody
                    });
                }
                catch (Exception e)
                {
                    $"[{logToken}] failed uploading media ref `{setup.FileRef}` with error: {e.Message}"
                        .Error(LogSource);
                    context.SendError(BridgeStatusCode.NativeMethodInvocationFailed);
                }
            }
            finally
            {
                // Disposing the multipart content also disposes the file stream added to it.
                content.Dispose();
            }
        }

        public BridgeDataResponse<string> PkGetInternetConnection()
        {
            return StaticPkGetInternetConnection();
        }

        /// <summary>
        /// Gives "offline" unless access is Internet or ConstrainedInternet. It then gives "lan"
        /// for Ethernet or WiFi, otherwise "mobile" for Cellular or Bluetooth. With WiFi and
        /// Cellular both present the result is "lan", because WiFi is checked first. With internet
        /// access but none of these profiles it stays "offline".
        /// </summary>
        internal static BridgeDataResponse<string> StaticPkGetInternetConnection()
        {
            var profiles = Connectivity.ConnectionProfiles.ToList();
            var connectionType = "offline";
            if (MightHaveInternet())
            {
                if (profiles.Any(p =>
                    p == ConnectionProfile.Ethernet || p == ConnectionProfile.WiFi))
                {
                    connectionType = "lan";
                }
                else if (profiles.Any(p =>
                    p == ConnectionProfile.Cellular || p == ConnectionProfile.Bluetooth))
                {
                    connectionType = "mobile";
                }
            }


            return new BridgeDataResponse<string>(connectionType, BridgeStatusCode.Ok);
        }

        internal static bool MightHaveInternet() =>
            Connectivity.NetworkAccess == NetworkAccess.Internet ||
            Connectivity.NetworkAccess == NetworkAccess.ConstrainedInternet;

        private const string LogSource = "ModNetwork";
    }

    public class ModNetworkEvents
    {
        /// <summary>
        /// The subscription is made once, when the type is first used, and stays for the process
        /// lifetime.
        /// </summary>
        static ModNetworkEvents()
        {
            Connectivity.ConnectivityChanged += ConnectivityOnConnectivityChanged;
        }

        public const string EventNameNetworkStateChanged = "PkNetworkStateChanged";
        public const string EventNameFapFileAvailable = "FapFileAvailable";
        public const string EventNameFapFileFailed = "FapFileFailed";

        public static void ConnectivityOnConnectivityChanged(object sender,
            ConnectivityChangedEventArgs e)
        {
            // The null-conditional drops a change that arrives before the bridge helper exists.
            XwcContext.BridgeInvocationHelper?.SendEvent(EventNameNetworkStateChanged, null,
                ModNetwork.StaticPkGetInternetConnection());
        }

        public void FileAvailable(FileAvailableEv info, string requestId)
        {
            XwcContext.BridgeInvocationHelper.SendEvent(ModNetworkEvents.EventNameFapFileAvailable,
                requestId,
                BridgeRawResponse.Custom(info, BridgeStatusCode.Event));
        }

        public void FileFailed(FileAvailableEv info, string requestId)
        {
            // The failure event carries only the remote URL and uses the FapFileRequestFailed
            // status.
            XwcContext.BridgeInvocationHelper.SendEvent(ModNetworkEvents.EventNameFapFileFailed, requestId,
                BridgeRawResponse.Custom(info, BridgeStatusCode.FapFileRequestFailed));
        }

        public void FileQueueCompleted(string requestId)
        {
            // Both chains share the request id and are closed together, so the client knows no
            // more available or failed events will follow.
            XwcContext.BridgeInvocationHelper.SendEventChainCompleted(ModNetworkEvents.EventNameFapFileAvailable,
                requestId);
            XwcContext.BridgeInvocationHelper.SendEventChainCompleted(ModNetworkEvents.EventNameFapFileFailed,
                requestId);
        }
    }
}
