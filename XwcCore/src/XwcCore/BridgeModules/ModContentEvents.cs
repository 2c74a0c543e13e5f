/*
 * Sends content download progress and update notices to the frontend as named bridge events. Each
 * payload is wrapped in a BridgeDataResponse. Nothing is sent while BridgeInvocationHelper is
 * null.
 */
using RalvoTo.Xwc.Core.Infrastructure.Bridge;
using RalvoTo.Xwc.Core.Models.BridgeModules.Content;
using RalvoTo.Xwc.Core.Models.BridgeModules.ContentPack;

namespace RalvoTo.Xwc.Core.BridgeModules
{
	public class ModContentEvents
	{
		public const string EventNameContentUpdateAvailable = "ContentUpdateAvailable";
		public const string EventNameContentDownloadProgress = "ContentDownloadProgress";

		public void ContentDownloadProgress(ProgressInfo info)
		{
			// The null second argument and the two true flags are passed unchanged to SendEvent.
			XwcContext.BridgeInvocationHelper?.SendEvent(EventNameContentDownloadProgress, null, new BridgeDataResponse<ProgressInfo>(info), true, true);
		}

		public void ContentUpdateAvailable(ContentInfo info)
		{
			XwcContext.BridgeInvocationHelper?.SendEvent(EventNameContentUpdateAvailable, null, new BridgeDataResponse<ContentInfo>(info), true, true);
		}
	}
}
