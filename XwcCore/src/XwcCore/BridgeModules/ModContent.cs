/*
 * Bridge methods that hand content operations to XwcContext.AppContentManager and
 * XwcContext.CloudConfigManager. Content state is reported as a ContentInfo built from
 * XwcContext.LocalConfig.
 */
using System;
using RalvoTo.Xwc.Core.Infrastructure.Bridge;
using RalvoTo.Xwc.Core.Models.BridgeModules.Content;
using RalvoTo.Xwc.Core.Models.BridgeModules.ContentPack;
using RalvoTo.Xwc.Core.Models.Internals;
using Swan.Logging;

namespace RalvoTo.Xwc.Core.BridgeModules
{
	public class ModContent
	{
		[BridgeMethod(BridgeMethodType.Ack)]
		public void CancelDownload(ProgressInfo progressInfo, InvocationContext context)
		{
			XwcContext.AppContentManager.CancelDownload();
		}

		public BridgeDataResponse<ContentInfo> ContentCurrentInfo()
		{
			return new BridgeDataResponse<ContentInfo>(new ContentInfo(XwcContext.LocalConfig));
		}

		[BridgeMethod(BridgeMethodType.AsyncTask)]
		public async System.Threading.Tasks.Task ContentLatestInfo(InvocationContext context)
		{
			// Awaited first, so the ContentInfo is built only after the cloud config attempt has
			// finished.
			await XwcContext.CloudConfigManager.TryGetCloudConfig();
			context.SendOk(new ContentInfo(XwcContext.LocalConfig));
		}

		[BridgeMethod(BridgeMethodType.Ack)]
		public void DeleteZipContent(InvocationContext context)
		{
			XwcContext.AppContentManager.DeleteZipContent(context);
		}

		[BridgeMethod(BridgeMethodType.AsyncTask)]
		public async System.Threading.Tasks.Task UpdateZipContent(InvocationContext context)
		{
			// The method has no await, so its task completes as soon as UpdateZipContent returns.
			// The context goes to the manager unchanged.
			XwcContext.AppContentManager.UpdateZipContent(context);
		}
	}
}
