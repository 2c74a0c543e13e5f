/*
 * Forwards requests under its prefix, /xwc/telmeno/ by default, to TelmenoProxy.BaseAddress with
 * StripPathPrefix set to that prefix. CORS is answered locally, and the session bearer token and
 * client secret are added to each forwarded request when they are set.
 */
using System.Threading.Tasks;
using EmbedIO;
using RalvoTo.Xwc.Core.Infrastructure.Telmeno;

namespace RalvoTo.Xwc.Core.Infrastructure.WebHost
{
    internal class TelmenoReverseProxy : LocalReverseProxy
    {
        public const string DefaultPrefix = "/xwc/telmeno/";

        public TelmenoReverseProxy(string prefix = DefaultPrefix)
            : base(null, TelmenoProxy.BaseAddress)
        {
            StripPathPrefix = prefix;

            // Content-Type is taken out of HeadersToIgnore, and the two CORS headers that
            // ApplyLocalCors sets are put in.
            HeadersToIgnore.Remove("Content-Type");
            HeadersToIgnore.Add("Access-Control-Allow-Origin");
            HeadersToIgnore.Add("Access-Control-Allow-Credentials");
        }

        /// <summary>
        /// Declared with new, so this runs only when called through a TelmenoReverseProxy
        /// reference; a LocalReverseProxy reference calls the base Process.
        /// </summary>
        public new async Task Process(IHttpContext context)
        {
            if (context.ApplyLocalCors(
                () =>
                {
                    // Extends the default list, so ...,Authorization becomes
                    // ...,Authorization,x-current-tenant.
                    var hdr = context.Response.Headers.Get("Access-Control-Allow-Headers");
                    context.Response.Headers.Remove("Access-Control-Allow-Headers");
                    context.Response.Headers.Set(
                        "Access-Control-Allow-Headers",
                        $"{hdr},x-current-tenant");
                }))
            {
                return;
            }

            if (!string.IsNullOrEmpty(TelmenoProxy.SessionToken))
            {
                // Remove then Add leaves the forwarded request with one Authorization value, the
                // session token, in place of any the page sent.
                context.Request.Headers.Remove("Authorization");
                context.Request.Headers.Add(
                    "Authorization",
                    $"Bearer {TelmenoProxy.SessionToken}");
            }

            if (!string.IsNullOrEmpty(TelmenoEnvironment.ClientApiSecret))
            {
                context.Request.Headers.Remove(TelmenoProxy.HttpHeaderNameXClientSecret);
                context.Request.Headers.Add(
                    TelmenoProxy.HttpHeaderNameXClientSecret,
                    TelmenoEnvironment.ClientApiSecret);
            }

            await base.Process(context);
        }
    }
}
