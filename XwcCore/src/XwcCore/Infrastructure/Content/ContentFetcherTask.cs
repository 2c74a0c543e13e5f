/*
 * Downloads one file with a WebClient into a temporary path beside the target. It replaces the
 * target only on success. Token, the request id, tags each ProgressInfo. Started and Cancel's
 * reply go through the invocation context; throttled progress, Finished, Failed and cancellation
 * results go through the onProgress callback. Device sleep is disabled during the transfer.
 */
using System;
using System.IO;
using System.Net;
using System.Threading;
using RalvoTo.Xwc.Core.Infrastructure.Bridge;
using RalvoTo.Xwc.Core.Infrastructure.ServiceInterface;
using RalvoTo.Xwc.Core.Models.BridgeModules.Content;
using RalvoTo.Xwc.Core.Models.Internals;
using RalvoTo.Xwc.Core.Models.Settings;
using Swan.Logging;
using Xamarin.Forms;

namespace RalvoTo.Xwc.Core.Infrastructure.Content
{
    public class ContentFetcherTask
    {
        private const string LogSource = nameof(ContentFetcherTask);

        /// <summary>
        /// Must be set before DownloadAsync, since it is applied when the client is created.
        /// </summary>
        public Action<WebClient> ClientConfig { get; set; }
        public string Token { get; }

        private readonly InvocationContext _invocationContext;
        private readonly Action<ProgressInfo> _onProgress;
        /// <summary>
        /// Serializes the check-and-set of _lastProgressTime across progress events.
        /// </summary>
        private readonly Semaphore _notifyLock = new Semaphore(1, 1);
        private DateTime? _lastProgressTime = null;
        private WebClient _webClient;

        public ContentFetcherTask(InvocationContext invocationContext, Action<ProgressInfo> onProgress)
        {
            _invocationContext = invocationContext;
            _onProgress = onProgress;
            Token = invocationContext.RequestId;
        }

        /// <summary>
        /// Requests cancellation of the running transfer and immediately answers the invocation
        /// with Cancelled.
        /// </summary>
        public void Cancel()
        {
            _webClient.CancelAsync();
            _invocationContext.SendOk(new ProgressInfo
                { Status = ProgressStatus.Cancelled, TaskToken = Token });
        }

        /// <summary>
        /// Downloads a zipped application or content pack and stores it at its file location.
        /// </summary>
        /// <param name="completed">Executed on successfully finished download.</param>
        /// <param name="failed">Executed when the download failed.</param>
        /// <param name="packInfo">Information associated with a zipped content pack for the final download location.</param>
        public void DownloadAsync(
            Action completed,
            Action failed,
            ContentPackage packInfo = null,
            string baseAddress = null)
        {
            if (packInfo == null)
                DownloadApplicationZip(completed, failed);
            else
                DownloadContentPack(completed, failed, packInfo, baseAddress);
        }

        private void DownloadApplicationZip(Action completed, Action failed)
        {
            var localConfZip = XwcContext.LocalConfig.ZipContentAvailable;
            if (string.IsNullOrEmpty(localConfZip?.Location?.Url))
            {
                _invocationContext.SendError(BridgeStatusCode.InternalProcessingError);
                return;
            }

            // A relative location is joined to CloudConfigPath with a slash. Example: "base" and
            // "app.zip" give "base/app.zip".
            var downloadUrl = localConfZip.Location.IsAbsolute
                ? localConfZip.Location.Url
                : XwcContext.Settings.CloudConfigPath + "/" + localConfZip.Location.Url;
            var filePath = FileTypeExt.FilePath(FileType.XamOfflineZipContent, localConfZip.Version, "default");
            DownloadFile(completed, failed, downloadUrl, filePath);
        }

        private void DownloadContentPack(Action completed, Action failed, ContentPackage packInfo, string baseAddress)
        {
            var updateZipRoute = packInfo.LoadedInfo?.UpdateInfo?.ZipRoute;
            if (string.IsNullOrEmpty(updateZipRoute))
            {
                _invocationContext.SendError(BridgeStatusCode.InternalProcessingError);
                return;
            }

            // The base address and route are joined with no separator. The pack is stored without
            // a version under MediaId-PackId; for example, media 7 and pack 3 give "7-3".
            var downloadUrl = baseAddress + updateZipRoute;
            var id = packInfo.MediaId + "-" + packInfo.PackId;
            var filePath = FileTypeExt.FilePath(FileType.XamContentPack, null, id);
            DownloadFile(completed, failed, downloadUrl, filePath);
        }

