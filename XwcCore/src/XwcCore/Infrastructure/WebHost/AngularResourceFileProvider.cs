/*
 * Serves embedded resources, and when a request matches none, it falls back to /index.html for
 * paths whose last segment has no dot, so client-side routes load the single-page app.
 */
using System;
using System.Linq;
using System.Reflection;
using EmbedIO;
using EmbedIO.Files;
using Swan.Logging;

namespace RalvoTo.Xwc.Core.Infrastructure.WebHost
{
    /// <summary>
    /// Listing IFileProvider again makes calls through that interface reach the new MapUrlPath
    /// below rather than the base one.
    /// </summary>
    public class AngularResourceFileProvider : ResourceFileProvider, IFileProvider
    {
        private static readonly string LogSource = "AngularResourceFileProvider";

        public AngularResourceFileProvider(Assembly assembly, string pathPrefix)
            : base(assembly, pathPrefix)
        {
        }

        public new MappedResourceInfo MapUrlPath(string urlPath, IMimeTypeProvider mimeTypeProvider)
        {
            var uri = new Uri("http://localhost" + urlPath);
            var response = base.MapUrlPath(urlPath, mimeTypeProvider);
            return response ?? HandleNoMappedFileFound(uri, mimeTypeProvider);
        }

        private MappedResourceInfo HandleNoMappedFileFound(Uri uri, IMimeTypeProvider mimeTypeProvider)
        {
            var lastSegment = uri.Segments.Last();

            if (lastSegment.Contains("."))
            {
                Logger.Warn("no match found for file request", LogSource);
                return null;
            }

            return base.MapUrlPath("/index.html", mimeTypeProvider);
        }
    }
}
