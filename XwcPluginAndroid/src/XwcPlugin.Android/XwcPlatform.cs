/*
 * Holds the single platform object, which reports the build environment read from the Android
 * manifest meta-data.
 */
using Android.Content.PM;
using RalvoTo.Xwc.Core;
using RalvoTo.Xwc.Core.Misc;

namespace XwcPlugin
{
    public class XwcPlatform : IXwcPlatform
    {
        /// <summary>
        /// Private, so Instance is the only object, and Init fills it in.
        /// </summary>
        XwcPlatform()
        {
        }

        // https://stackoverflow.com/questions/1147664/read-resource-value-in-android-manifest-xml-on-android
        public string BundleEnvironment { get; private set; }
        public KnownEnvironment ParsedEnvironment { get; private set; }

        public static XwcPlatform Instance = new();

        /// <summary>
        /// Reads the XWC-ENVIRONMENT meta-data entry of the given package and stores the raw string
        /// and its parsed KnownEnvironment on the shared instance. A null PackageManager or missing
        /// meta-data leaves the raw value null. Each call overwrites the earlier values and returns
        /// the same instance.
        /// </summary>
        public static IXwcPlatform Init(PackageManager package, string packageName)
        {
            var info = package?.GetApplicationInfo(packageName, PackageInfoFlags.MetaData);
            var bundle = info?.MetaData;
            Instance.BundleEnvironment = bundle?.GetString("XWC-ENVIRONMENT");
            Instance.ParsedEnvironment = Environments.ToKnownEnvironment(Instance.BundleEnvironment, false, true);
            return Instance;
        }
    }
}