        private void DownloadFile(Action completed, Action failed, string downloadUrl, string targetPath)
        {
            Logger.Info("trying to update content file from " + downloadUrl, LogSource);

            var tmpPath = targetPath + ".tmp";
            _webClient = new WebClient();
            ClientConfig?.Invoke(_webClient);

            // A failure to change sleep mode is only logged, so it never stops the download.
            try
            {
                DependencyService.Get<ISleepModeHandler>().SetSleepModeEnabled(false);
                Logger.Info("sleep mode disabled for download", LogSource);
            }
            catch (Exception e)
            {
                Logger.Warn("failed disabling sleep mode with error: " + e.Message, LogSource);
            }

            _webClient.DownloadProgressChanged += (o, e) =>
            {
                _notifyLock.WaitOne();
                try
                {
                    // Drops an event arriving less than two seconds after the last forwarded one,
                    // unless it reports 100 percent. Example: forwarded at 0 s, 40 % at 1.5 s
                    // dropped, 55 % at 2.1 s forwarded. The early return still releases the lock
                    // through finally.
                    if (_lastProgressTime != null && _lastProgressTime.Value.AddSeconds(2) > DateTime.Now &&
                        e.ProgressPercentage != 100)
                        return;
                    _lastProgressTime = DateTime.Now;
                }
                finally
                {
                    _notifyLock.Release();
                }

                _onProgress.Invoke(new ProgressInfo
                {
                    Status = ProgressStatus.Loading,
                    FileIdx = 0,
                    TotalFiles = 1,
                    Size = e.TotalBytesToReceive,
                    Progress = e.BytesReceived,
                    TaskToken = Token
                });
                Logger.Trace($"download progress to {e.ProgressPercentage} ({e.BytesReceived} bytes)", LogSource);
            };
            _webClient.DownloadFileCompleted += (o, e) =>
            {
                try
                {
                    DependencyService.Get<ISleepModeHandler>().SetSleepModeEnabled(true);
                    Logger.Info("sleep mode enabled after download", LogSource);
                }
                catch (Exception ex)
                {
                    Logger.Warn("failed re-enabling sleep mode with error: " + ex.Message, LogSource);
                }

                // On error the partial temp file is removed. A cancellation is reported as
                // Cancelled and any other error as Failed, and failed runs in both cases.
                if (e.Error != null)
                {
                    File.Delete(tmpPath);
                    if (e.Cancelled)
                    {
                        _onProgress.Invoke(new ProgressInfo
                            { Status = ProgressStatus.Cancelled, TaskToken = Token });
                        Logger.Info("canceled downloading file", LogSource);
                    }
                    else
                    {
                        _onProgress.Invoke(new ProgressInfo
                            { Status = ProgressStatus.Failed, TaskToken = Token });
                        Logger.Error("failed downloading file with error: " + e.Error.Message, LogSource);
                    }

                    failed?.Invoke();
                }
                else
                {
                    // The old target is deleted first because File.Move does not overwrite.
                    // completed runs before Finished is reported.
                    File.Delete(targetPath);
                    File.Move(tmpPath, targetPath);
                    Logger.Info("successfully downloaded new content file to " + targetPath, LogSource);
                    completed.Invoke();
                    _onProgress.Invoke(new ProgressInfo
                        { Status = ProgressStatus.Finished, TaskToken = _invocationContext.RequestId });
                }

                _webClient.Dispose();
            };

            // If starting throws, for example because new Uri rejects the URL, Failed is reported,
            // failed runs and sleep mode is restored.
            try
            {
                _invocationContext.SendOk(new ProgressInfo
                    { Status = ProgressStatus.Started, TaskToken = Token });
                _webClient.DownloadFileAsync(new Uri(downloadUrl), tmpPath);
            }
            catch (Exception e)
            {
                _onProgress.Invoke(new ProgressInfo
                    { Status = ProgressStatus.Failed, TaskToken = Token });
                Logger.Error("failed downloading file with error: " + e.Message, LogSource);
                failed?.Invoke();
                DependencyService.Get<ISleepModeHandler>().SetSleepModeEnabled(true);
            }
        }
    }
}
