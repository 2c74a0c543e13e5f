/*
 * Connects a WebView's JavaScript with the hybrid view. Page calls to bridgeInvoke are forwarded
 * to the renderer's HybridWebView, and AppBridgeExecuteJs runs a script in the WebView and hands
 * back its result as a Task. Both paths reach the renderer through a weak reference, so once the
 * renderer is collected, page calls are dropped and script runs complete with null.
 * JavascriptResult is the Android callback that completes the pending task.
 */
using System;
using System.Threading.Tasks;
using RalvoTo.Xwc.Core;
using RalvoTo.Xwc.Core.Infrastructure;
using Android.Webkit;
using Java.Interop;
using Newtonsoft.Json;
using Xamarin.Essentials;

namespace XwcPlugin.Infrastructure
{
    public class JavaScriptBridge : Java.Lang.Object
    {
        /// <summary>
        /// Weak, so the bridge object registered with the Java side does not keep the renderer
        /// alive.
        /// </summary>
        readonly WeakReference<HybridWebViewRenderer> _hybridWebViewRenderer;

        public JavaScriptBridge(HybridWebViewRenderer hybridRenderer)
        {
            _hybridWebViewRenderer = new WeakReference<HybridWebViewRenderer>(hybridRenderer);
        }

        [JavascriptInterface]
        [Export("bridgeInvoke")]
        public void bridgeInvoke(string id, string fn, string data)
        {
            // Android calls JavascriptInterface methods off the UI thread. This only forwards the
            // three strings, and drops the call if the renderer is gone or its element is not a
            // HybridWebView.
            if (_hybridWebViewRenderer.TryGetTarget(out var hybridRenderer))
            {
                (hybridRenderer.Element as HybridWebView)?.MethodCalled(id, fn, data);
            }
        }

        public Task<string> AppBridgeExecuteJs(string callText, bool log)
        {
            var promise = new TaskCompletionSource<string>();

            if (_hybridWebViewRenderer.TryGetTarget(out var hybridRenderer))
            {
                // EvaluateJavascript must be called on the UI thread, so the call is posted there
                // and the task completes later from the callback.
                MainThread.BeginInvokeOnMainThread(() =>
                {
                    hybridRenderer.Control.EvaluateJavascript(callText, new JavascriptResult(promise));
                });
            }
            else
            {
                promise.SetResult(null); // no web view left to run the script
            }

            return promise.Task;
        }

        public class JavascriptResult : Java.Lang.Object, IValueCallback
        {
            readonly TaskCompletionSource<string> _promise;

            public JavascriptResult(TaskCompletionSource<string> promise)
            {
                _promise = promise;
            }

            public void OnReceiveValue(Java.Lang.Object result)
            {
                // Android hands back the script's value JSON-encoded, so a string result keeps its
                // quotes. A null result stays null, and any non-string object is serialized to
                // JSON.
                _promise.SetResult(result == null ? null : result is Java.Lang.String jlsResult ? jlsResult.ToString() : JsonConvert.SerializeObject(result));
            }
        }
    }
}
