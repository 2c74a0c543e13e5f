// Stand-in for Xamarin.Forms.Platform.Android: Forms.Init, the activity that renders the app's MainPage
// through the renderers named by [assembly: ExportRenderer] and forwards its lifecycle to the app, the web
// view renderer and the stream image handler.
using System;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Android.App;
using Android.Content;
using Android.Graphics;
using Android.OS;
using AWebView = Android.Webkit.WebView;

namespace Xamarin.Forms
{
    public static class Forms
    {
        public static void Init(Context activity, Bundle bundle)
        {
            // Only the platform name is set; the real Init also sets up the Android platform
            // services and renderers.
            Device.RuntimePlatform = "Android";
        }
    }

    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
    public sealed class ExportRendererAttribute : Attribute
    {
        public ExportRendererAttribute(Type handler, Type target)
        {
            Handler = handler;
            Target = target;
        }

        internal Type Handler { get; }

        internal Type Target { get; }
    }
}

namespace Xamarin.Forms.Platform.Android
{
    public class FormsAppCompatActivity : Activity
    {
        private Application _application;
        private bool _paused;

        public void LoadApplication(Application application)
        {
            _application = application;
            Render(application.MainPage);
            application.SendStart();
        }

        protected override void OnPause()
        {
            base.OnPause();
            _paused = true;
            _application?.SendSleep();
        }

        protected override void OnResume()
        {
            base.OnResume();
            if (!_paused)
                return;

            _paused = false;
            _application?.SendResume();
        }

        /// <summary>
        /// The real activity finds a renderer for any element and shows its native view; this one
        /// only handles a ContentPage holding a WebView, casts every export to WebViewRenderer and
        /// never puts the control on screen.
        /// </summary>
        private void Render(BindableObject element)
        {
            if (element is ContentPage page)
            {
                Render(page.Content);
                return;
            }

            var exports = AppDomain.CurrentDomain.GetAssemblies()
                .SelectMany(a => a.GetCustomAttributes<ExportRendererAttribute>()).ToList();
            for (var type = element?.GetType(); type != null; type = type.BaseType)
            {
                var export = exports.FirstOrDefault(e => e.Handler == type);
                if (export == null)
                    continue;

                ((WebViewRenderer)Activator.CreateInstance(export.Target, this)).SetElement((WebView)element);
                return;
            }
        }
    }

    public class ElementChangedEventArgs<TElement> : EventArgs
    {
        public ElementChangedEventArgs(TElement newElement)
        {
            NewElement = newElement;
        }

        public TElement NewElement { get; }
    }

    public class WebViewRenderer
    {
        public WebViewRenderer(Context context)
        {
            Context = context;
        }

        public WebView Element { get; private set; }

        public AWebView Control { get; private set; }

        protected Context Context { get; }

        internal void SetElement(WebView element)
        {
            Element = element;
            OnElementChanged(new ElementChangedEventArgs<WebView>(element));
        }

        protected virtual void OnElementChanged(ElementChangedEventArgs<WebView> e)
        {
            if (e.NewElement != null && Control == null)
                Control = new AWebView(Context);
        }
    }

    public sealed class StreamImagesourceHandler
    {
        public async Task<Bitmap> LoadImageAsync(ImageSource imagesource, Context context, CancellationToken cancelationToken = default)
        {
            await using var stream = ((StreamImageSource)imagesource).Stream();
            return await BitmapFactory.DecodeStreamAsync(stream);
        }
    }
}
