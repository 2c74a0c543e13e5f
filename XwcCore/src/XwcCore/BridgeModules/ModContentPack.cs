/*
 * Exposes content-pack operations over the bridge: listing the configured packs, updating one
 * through a per-request download helper, cancelling that download, and deleting a pack's local
 * file. Packs are always looked up in the local cloud config by the MediaId and PackId pair.
 * ContentPackUpdate stores each helper under the request id and returns that id as TaskToken, so a
 * later ContentPackCancelDownload with that token finds the same helper. ModContentPackEvents
 * pushes progress events to the bridge, and the debug timer methods emit fake progress through
 * that same event.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Timers;
using RalvoTo.Xwc.Core.Infrastructure.Bridge;
using RalvoTo.Xwc.Core.Infrastructure.Content;
using RalvoTo.Xwc.Core.Models;
using RalvoTo.Xwc.Core.Models.BridgeModules.Content;
using RalvoTo.Xwc.Core.Models.BridgeModules.ContentPack;
using RalvoTo.Xwc.Core.Models.Internals;
using Swan.Logging;

namespace RalvoTo.Xwc.Core.BridgeModules
{
    public class ModContentPackEvents
    {
        public const string EventNameContentPackDownloadProgress = "ContentPackDownloadProgress";

        /// <summary>
        /// Sends nothing when no bridge invocation helper is set, because of the null-conditional
        /// call.
        /// </summary>
        public void ContentPackDownloadProgress(ProgressInfo info)
        {
            XwcContext.BridgeInvocationHelper?.SendEvent(EventNameContentPackDownloadProgress, null,
                new BridgeDataResponse<ProgressInfo>(info));
        }
    }

    public class ModContentPack
    {
        private const string LogSource = "ModContentPack";
        /// <summary>
        /// Keyed by the request id of the update call, which is also the TaskToken sent back to the
        /// client; the helper's completion callback removes its own entry.
        /// </summary>
        private readonly Dictionary<string, Infrastructure.Telmeno.ContentPackHelper> _downloadTasks = new();
        private Timer _debugTimer;
        private double _debugProgress;

        [BridgeMethod(BridgeMethodType.Ack)]
        public IBridgeResponse ContentPackCancelDownload(ProgressInfo progressInfo, InvocationContext context)
        {
            // An unknown or already removed token is ignored, and the call still acks.
            if (_downloadTasks.TryGetValue(progressInfo.TaskToken, out var helper))
                helper.Cancel();

            return BridgeVoidResponse.Ack();
        }

        public IBridgeResponse ContentPackDebugStartEvents(InvocationContext context)
        {
            // Disposing any earlier timer first keeps repeated start calls from stacking timers.
            _debugTimer?.Dispose();
            _debugTimer = new Timer(1000);
            _debugTimer.AutoReset = true;
            _debugTimer.Elapsed += (_, _) =>
            {
                // Progress steps by 0.1 per tick and resets to 0 once it reaches 1; Size tracks
                // it, for example 0.3 gives 30000 of 100000.
                _debugProgress += 0.1;
                if (_debugProgress >= 1) _debugProgress = 0;
                var ev = XwcContext.BridgeInvocationHelper.GetEventInvoker<ModContentPackEvents>();
                ev.ContentPackDownloadProgress(new ProgressInfo
                {
                    FileIdx = 0,
                    Progress = _debugProgress,
                    TotalSize = 100000,
                    Size = _debugProgress * 100000,
                    TotalFiles = 1,
                    Status = ProgressStatus.Loading
                });
            };
            _debugTimer.Start();
            return BridgeVoidResponse.Ack();
        }

        public IBridgeResponse ContentPackDebugStopEvents()
        {
            _debugTimer?.Dispose();
            _debugTimer = null;
            return BridgeVoidResponse.Ack();
        }

        public BridgeDataResponse<List<Models.Settings.ContentPackage>> ContentPackList()
        {
            // The list becomes the response through a conversion to BridgeDataResponse.
            return XwcContext.CloudConfigManager.LocalConfig.ContentPackages;
        }

        [BridgeMethod(BridgeMethodType.AsyncTask)]
        public async Task ContentPackUpdate(ContentPackRequest request, InvocationContext context)
        {
            var pack = XwcContext.CloudConfigManager.LocalConfig.ContentPackages.FirstOrDefault(h =>
                h.MediaId == request.MediaId && h.PackId == request.PackId);
            if (pack == null)
            {
                context.SendError(BridgeStatusCode.UnknownContentPackId);
                return;
            }

            var helper = new Infrastructure.Telmeno.ContentPackHelper(pack,
                () => { _downloadTasks.Remove(context.RequestId); });
            // Dictionary.Add throws if this request id is already registered.
            _downloadTasks.Add(context.RequestId, helper);

            var (newPackInfo, _) = await helper.CheckForUpdates(pack);
            if (newPackInfo == null)
            {
                context.SendError(BridgeStatusCode.FailedGettingPackInfo);
                return;
            }

            // When no pack has been loaded yet, LoadedInfo is null and the comparison is against
            // null, so a fetched hash leads to a download.
            if (newPackInfo.Hash == pack.LoadedInfo?.Hash)
            {
                context.SendOk(new ProgressInfo { Status = ProgressStatus.Finished, TaskToken = context.RequestId });
                return;
            }

            context.SendOk(new ProgressInfo { Status = ProgressStatus.Started, TaskToken = context.RequestId });

            // Further progress and the final result are reported by the helper through this
            // context after the Started reply.
            helper.UpdatePack(pack, context);
        }

        [BridgeMethod(BridgeMethodType.AsyncTask)]
        public async Task ContentPackDelete(ContentPackRequest request, InvocationContext context)
        {
            var pack = XwcContext.CloudConfigManager.LocalConfig.ContentPackages.FirstOrDefault(pack =>
                pack.MediaId == request.MediaId && pack.PackId == request.PackId);
            if (pack == null)
            {
                context.SendError(BridgeStatusCode.UnknownContentPackId);
                return;
            }

            // For example, MediaId "m1" and PackId "p2" give the file id "m1-p2".
            var fileId = $"{pack.MediaId}-{pack.PackId}";
            var path = FileType.XamContentPack.FilePath(name: fileId);
            Logger.Info($@"cleanup removal of: {path}", LogSource);
            File.Delete(path);
            // Clearing LoadedInfo and persisting it means the next update finds no loaded hash and
            // downloads the pack again.
            pack.LoadedInfo = null;
            XwcContext.CloudConfigManager.PersistConfig();
            context.SendOk(new ProgressInfo { Status = ProgressStatus.Finished, TaskToken = context.RequestId });
        }
    }
}
