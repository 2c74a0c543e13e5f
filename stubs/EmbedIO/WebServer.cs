// Stand-in for EmbedIO: a web server on System.Net.HttpListener. Its modules are tried in the order they
// were added, each on the requests below its base route, until one handles the request; none → 404. An
// HttpException becomes the response's status code, after OnHttpException has seen it. RunAsync listens
// until its cancellation token is cancelled.
using System;
using System.Collections.Generic;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using EmbedIO.Files;
using Swan.Logging;

namespace EmbedIO
{
    public enum WebServerState
    {
        Created,
        Loading,
        Listening,
        Stopping,
        Stopped
    }

    public enum HttpVerbs
    {
        Any,
        Delete,
        Get,
        Head,
        Options,
        Patch,
        Post,
        Put
    }

    public delegate Task HttpExceptionHandlerCallback(IHttpContext context, IHttpException httpException);

    public class WebServerStateChangedEventArgs : EventArgs
    {
        internal WebServerStateChangedEventArgs(WebServerState newState)
        {
            NewState = newState;
        }

        public WebServerState NewState { get; }
    }

    public interface IHttpException
    {
        int StatusCode { get; }

        string Message { get; }
    }

    public class HttpException : Exception, IHttpException
    {
        public HttpException(HttpStatusCode statusCode, string message = null)
            : base(message ?? statusCode.ToString())
        {
            StatusCode = (int)statusCode;
        }

        public int StatusCode { get; }

        public static HttpException InternalServerError(string message = null) => new HttpException(HttpStatusCode.InternalServerError, message);

        public static HttpException NotFound(string message = null) => new HttpException(HttpStatusCode.NotFound, message);
    }

    public interface IWebModule
    {
        string BaseRoute { get; }

        Task HandleRequestAsync(IHttpContext context);
    }

    public abstract class WebModuleBase : IWebModule
    {
        protected WebModuleBase(string baseRoute)
        {
            BaseRoute = baseRoute;
        }

        public string BaseRoute { get; }

        // runs the module on a request below its base route, with RequestedPath made relative to it
        public async Task HandleRequestAsync(IHttpContext context)
        {
            var route = BaseRoute.TrimEnd('/');
            var path = context.RequestedPath;
            if (path != route && !path.StartsWith(route + "/", StringComparison.Ordinal))
                return;

            var impl = (HttpContextImpl)context;
            impl.RequestedPath = path.Length > route.Length ? path.Substring(route.Length) : "/";
            try
            {
                await OnRequestAsync(context);
            }
            finally
            {
                impl.RequestedPath = path;
            }
        }

        protected abstract Task OnRequestAsync(IHttpContext context);
    }

    internal sealed class ActionModule : WebModuleBase
    {
        private readonly HttpVerbs _verb;
        private readonly Func<IHttpContext, Task> _handler;

        public ActionModule(string baseRoute, HttpVerbs verb, Func<IHttpContext, Task> handler)
            : base(baseRoute)
        {
            _verb = verb;
            _handler = handler;
        }

        protected override async Task OnRequestAsync(IHttpContext context)
        {
            if (_verb != HttpVerbs.Any && _verb != context.Request.HttpVerb)
                return;

            await _handler(context);
            context.SetHandled();
        }
    }

    public class WebServer : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();
        private readonly List<IWebModule> _modules = new List<IWebModule>();

        public WebServer(string urlPrefix)
        {
            _listener.Prefixes.Add(urlPrefix.TrimEnd('/') + "/");
        }

        public event EventHandler<WebServerStateChangedEventArgs> StateChanged;

        public WebServerState State { get; private set; } = WebServerState.Created;

        public HttpExceptionHandlerCallback OnHttpException { get; set; }

        public WebServer WithModule(IWebModule module)
        {
            _modules.Add(module);
            return this;
        }

        public WebServer WithModule<TModule>(TModule module, Action<TModule> configure)
            where TModule : IWebModule
        {
            configure(module);
            return WithModule(module);
        }

        public WebServer WithAction(string baseRoute, HttpVerbs verb, Func<IHttpContext, Task> handler) =>
            WithModule(new ActionModule(baseRoute, verb, handler));

        /// <summary>
        /// isImmutable is ignored here, while EmbedIO hands it to the file system provider to mark
        /// the folder's files as unchanging.
        /// </summary>
        public WebServer WithStaticFolder(string baseRoute, string fileSystemPath, bool isImmutable) =>
            WithModule(new FileModule(baseRoute, new FileSystemProvider(fileSystemPath)));

        public async Task RunAsync(CancellationToken cancellationToken = default)
        {
            SetState(WebServerState.Loading);
            _listener.Start();
            Net.EndPointManager.Add(_listener);
            SetState(WebServerState.Listening);
            using (cancellationToken.Register(StopListening))
            {
                while (!cancellationToken.IsCancellationRequested)
                {
                    HttpListenerContext listenerContext;
                    try
                    {
                        listenerContext = await _listener.GetContextAsync();
                    }
                    catch (Exception) when (cancellationToken.IsCancellationRequested)
                    {
                        break;
                    }

                    _ = Task.Run(() => HandleContextAsync(new HttpContextImpl(listenerContext)));
                }
            }

            SetState(WebServerState.Stopping);
            StopListening();
            SetState(WebServerState.Stopped);
        }

        public void Dispose() => StopListening();

        private async Task HandleContextAsync(HttpContextImpl context)
        {
            try
            {
                foreach (var module in _modules)
                {
                    await module.HandleRequestAsync(context);
                    if (context.IsHandled)
                        break;
                }

                if (!context.IsHandled)
                    throw HttpException.NotFound();
            }
            catch (HttpException e)
            {
                context.Response.StatusCode = e.StatusCode;
                // With no OnHttpException set, only the status code goes out with an empty body,
                // while EmbedIO's default HTTP exception handler writes a page that describes the
                // error.
                if (OnHttpException != null)
                    await OnHttpException(context, e);
            }
            catch (Exception e)
            {
                $"unhandled exception for {context.Request.Url}: {e.Message}".Error(nameof(WebServer));
                // Any other exception is logged and answered with a bare 500, while EmbedIO passes
                // it to the server's OnUnhandledException handler.
                context.Response.StatusCode = (int)HttpStatusCode.InternalServerError;
            }

            await context.CloseAsync();
        }

        // HttpListener may throw when it is closed while it answers a request
        private void StopListening()
        {
            try
            {
                _listener.Close();
            }
            catch (Exception e)
            {
                $"closing the listener failed: {e.Message}".Warn(nameof(WebServer));
            }
        }

        private void SetState(WebServerState state)
        {
            State = state;
            StateChanged?.Invoke(this, new WebServerStateChangedEventArgs(state));
        }
    }
}

namespace EmbedIO.Net
{
    public static class EndPointManager
    {
        private static readonly List<HttpListener> Listeners = new List<HttpListener>();

        // closes the listeners that are still open
        public static void ClearListeners()
        {
            lock (Listeners)
            {
                Listeners.ForEach(l => l.Close());
                Listeners.Clear();
            }
        }

        internal static void Add(HttpListener listener)
        {
            lock (Listeners)
                Listeners.Add(listener);
        }
    }
}

namespace EmbedIO.Sessions
{
    public static class SessionExtensions
    {
        // No module here reads a session, so the server keeps none.
        public static WebServer WithLocalSessionManager(this WebServer server) => server;
    }
}
