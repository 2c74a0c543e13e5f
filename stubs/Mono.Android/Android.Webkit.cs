// Stand-in for Mono.Android (Android.Webkit): a web view without a JS engine. LoadUrl fetches the page over
// HTTP and then calls the client's OnPageFinished; EvaluateJavascript hands the script to the device
// (stubs/AndroidHost) and answers null; the JS interfaces are kept for the device to call. As on Android, a
// page is loaded on the main thread only.
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Android.Content;
using Android.OS;
using Android.Views;

namespace Android.Webkit
{
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class JavascriptInterfaceAttribute : Attribute
    {
    }

    public interface IValueCallback
    {
        void OnReceiveValue(Java.Lang.Object value);
    }

    public class WebSettings
    {
        public bool JavaScriptEnabled { get; set; }
    }

    public class WebViewClient
    {
        public virtual void OnPageFinished(WebView view, string url)
        {
        }
    }

    public class WebView
    {
        // a page load keeps no connection open to the app's server, which stops and starts again on its port
        private static readonly HttpClient Http = new HttpClient { DefaultRequestHeaders = { ConnectionClose = true } };
        private WebViewClient _client;

        public WebView(Context context)
        {
            Created?.Invoke(this);
        }

        internal static event Action<WebView> Created;

        internal static event Action<string> ScriptEvaluated;

        // url, then status code and title, or the error
        internal static event Action<string, string> PageLoaded;

        internal Dictionary<string, Java.Lang.Object> JavascriptInterfaces { get; } = new Dictionary<string, Java.Lang.Object>();

        public WebSettings Settings { get; } = new WebSettings();

        public bool HorizontalScrollBarEnabled { get; set; } = true;

        public bool VerticalScrollBarEnabled { get; set; } = true;

        public bool NestedScrollingEnabled { get; set; } = true;

        public OverScrollMode OverScrollMode { get; set; }

        public void SetWebViewClient(WebViewClient client) => _client = client;

        public void AddJavascriptInterface(Java.Lang.Object obj, string interfaceName) => JavascriptInterfaces[interfaceName] = obj;

        public void LoadUrl(string url)
        {
            if (Looper.MyLooper() != Looper.MainLooper)
                throw new InvalidOperationException("A WebView method was called on a thread other than the main thread.");

            Task.Run(async () =>
            {
                string result;
                try
                {
                    using var response = await Http.GetAsync(url);
                    var title = Regex.Match(await response.Content.ReadAsStringAsync(), "<title>(.*?)</title>").Groups[1].Value;
                    result = $"{(int)response.StatusCode} \"{title}\"";
                }
                catch (Exception e)
                {
                    result = "failed: " + e.Message;
                }

                PageLoaded?.Invoke(url, result);
                new Handler(Looper.MainLooper).Post(() => _client?.OnPageFinished(this, url));
            });
        }

        public void EvaluateJavascript(string script, IValueCallback resultCallback)
        {
            // Any thread may call this, and the callback runs on a pool thread; Android wants the
            // main thread for both.
            ScriptEvaluated?.Invoke(script);
            Task.Run(() => resultCallback?.OnReceiveValue(null));
        }
    }
}
