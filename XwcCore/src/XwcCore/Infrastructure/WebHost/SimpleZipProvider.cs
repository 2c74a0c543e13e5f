using System.Linq;
using EmbedIO;
using EmbedIO.Files;
using RalvoTo.Xwc.Core.Models.Settings;

namespace RalvoTo.Xwc.Core.Infrastructure.WebHost
{
    /// <summary>
    /// Serves the local zip content; for angular content a path without file extension resolves to index.html.
    /// </summary>
    public class SimpleZipProvider : ZipFileProvider
    {
        private readonly XamActiveContent _content;

        public SimpleZipProvider(string filePath, XamActiveContent content)
            : base(filePath)
        {
            _content = content;
        }

        /// <summary>
        /// Falls back to index.html only when the base finds nothing, the content is Angular, and
        /// the last segment has no dot. "/orders/42" serves "/index.html", while "/missing.js"
        /// stays null.
        /// </summary>
        public override MappedResourceInfo MapUrlPath(string urlPath, IMimeTypeProvider mimeTypeProvider)
        {
            var response = base.MapUrlPath(urlPath, mimeTypeProvider);
            if (response != null || _content?.Type != ContentHostType.Angular || urlPath.Split('/').Last().Contains("."))
                return response;

            return base.MapUrlPath("/index.html", mimeTypeProvider);
        }
    }
}
