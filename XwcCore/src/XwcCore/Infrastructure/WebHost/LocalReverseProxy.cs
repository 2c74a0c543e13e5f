/*
 * Forwards a local web request to a remote base URL and writes the remote answer back. Process
 * calls GetRemoteResponse, which builds the outgoing message (optional prefix stripping, verb
 * mapping), copies the body and headers, and sends it. ContentHostModifiedResponse may then
 * replace a 403/404 with index.html for Angular hosts. Finally, Process copies headers and status
 * and buffers the whole body before writing it. HeadersToIgnore filters headers in both
 * directions, and one HttpClient, built from the platform client handler, is reused for every
 * request.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using EmbedIO;
using EmbedIO.Utilities;
using RalvoTo.Xwc.Core.Infrastructure.ServiceInterface;
using RalvoTo.Xwc.Core.Models.Settings;
using Swan.Logging;
using Xamarin.Forms;

namespace RalvoTo.Xwc.Core.Infrastructure.WebHost
{
    /// <summary>
    /// Local reverse proxy, will forward a request to a remote server resolving any 
    /// </summary>
    /// <remarks>the local WebServer will strip away the /proxy/host part of the url request all other data after the 5th / will stay intact as uri.PathAndQuery and will be appended to the remote servers url</remarks>
    internal class LocalReverseProxy
    {
        private static readonly string LogSource = "LocalReverseProxy";

        /// <summary>
        /// HTTP content that decompresses a gzip stream as it is serialized. Because the
        /// decompressed length is unknown up front, TryComputeLength reports no length. Disposing
        /// it disposes the GZipStream, which by default also disposes the wrapped stream.
        /// </summary>
        internal sealed class HttpGZipContent : HttpContent
        {
            private readonly GZipStream _zipStream;

            public HttpGZipContent(Stream deflatedStream)
            {
                _zipStream = new GZipStream(deflatedStream, CompressionMode.Decompress);
            }

            protected override void Dispose(bool disposing)
            {
                _zipStream.Dispose();
                base.Dispose(disposing);
            }

            protected override Task SerializeToStreamAsync(Stream stream, TransportContext context) =>
                _zipStream.CopyToAsync(stream);

            protected override bool TryComputeLength(out long length)
            {
                length = 0; // the decompressed length is not known before it is read
                return false;
            }
        }
        
        /// <summary>
        /// Name of the header which may be used by the client to force request body to be forwarded
        /// </summary>
        public static string HeaderCopyRequestBody = "x-enforce-request-body";
        
       
        private readonly string _baseUrl;
        /// <summary>
        /// This filter applies to request headers sent upstream and to response headers copied
        /// back. Content-Type and Content-Length are set separately: from the body in
        /// CopyRequestBody, from the media type in CopyResponseHeaders, and from the buffered byte
        /// count in Process. The match uses List.Contains, so it is case-sensitive.
        /// </summary>
        protected readonly List<string> HeadersToIgnore = new()
        {
            "Host", "Connection", "Content-Length", "Origin", "Referer", "Transfer-Encoding", "Server",
            "Content-Type", "X-Cache"
        };

        private readonly HttpMessageHandler _clientHandler;
        private readonly HttpClient _client;
        private readonly XamActiveContent _contentHost;
        private string _stripPathPrefix;
        /// <summary>
        /// Trailing slashes are trimmed, so the remaining path keeps its leading slash. Example:
        /// prefix "/proxy/" becomes "/proxy", and "/proxy/api/x?y=1" is forwarded as _baseUrl +
        /// "/api/x?y=1". A null value throws in the setter.
        /// </summary>
        protected string StripPathPrefix {
            get => _stripPathPrefix;
            set => _stripPathPrefix = value.TrimEnd('/');
        }

        /// <summary>
        /// contentHost.FixedUri is used only when baseUrl is null. If both are null, TrimEnd
        /// throws. The trailing slash is trimmed so that joining with a path that starts with "/"
        /// gives a single slash.
        /// </summary>
        public LocalReverseProxy(XamActiveContent contentHost, string baseUrl = null)
        {
            _baseUrl = (baseUrl ?? contentHost.FixedUri).TrimEnd('/');
            _contentHost = contentHost;
            _clientHandler = DependencyService.Get<IHttpClientService>().GetClientHandler();
            _client = new HttpClient(_clientHandler);

            // Every outgoing request carries Accept: application/json as a default header.
            _client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        }

        /// <summary>
        /// The remote body is read fully into memory so the exact Content-Length can be set before
        /// writing. Errors are logged with the request URL and the base URL, then rethrown to the
        /// server.
        /// </summary>
        public async Task Process(IHttpContext context)
        {
            try
            {
                using HttpResponseMessage response = await ContentHostModifiedResponse(context, await GetRemoteResponse(context));

                // Headers are copied before the status and body are written to the local response.
                CopyResponseHeaders(context, response);
                context.Response.StatusCode = (int) response.StatusCode;
                var bytes = await response.Content.ReadAsByteArrayAsync();
                context.Response.ContentLength64 = bytes.Length;

                // The header is added explicitly only if it is not already there, which avoids a
                // second Content-Length value.
                if (!context.Response.Headers.ContainsKey("Content-Length"))
                {
                    context.Response.Headers.Add(HttpResponseHeader.ContentLength, bytes.Length.ToString());
                }

                await context.Response.OutputStream.WriteAsync(bytes, 0, bytes.Length);
            }
            catch (Exception e)
            {
                Logger.Error($"failed processing proxy request for `{context.Request.Url}` on proxy `{_baseUrl}` with error: {e.Message}", LogSource);
                throw;
            }
        }

        
        
        /// <summary>
        /// Only 403 or 404 answers to GET requests on an Angular content host are replaced. The
        /// original response is disposed, and {_baseUrl}/index.html is fetched with the same
        /// request headers so the front end can route the path itself. Example: GET
        /// /dashboard/users answering 404 is re-requested as base/index.html. The replacement is
        /// returned as is, even if it also fails, so there is no loop.
        /// </summary>
        private async Task<HttpResponseMessage> ContentHostModifiedResponse(IHttpContext context,
            HttpResponseMessage response)
        {
            if (response.StatusCode == System.Net.HttpStatusCode.Forbidden ||
                response.StatusCode == System.Net.HttpStatusCode.NotFound)
            {
                // We did not find the requested resource, which is ok for angular since every sub path should resolve to 
                // index.html and let the frontend app handle the forwarding
                if (_contentHost?.Type == ContentHostType.Angular && context.Request.HttpVerb == HttpVerbs.Get)
                {
                    response.Dispose();
                    return await GetRemoteResponse(context, $"{_baseUrl}/index.html");
                }
            }
            
            return response;
        }

        /// <summary>
        /// Only UTF-8 request bodies are accepted; any other code page ends the request with a 500.
        /// When the client sent no Content-Type, "text/plain; charset=utf-8" is assumed. A
        /// malformed Content-Type makes MediaTypeHeaderValue.Parse throw.
        /// </summary>
        private async Task CopyRequestBody(IHttpContext context, HttpRequestMessage request)
        {
            if (context.Request.ContentEncoding.CodePage != Encoding.UTF8.CodePage)
            {
                throw HttpException.InternalServerError(
                    $"unknown content encoding {context.Request.ContentEncoding}");
            }

            var bytes = await context.GetRequestBodyAsByteArrayAsync();
            request.Content = new ByteArrayContent(bytes);
            request.Content.Headers.ContentType = MediaTypeHeaderValue.Parse(
                context.Request.Headers.Get("Content-Type") ?? "text/plain; charset=utf-8");
        }

        /// <summary>
        /// A header is added only if the outgoing message does not already have it. Headers that
        /// HttpRequestHeaders refuses, such as content headers, throw on Add and are dropped one by
        /// one without stopping the loop.
        /// </summary>
        private void CopyRequestHeaders(IHttpContext context, HttpRequestMessage request)
        {
            var requestHeaders =
                context.Request.Headers.AllKeys.Where(k => !HeadersToIgnore.Contains(k));

            foreach (var key in requestHeaders)
            {
                try
                {
                    if (!request.Headers.Contains(key))
                    {
                        request.Headers.Add(key, context.Request.Headers[key]);
                    }
                }
                catch (Exception)
                {
                    // ignore any error and just try to copy remaining headers
                }
            }
        }

        /// <summary>
        /// Response headers and content headers are merged and filtered. The local Content-Type
        /// receives only the media type, so "application/json; charset=utf-8" becomes
        /// "application/json". Each value of a multi-valued header is added on its own, and headers
        /// the local response rejects are skipped silently.
        /// </summary>
        private void CopyResponseHeaders(IHttpContext context, HttpResponseMessage response)
        {
            var headers = response.Headers.Where(k => !HeadersToIgnore.Contains(k.Key))
                .ToList();

            if (response.Content?.Headers != null)
            {
                var contentHeaders = response.Content.Headers.Where(k => !HeadersToIgnore.Contains(k.Key))
                    .ToList();
                headers.AddRange(contentHeaders);
            }

            if (response.Content?.Headers?.ContentType != null)
            {
                context.Response.ContentType = response.Content.Headers.ContentType.MediaType;
            }

            foreach (var (headerName, headerValues) in headers)
            {
                try
                {
                    foreach (string headerValue in headerValues)
                    {
                        context.Response.Headers.Add(headerName, headerValue);
                    }
                }
                catch (Exception)
                {
                }
            }
        }


        /// <summary>
        /// A customUrl replaces the whole target, so the base URL and the stripped path are not
        /// used for it. The target must be absolute, or the Uri constructor throws.
        /// </summary>
        private HttpRequestMessage GetNewHttpRequestMessage(IHttpContext context, string customUrl = null)
        {
            var method = context.Request.HttpVerb;
            var contextUrl = context.Request.Url;
            var requestMappedPath = contextUrl.PathAndQuery;
            // The prefix is removed only when the path starts with it. Otherwise the full path and
            // query are appended to the base URL.
            if (!string.IsNullOrEmpty(StripPathPrefix) && requestMappedPath.StartsWith(StripPathPrefix))
            {
                requestMappedPath = requestMappedPath.Substring(StripPathPrefix.Length,
                    requestMappedPath.Length - StripPathPrefix.Length);
            }

            var path = customUrl ?? _baseUrl + requestMappedPath;

            var requestMessage = new HttpRequestMessage
            {
                RequestUri = new Uri(path)
            };
            // Only GET, POST, PUT, DELETE and PATCH are mapped. Any other verb, such as HEAD or
            // OPTIONS, ends in a 500.
            switch (method)
            {
                case HttpVerbs.Get:
                    requestMessage.Method = HttpMethod.Get;
                    break;
                case HttpVerbs.Post:
                    requestMessage.Method = HttpMethod.Post;
                    break;
                case HttpVerbs.Put:
                    requestMessage.Method = HttpMethod.Put;
                    break;
                case HttpVerbs.Delete:
                    requestMessage.Method = HttpMethod.Delete;
                    break;
                case HttpVerbs.Patch:
                    requestMessage.Method = HttpMethod.Patch;
                    break;
                default: throw HttpException.InternalServerError($"verb {method} not implemented yet");
            }

            return requestMessage;
        }

        /// <summary>
        /// The body is copied before the headers, so the Content-Type already sits on the content
        /// when headers are filtered and added. POST, PUT and PATCH always forward the body. Other
        /// verbs forward it only when the enforce header is present, and the flag keeps the body
        /// from being copied twice.
        /// </summary>
        private async Task<HttpResponseMessage> GetRemoteResponse(IHttpContext context, string customUrl = null)
        {
            var request = GetNewHttpRequestMessage(context, customUrl);

            var method = context.Request.HttpVerb;

            var didCopyBody = false;
            if ((method == HttpVerbs.Patch || method == HttpVerbs.Post) || method == HttpVerbs.Put)
            {
                didCopyBody = true;
                await CopyRequestBody(context, request);
            }

            if (!didCopyBody && context.Request.Headers[HeaderCopyRequestBody] != null)
            {
                await CopyRequestBody(context, request);
            }
            
            
            
            CopyRequestHeaders(context, request);

            
            var response = await _client.SendAsync(request);

            // A null response is turned into a 502 for the local client.
            if (response == null)
            {
                throw new HttpException(HttpStatusCode.BadGateway, "could not get response from remote server");
            }

            return response;
        }
    }
}
