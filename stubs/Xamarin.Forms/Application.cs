// Stand-in for Xamarin.Forms: the application with its lifecycle, which the Android activity
// (FormsAppCompatActivity) drives, and its Android platform configuration.
using Xamarin.Forms.PlatformConfiguration.AndroidSpecific;

namespace Xamarin.Forms
{
    public interface IConfigPlatform
    {
    }

    public interface IPlatformElementConfiguration<out TPlatform, out TElement>
        where TPlatform : IConfigPlatform
    {
        TElement Element { get; }
    }

    public class Application : BindableObject
    {
        public Application()
        {
            Current = this;
        }

        public static Application Current { get; set; }

        public Page MainPage { get; set; }

        internal WindowSoftInputModeAdjust WindowSoftInputModeAdjust { get; set; }

        public IPlatformElementConfiguration<T, Application> On<T>()
            where T : IConfigPlatform => new PlatformConfiguration<T>(this);

        protected virtual void OnStart()
        {
        }

        protected virtual void OnSleep()
        {
        }

        protected virtual void OnResume()
        {
        }

        internal void SendStart() => OnStart();

        internal void SendSleep() => OnSleep();

        internal void SendResume() => OnResume();

        private sealed class PlatformConfiguration<T> : IPlatformElementConfiguration<T, Application>
            where T : IConfigPlatform
        {
            public PlatformConfiguration(Application element)
            {
                Element = element;
            }

            public Application Element { get; }
        }
    }
}

namespace Xamarin.Forms.PlatformConfiguration
{
    public sealed class Android : IConfigPlatform
    {
    }
}

namespace Xamarin.Forms.PlatformConfiguration.AndroidSpecific
{
    public enum WindowSoftInputModeAdjust
    {
        Pan,
        Resize
    }

    public static class ApplicationConfiguration
    {
        public static IPlatformElementConfiguration<Android, Xamarin.Forms.Application> UseWindowSoftInputModeAdjust(
            this IPlatformElementConfiguration<Android, Xamarin.Forms.Application> config, WindowSoftInputModeAdjust value)
        {
            // This stub only stores the value, and nothing here applies it; in real Xamarin.Forms
            // it is kept as a bindable property that the Android activity applies to the window's
            // soft input mode.
            config.Element.WindowSoftInputModeAdjust = value;
            return config;
        }
    }
}
