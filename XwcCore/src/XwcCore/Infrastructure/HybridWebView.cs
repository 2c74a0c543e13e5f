/*
 * A Xamarin.Forms WebView that holds a two-way bindable Uri, settable delegate hooks for loading
 * and scroll settings, a JavaScript execution callback and a last known web server state, and
 * passes incoming bridge calls to its own BridgeInvocationHelper.
 */
using System;
using System.Threading.Tasks;
using EmbedIO;
using RalvoTo.Xwc.Core.Infrastructure.Bridge;
using Xamarin.Forms;

#pragma warning disable SA1516

namespace RalvoTo.Xwc.Core.Infrastructure
{
    public class HybridWebView : WebView
    {
        /// <summary>
        /// Two-way by default, so a value written through the Uri setter also flows back to the
        /// bound source.
        /// </summary>
        public static readonly BindableProperty UriProperty = BindableProperty.Create(
            propertyName: "Uri",
            returnType: typeof(string),
            declaringType: typeof(HybridWebView),
            defaultValue: default(string),
            defaultBindingMode: BindingMode.TwoWay);

        public HybridWebView()
        {
            BridgeInvocationHelper = new BridgeInvocationHelper();
        }

        public BridgeInvocationHelper BridgeInvocationHelper { get; }

        public Func<string, bool, Task<string>> JsExecCallback { get; set; }

        /// <summary>
        /// Every hook here starts null except SetContentInsetAdjustmentBehavior, which defaults to
        /// a no-op, so invoking an unset one throws NullReferenceException.
        /// </summary>
        public Action<string> Load { get; set; }
        public Action<bool> SetBouncesEnabled { get; set; }

        public Action<WebViewContentInsetAdjustmentBehavior> SetContentInsetAdjustmentBehavior { get; set; } =
            behavior => { };

        public Action<bool> SetHorizontalScrollBarEnabled { get; set; }
        public Action<bool> SetScrollEnabled { get; set; }
        public Action<bool> SetVerticalScrollBarEnabled { get; set; }

        public string Uri
        {
            get => (string)GetValue(UriProperty);
            set => SetValue(UriProperty, value);
        }

        public WebServerState WebServerKnownState { get; set; }

        /// <summary>
        /// Forwards id, fn and data unchanged to the helper created in the constructor.
        /// </summary>
        public void MethodCalled(string id, string fn, string data)
        {
            BridgeInvocationHelper.ProcessMessage(id, fn, data);
        }
    }
}
