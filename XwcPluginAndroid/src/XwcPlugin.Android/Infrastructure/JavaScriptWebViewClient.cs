/*
 * After every page load finishes, tells the page's AppBridge object, if one exists, that the
 * Android binding is ready and passes it the port from XwcContext. The script's result is
 * discarded.
 */
using Android.Graphics;
using Android.Webkit;
using Android.Views;

namespace XwcPlugin.Infrastructure
{
    public class JavaScriptWebViewClient : WebViewClient
    {
        public override void OnPageFinished(WebView view, string url)
        {
            if (view != null)
            {
                view.EvaluateJavascript($"if (window.AppBridge) window.AppBridge.msgToMobileInit('android:binding', {RalvoTo.Xwc.Core.XwcContext.Port})", null);
            }
        }
    }
}
