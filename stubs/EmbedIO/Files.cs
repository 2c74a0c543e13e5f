// Stand-in for EmbedIO (EmbedIO.Files): the file module and its providers (embedded resources, a folder).
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Reflection;
using System.Threading.Tasks;

namespace EmbedIO.Files
{
    public interface IFileProvider
    {
        MappedResourceInfo MapUrlPath(string urlPath, IMimeTypeProvider mimeTypeProvider);

        Stream OpenFile(string path);
    }

    public sealed class MappedResourceInfo
    {
        private MappedResourceInfo(string path, string contentType)
        {
            Path = path;
            ContentType = contentType;
        }

        // what the provider opens
        public string Path { get; }

        public string ContentType { get; }

        public static MappedResourceInfo ForFile(string path, string contentType) => new MappedResourceInfo(path, contentType);
    }

    public class FileModule : WebModuleBase, IDisposable, IMimeTypeProvider
    {
        private readonly ConcurrentDictionary<string, byte[]> _cache = new ConcurrentDictionary<string, byte[]>();

        public FileModule(string baseRoute, IFileProvider provider)
            : base(baseRoute)
        {
            Provider = provider;
        }

        public IFileProvider Provider { get; }

        public string DefaultDocument { get; set; }

        public string DefaultExtension { get; set; }

        public bool ContentCaching { get; set; }

        // there is nothing to prepare before the first request
        public void OnLazyStart()
        {
        }

        public void Dispose() => (Provider as IDisposable)?.Dispose();

        /// <summary>
        /// A short fixed table stands in for EmbedIO's MIME lookup: any extension not listed here,
        /// and a null one, gives application/octet-stream, while EmbedIO checks its custom
        /// associations and then its large built-in table.
        /// </summary>
        public string GetMimeType(string extension) => extension?.ToLowerInvariant() switch
        {
            ".html" or ".htm" => "text/html",
            ".js" => "application/javascript",
            ".css" => "text/css",
            ".json" => "application/json",
            ".txt" => "text/plain",
            ".svg" => "image/svg+xml",
            ".png" => "image/png",
            ".jpg" or ".jpeg" => "image/jpeg",
            ".gif" => "image/gif",
            ".ico" => "image/x-icon",
            ".woff2" => "font/woff2",
            _ => "application/octet-stream"
        };

        protected override async Task OnRequestAsync(IHttpContext context)
        {
            var path = context.RequestedPath;
            var info = path.EndsWith("/") && DefaultDocument != null
                ? Provider.MapUrlPath(path + DefaultDocument, this)
                : Provider.MapUrlPath(path, this);
            if (info == null && DefaultExtension != null && !System.IO.Path.HasExtension(path))
                info = Provider.MapUrlPath(path.TrimEnd('/') + DefaultExtension, this);
            if (info == null)
                throw HttpException.NotFound();

            var bytes = ContentCaching ? _cache.GetOrAdd(info.Path, Read) : Read(info.Path);
            context.Response.ContentType = info.ContentType;
            // The whole file goes out with one write on every request, for any verb; unlike
            // EmbedIO's FileModule, there is no range, ETag, conditional-request or compression
            // handling.
            await context.Response.OutputStream.WriteAsync(bytes, 0, bytes.Length);
            context.SetHandled();
        }

        private byte[] Read(string path)
        {
            using var stream = Provider.OpenFile(path);
            using var buffer = new MemoryStream();
            stream.CopyTo(buffer);
            return buffer.ToArray();
        }
    }

    public class ResourceFileProvider : IFileProvider
    {
        private readonly Assembly _assembly;
        private readonly string _pathPrefix;

        public ResourceFileProvider(Assembly assembly, string pathPrefix)
        {
            _assembly = assembly;
            _pathPrefix = pathPrefix;
        }

        // "/a/b.js" is the resource "{pathPrefix}.a.b.js"
        public MappedResourceInfo MapUrlPath(string urlPath, IMimeTypeProvider mimeTypeProvider)
        {
            var name = _pathPrefix + urlPath.Replace('/', '.');
            return _assembly.GetManifestResourceInfo(name) == null
                ? null
                : MappedResourceInfo.ForFile(name, mimeTypeProvider.GetMimeType(Path.GetExtension(urlPath)));
        }

        public Stream OpenFile(string path) => _assembly.GetManifestResourceStream(path);
    }

    internal sealed class FileSystemProvider : IFileProvider
    {
        private readonly string _root;

        public FileSystemProvider(string fileSystemPath)
        {
            _root = Path.GetFullPath(fileSystemPath);
        }

        public MappedResourceInfo MapUrlPath(string urlPath, IMimeTypeProvider mimeTypeProvider)
        {
            var path = Path.GetFullPath(Path.Combine(_root, urlPath.TrimStart('/')));
            return path.StartsWith(_root + Path.DirectorySeparatorChar, StringComparison.Ordinal) && File.Exists(path)
                ? MappedResourceInfo.ForFile(path, mimeTypeProvider.GetMimeType(Path.GetExtension(path)))
                : null;
        }

        public Stream OpenFile(string path) => File.OpenRead(path);
    }
}
