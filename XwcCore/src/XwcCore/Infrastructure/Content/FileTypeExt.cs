/*
 * Builds cache file locations for each FileType. Path picks a hidden folder under the platform
 * cache directory, Prefix turns the enum member name into a file-name prefix, and FilePath joins
 * the folder, the prefix, a name and an optional version.
 */
using System;
using System.IO;
using Xamarin.Essentials;

namespace RalvoTo.Xwc.Core.Infrastructure.Content
{
    static class FileTypeExt
    {
        /// <summary>
        /// Example: XamContentPack with name "m1-p1" and version 3 gives
        /// &lt;cache&gt;/.content-pack/XamContentPack_m1-p1.3, and with no version the suffix is
        /// left off. XamCloudConfig and XamOfflineZipContent share the .content folder, so only the
        /// prefix keeps their files apart.
        /// </summary>
        public static string FilePath(this FileType type, long? version = null, string name = "default")
            => System.IO.Path.Combine(type.Path(), type.Prefix() + name + (version.HasValue ? $".{version}" : ""));

        public static string Path(this FileType type)
        {
            switch (type)
            {
                case FileType.XamCloudConfig:
                    return System.IO.Path.Combine(FileSystem.CacheDirectory, ".content");
                case FileType.XamOfflineZipContent:
                    return System.IO.Path.Combine(FileSystem.CacheDirectory, ".content");
                case FileType.XamContentPack:
                    return System.IO.Path.Combine(FileSystem.CacheDirectory, ".content-pack");
                case FileType.RpProxyDownloads:
                    return System.IO.Path.Combine(FileSystem.CacheDirectory, ".http-download");
                default:
                    return System.IO.Path.Combine(FileSystem.CacheDirectory, ".unknown");
            }
        }

        public static string Prefix(this FileType type)
        {
            // A value with no matching enum member has a null name, so the prefix becomes just
            // "_".
            string name = Enum.GetName(typeof(FileType), type);
            return name + "_";
        }
    }
}
