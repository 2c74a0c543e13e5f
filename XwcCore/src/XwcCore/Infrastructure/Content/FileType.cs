/*
 * Internal categories of content files, numbered from one with no zero value.
 */
namespace RalvoTo.Xwc.Core.Infrastructure.Content
{
    internal enum FileType
    {
        XamCloudConfig = 1,
        XamOfflineZipContent = 2,
        RpProxyDownloads = 3,
        XamContentPack = 4
    }
}
