/*
 * Drives update checks and downloads for a single content package. The constructor calls
 * InitRequest, which builds the HTTP request and the WebClient header setup for the package's host
 * type. Errors from that request are recorded per request Guid in _taskResults, and
 * CheckForUpdates reads the status back from there. UpdatePack needs LoadedInfo.UpdateInfo, which
 * CheckForUpdates fills, so it must run after a successful check. After a successful download the
 * new hash and date are persisted. The owner's callback runs on cancellation or when progress
 * reaches a finished state.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Threading.Tasks;
using RalvoTo.Xwc.Core.BridgeModules;
using RalvoTo.Xwc.Core.Infrastructure.Bridge;
using RalvoTo.Xwc.Core.Infrastructure.Content;
using RalvoTo.Xwc.Core.Models.BridgeModules.Content;
using RalvoTo.Xwc.Core.Models.BridgeModules.ContentPack;
using RalvoTo.Xwc.Core.Models.Internals;
using RalvoTo.Xwc.Core.Models.Settings;
using Swan.Logging;

namespace RalvoTo.Xwc.Core.Infrastructure.Telmeno
{
	public class ContentPackHelper
	{
		/// <summary>
		/// Static and shared by all helpers. UpdatePack raises it with the pack and media ids
		/// before the download starts.
		/// </summary>
		public static event EventHandler<ContentPackRequest> ContentPackUpdating;
		private static readonly string LogSource = nameof(ContentPackHelper);

		private readonly ContentPackage _package;
		private readonly Action _onCompletedOrFailed;
		private ContentFetcherTask _contentFetcher;
		private HttpRequest _httpRequest;
		/// <summary>
		/// Filled by the OnOtherError hook with the status code of each failed request, keyed by
		/// its Guid.
		/// </summary>
		private readonly Dictionary<Guid, HttpStatusCode> _taskResults = new Dictionary<Guid, HttpStatusCode>();
		private Action<WebClient> _webClientConfig;

		public ContentPackHelper(ContentPackage package, Action onCompletedOrFailed)
		{
			_package           = package;
			_onCompletedOrFailed = onCompletedOrFailed;
			InitRequest();
		}

		public void Cancel()
		{
			_contentFetcher?.Cancel();
			// The owner callback runs even when no fetcher is active.
			_onCompletedOrFailed();
			_contentFetcher = null;
		}

		public async Task<(TelmenoPackInfo, HttpStatusCode)> CheckForUpdates(ContentPackage pack)
		{
			Logger.Info($"checking for package updates for ID '{_package.MediaId}'-'{_package.PackId}'", LogSource);
			var taskId = Guid.NewGuid();
			// The bearer token is read at call time. An InfoRoute of "packs/info" and a PackId of
			// "p1" give the route "packs/info/p1".
			var (success, packInfo) = await _httpRequest
										 .SetBearerToken(TelmenoProxy.SessionToken)
										 .HttpGet<TelmenoPackInfo>(_package.InfoRoute + "/" + _package.PackId, taskId);

			if (!success)
			{
				Logger.Warn($"failed checking package info for ID '{_package.MediaId}'-'{_package.PackId}''", LogSource);

				// Returns the status code recorded by the error hook. A failure with no recorded
				// code, such as an exception, is reported as 500 InternalServerError.
				return _taskResults.TryGetValue(taskId, out var result)
					           ? (null, result)
					           : (null, HttpStatusCode.InternalServerError);
			}

			// The first check creates LoadedInfo. Later checks only stamp LastChecked and store
			// UpdateInfo. Hash and ContentDate change only after a download.
			if (pack.LoadedInfo == null)
				pack.LoadedInfo = new XamContentInfo(packInfo);
			else
			{
				pack.LoadedInfo.LastChecked = DateTime.Now;
				pack.LoadedInfo.UpdateInfo  = packInfo;
			}

			return (packInfo, HttpStatusCode.OK);
		}

		public void InitRequest()
		{
			switch (_package.Type)
			{
				case PackHostType.TelmenoV1:
					InitRequestTelmenoV1();
					break;

				default:
					// Only TelmenoV1 sets _httpRequest and _webClientConfig, so with any other
					// type both stay null.
					Logger.Error($"pack host type '{_package.Type}' (ID '{_package.MediaId}'-'{_package.PackId}') unknown", LogSource);

					break;
			}
		}

		public void UpdatePack(ContentPackage packInfo, InvocationContext invocationContext)
		{
			var eventHandler = XwcContext.BridgeInvocationHelper.GetEventInvoker<ModContentPackEvents>();


			_contentFetcher = new ContentFetcherTask(invocationContext, progressInfo =>
															   {
																   // Statuses ordered below Started, or from Cancelled
																   // upward, count as finished. The fetcher is dropped
																   // and the owner callback runs, and then the progress
																   // event is still forwarded.
																   if (progressInfo.Status >= ProgressStatus.Cancelled || progressInfo.Status < ProgressStatus.Started)
																   {
																	   _contentFetcher = null;
																	   _onCompletedOrFailed();
																   }

																   eventHandler.ContentPackDownloadProgress(progressInfo);
															   })
							   {
								   ClientConfig = _webClientConfig
							   };

			ContentPackUpdating?.Invoke(this, new ContentPackRequest(){ PackId = packInfo.PackId, MediaId = packInfo.MediaId } );

			// Runs after a successful download. It copies the checked hash and date into
			// LoadedInfo and saves the config.
			_contentFetcher.DownloadAsync(() =>
										  {
											  packInfo.LoadedInfo.Hash        = packInfo.LoadedInfo.UpdateInfo.Hash;
											  packInfo.LoadedInfo.ContentDate = packInfo.LoadedInfo.UpdateInfo.ContentDate;
											  XwcContext.CloudConfigManager.PersistConfig();
										  }, null, packInfo, _httpRequest.BaseUrl);
		}

		private void InitRequestTelmenoV1()
		{
			_httpRequest = new HttpRequest(TelmenoProxy.BaseAddress, true);
			_httpRequest.SetHeaderValue(TelmenoProxy.HttpHeaderNameXClientSecret, TelmenoEnvironment.ClientApiSecret);

			_httpRequest.OnOtherError((code, _, guid) =>
									  {
										  _taskResults.Add(guid, code);
										  Logger.Warn($"http request for content pack failed with error ({code})", LogSource);
									  });

			// Applied to each WebClient the fetcher uses. The Authorization header is removed
			// before it is added, so only the current session token is sent.
			_webClientConfig = client =>
							   {
								   client.Headers.Remove(HttpRequestHeader.Authorization);
								   client.Headers.Add(HttpRequestHeader.Authorization, "Bearer " + TelmenoProxy.SessionToken);
								   client.Headers.Add(TelmenoProxy.HttpHeaderNameXClientSecret, TelmenoEnvironment.ClientApiSecret);
							   };
		}
	}
}
