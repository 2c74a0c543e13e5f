/*
 * Helpers for EmbedIO handlers. One replaces the response's CORS headers with a fixed policy for
 * the local server's own origin and ends OPTIONS preflights. The others write a UTF-8 JSON or
 * plain-text body with an optional status code and can mark the request handled.
 */
using System;
using System.Net;
using System.Threading.Tasks;
using EmbedIO;
using Newtonsoft.Json;

namespace RalvoTo.Xwc.Core.Infrastructure.WebHost
{
    public static class HttpContextExt
    {
        public static bool ApplyLocalCors(this IHttpContext context, Action modifier = null)
        {
            // Removing first means whatever was there before is replaced by exactly the values set
            // below.
            context.Response.Headers.Remove("Access-Control-Allow-Origin");
            context.Response.Headers.Remove("Access-Control-Allow-Headers");
            context.Response.Headers.Remove("Access-Control-Allow-Methods");
            context.Response.Headers.Remove("Access-Control-Allow-Credentials");

            // obey cors for webserver: only the app's own pages may read the answers
            context.Response.Headers.Set(
                "Access-Control-Allow-Origin",
                $"http://localhost:{XwcContext.Port}");

            context.Response.Headers.Set(
                "Access-Control-Allow-Headers",
                "DNT,X-Mx-ReqToken,Keep-Alive,User-Agent,X-Requested-With,If-Modified-Since,Cache-Control,Content-Type,Authorization");

            context.Response.Headers.Set(
                "Access-Control-Allow-Methods",
                "GET, POST, PUT, DELETE, OPTIONS");

            context.Response.Headers.Set(
                "Access-Control-Allow-Credentials",
                "true");

            // The modifier runs after the defaults are in place, so it can read and change them.
            // It also runs before the preflight check, so its edits reach OPTIONS answers too.
            modifier?.Invoke();

            // A preflight gets headers only and true, which tells the caller to stop; any other
            // verb returns false and carries on.
            if (context.Request.HttpVerb == HttpVerbs.Options)
            {
                context.SetHandled();
                return true;
            }

            return false;
        }

        /// <summary>
        /// A null code keeps the response's current status. By default this sends 200 and marks the
        /// request handled.
        /// </summary>
        public static async Task WriteJson(
            this IHttpContext context, 
            object objectToWrite, 
            HttpStatusCode? code = HttpStatusCode.OK, 
            bool finish = true)
        {
            if (code.HasValue)
            {
                context.Response.StatusCode = (int) code.Value;
            }

            await context.SendStringAsync(JsonConvert.SerializeObject(objectToWrite), "application/json", System.Text.Encoding.UTF8);
            if (finish)
            {
                context.SetHandled();
            }
        }

        /// <summary>
        /// Unlike WriteJson, the defaults here leave the status and the handled flag untouched.
        /// </summary>
        public static async Task WriteText(
            this IHttpContext context,
            string text, 
            HttpStatusCode? code = null,
            bool finish = false)
        {
            if (code.HasValue)
            {
                context.Response.StatusCode = (int) code.Value;
            }

            await context.SendStringAsync(text, "text/plain", System.Text.Encoding.UTF8);
            if (finish)
            {
                context.SetHandled();
            }
        }
    }
}
