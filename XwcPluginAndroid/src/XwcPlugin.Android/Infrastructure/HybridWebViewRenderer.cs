/*
 * Renders a HybridWebView on Android with a native WebView. When a HybridWebView becomes the
 * element, the renderer enables JavaScript, sets a JavaScriptWebViewClient and exposes a
 * JavaScriptBridge to page scripts as "jsBridge". It then fills the view's callbacks so shared
 * code can run scripts, load URLs and switch scrolling on the native control. Any other WebView
 * element gets only the base renderer's behavior.
 */
using Android.Content;
using Android.Views;
using RalvoTo.Xwc.Core.Infrastructure;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;
using XwcPlugin.Infrastructure;

[assembly: ExportRenderer(typeof(HybridWebView), typeof(HybridWebViewRenderer))]

namespace XwcPlugin.Infrastructure
{
    public class HybridWebViewRenderer : WebViewRenderer
    {
        public HybridWebViewRenderer(Context context)
            : base(context)
        {
        }

        protected override void OnElementChanged(ElementChangedEventArgs<WebView> e)
        {
            base.OnElementChanged(e);

            if (e.NewElement is not HybridWebView hybridWebView)
                return;

            var bridge = new JavaScriptBridge(this);
            Control.Settings.JavaScriptEnabled = true;
            Control.SetWebViewClient(new JavaScriptWebViewClient());
            Control.AddJavascriptInterface(bridge, "jsBridge");

            hybridWebView.JsExecCallback = bridge.AppBridgeExecuteJs;
            hybridWebView.Load = url => Control.LoadUrl(url);
            // Bounces map to over-scroll: enabled gives Always and disabled gives Never.
            hybridWebView.SetBouncesEnabled = enabled => Control.OverScrollMode = enabled ? OverScrollMode.Always : OverScrollMode.Never;
            hybridWebView.SetHorizontalScrollBarEnabled = enabled => Control.HorizontalScrollBarEnabled = enabled;
            hybridWebView.SetVerticalScrollBarEnabled = enabled => Control.VerticalScrollBarEnabled = enabled;
            hybridWebView.SetScrollEnabled = enabled => Control.NestedScrollingEnabled = enabled;
        }
    }
}
