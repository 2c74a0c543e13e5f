// Stand-in for Mono.Android (Android.App, Android.Content): an activity whose lifecycle the device
// (stubs/AndroidHost) drives, and a package manager reading the app's AndroidManifest.xml.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using Android.Content.PM;
using Android.OS;
using Android.Views;

namespace Android.App
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ActivityAttribute : Attribute
    {
        public string Label { get; set; }

        public bool MainLauncher { get; set; }
    }

    public class Activity : Android.Content.Context
    {
        public Window Window { get; } = new Window();

        protected virtual void OnCreate(Bundle savedInstanceState)
        {
        }

        protected virtual void OnPause()
        {
        }

        protected virtual void OnResume()
        {
        }

        // what Android calls on the main thread
        internal void PerformCreate(Bundle savedInstanceState) => OnCreate(savedInstanceState);

        internal void PerformPause() => OnPause();

        internal void PerformResume() => OnResume();
    }
}

namespace Android.Content
{
    public class Context
    {
        private PackageManager _packageManager;

        /// <summary>
        /// This stub returns the same context, while Android returns the one application-wide
        /// context, which is not the activity.
        /// </summary>
        public Context ApplicationContext => this;

        // the app's package is the folder of the assembly that holds this context
        public PackageManager PackageManager => _packageManager ??= new PackageManager(GetType().Assembly);

        public string PackageName => (string)PackageManager.Manifest.Root.Attribute("package");
    }
}

namespace Android.Content.PM
{
    [Flags]
    public enum PackageInfoFlags
    {
        MetaData = 128
    }

    public class ApplicationInfo
    {
        public Bundle MetaData { get; internal set; }
    }

    public class PackageManager
    {
        private static readonly XNamespace AndroidNs = "http://schemas.android.com/apk/res/android";

        internal PackageManager(Assembly package)
        {
            Manifest = XDocument.Load(Path.Combine(Path.GetDirectoryName(package.Location), "AndroidManifest.xml"));
        }

        internal XDocument Manifest { get; }

        /// <summary>
        /// packageName is ignored and the app's own manifest is read, while Android looks the
        /// package up and throws NameNotFoundException for one that is not installed.
        /// </summary>
        public ApplicationInfo GetApplicationInfo(string packageName, PackageInfoFlags flags)
        {
            var info = new ApplicationInfo();
            if (!flags.HasFlag(PackageInfoFlags.MetaData))
                return info;

            info.MetaData = new Bundle();
            foreach (var item in Manifest.Root.Element("application")?.Elements("meta-data") ?? Enumerable.Empty<XElement>())
                info.MetaData.PutString((string)item.Attribute(AndroidNs + "name"), (string)item.Attribute(AndroidNs + "value"));
            return info;
        }
    }
}
