// Stand-in for EmbedIO: the request context a module sees. The response is buffered and sent when the
// request is done.
using System;
using System.Collections.Specialized;
using System.IO;
using System.Net;
using System.Text;
using System.Threading.Tasks;

namespace EmbedIO
{
    public interface IHttpContext
    {
        IHttpRequest Request { get; }

        IHttpResponse Response { get; }

        // the path below the base route of the module that handles the request
        string RequestedPath { get; }

        bool IsHandled { get; }

        void SetHandled();
    }

    public interface IHttpRequest
    {
        Uri Url { get; }

        HttpVerbs HttpVerb { get; }

        NameValueCollection Headers { get; }

        Encoding ContentEncoding { get; }

        Stream InputStream { get; }
    }

    public interface IHttpResponse
    {
        WebHeaderCollection Headers { get; }

        int StatusCode { get; set; }

        string ContentType { get; set; }

        long ContentLength64 { get; set; }

        Stream OutputStream { get; }
    }

    public interface IMimeTypeProvider
    {
        string GetMimeType(string extension);
    }

    public static class HttpContextExtensions
    {
        public static async Task SendStringAsync(this IHttpContext context, string content, string contentType, Encoding encoding)
        {
            context.Response.ContentType = $"{contentType}; charset={encoding.WebName}";
            var bytes = encoding.GetBytes(content);
            await context.Response.OutputStream.WriteAsync(bytes, 0, bytes.Length);
        }

        public static async Task<byte[]> GetRequestBodyAsByteArrayAsync(this IHttpContext context)
        {
            using var buffer = new MemoryStream();
            await context.Request.InputStream.CopyToAsync(buffer);
            return buffer.ToArray();
        }
    }

    internal sealed class HttpContextImpl : IHttpContext, IHttpRequest, IHttpResponse
    {
        private static readonly string[] HeadersSetByListener = { "Content-Length", "Transfer-Encoding", "Connection", "Keep-Alive" };
        private readonly HttpListenerContext _context;
        private readonly MemoryStream _output = new MemoryStream();

        public HttpContextImpl(HttpListenerContext context)
        {
            _context = context;
            HttpVerb = Enum.TryParse<HttpVerbs>(context.Request.HttpMethod, true, out var verb) ? verb : HttpVerbs.Any;
            Headers = new NameValueCollection(context.Request.Headers);
            RequestedPath = Uri.UnescapeDataString(context.Request.Url.AbsolutePath);
        }

        public IHttpRequest Request => this;

        public IHttpResponse Response => this;

        public string RequestedPath { get; set; }

        public bool IsHandled { get; private set; }

        public Uri Url => _context.Request.Url;

        public HttpVerbs HttpVerb { get; }

        public NameValueCollection Headers { get; }

        public Encoding ContentEncoding => _context.Request.ContentEncoding;

        public Stream InputStream => _context.Request.InputStream;

        WebHeaderCollection IHttpResponse.Headers { get; } = new WebHeaderCollection();

        public int StatusCode { get; set; } = 200;

        public string ContentType { get; set; }

        public long ContentLength64 { get; set; }

        public Stream OutputStream => _output;

        public void SetHandled() => IsHandled = true;

        public async Task CloseAsync()
        {
            var response = _context.Response;
            try
            {
                response.StatusCode = StatusCode;
                var headers = ((IHttpResponse)this).Headers;
                foreach (var name in headers.AllKeys)
                {
                    if (Array.IndexOf(HeadersSetByListener, name) < 0)
                        response.Headers[name] = headers[name];
                }

                if (ContentType != null)
                    response.ContentType = ContentType;
                // The ContentLength64 a module sets is not used here: the length sent is always
                // that of the buffered body. In EmbedIO, the value a module sets goes to the
                // response.
                response.ContentLength64 = _output.Length;
                if (HttpVerb != HttpVerbs.Head)
                    await response.OutputStream.WriteAsync(_output.ToArray());
                response.Close();
            }
            catch (Exception)
            {
                response.Abort();
            }
        }
    }
}

namespace EmbedIO.Utilities
{
    public static class NameValueCollectionExtensions
    {
        public static bool ContainsKey(this NameValueCollection collection, string key) => collection[key] != null;
    }
}
