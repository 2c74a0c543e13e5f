/*
 * Serves files straight out of a zip archive, which stays open read-only until Dispose. MapUrlPath
 * turns a URL path into an entry name and a MIME type, and OpenFile copies that entry into memory.
 */
using System;
using System.IO;
using System.IO.Compression;
using EmbedIO;
using EmbedIO.Files;

namespace RalvoTo.Xwc.Core.Infrastructure.WebHost
{
    /// <summary>
    /// Serves the files of a zip archive; a URL path may start with <see cref="NestedPathPrefix"/>, which is stripped.
    /// </summary>
    public class ZipFileProvider : IFileProvider, IDisposable
    {
        private readonly ZipArchive _archive;

        public ZipFileProvider(string filePath)
        {
            _archive = ZipFile.OpenRead(filePath);
        }

        public string NestedPathPrefix { get; set; }

        public virtual MappedResourceInfo MapUrlPath(string urlPath, IMimeTypeProvider mimeTypeProvider)
        {
            if (!string.IsNullOrEmpty(NestedPathPrefix) && urlPath.StartsWith(NestedPathPrefix))
                urlPath = urlPath.Substring(NestedPathPrefix.Length);

            // Entry names have no leading slash, so "/css/app.css" looks up "css/app.css". An
            // entry with an empty Name is a folder such as "css/", which gives null like a missing
            // entry.
            var entry = _archive.GetEntry(urlPath.TrimStart('/'));
            if (entry == null || string.IsNullOrEmpty(entry.Name))
                return null;

            return MappedResourceInfo.ForFile(entry.FullName, mimeTypeProvider.GetMimeType(Path.GetExtension(entry.Name)));
        }

        public Stream OpenFile(string path)
        {
            var buffer = new MemoryStream();
            // Reads of one ZipArchive from several threads are not supported, so concurrent
            // requests take turns here. The whole entry is copied into memory so the returned
            // stream stays readable after the entry stream closes.
            lock (_archive)
            {
                using var entryStream = _archive.GetEntry(path)!.Open();
                entryStream.CopyTo(buffer);
            }

            buffer.Position = 0;
            return buffer;
        }

        public void Dispose()
        {
            _archive.Dispose();
        }
    }
}
