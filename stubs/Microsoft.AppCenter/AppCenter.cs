// Stand-in for Microsoft.AppCenter (with Crashes and Analytics): no service is reached; what would be sent
// is logged.
using System;
using System.Linq;
using Android.Util;

namespace Microsoft.AppCenter
{
    public static class AppCenter
    {
        /// <summary>
        /// The app secret goes unused here.
        /// </summary>
        public static void Start(string appSecret, params Type[] services) =>
            Log.Info(nameof(AppCenter), "start " + string.Join(", ", services.Select(s => s.Name)));
    }
}

namespace Microsoft.AppCenter.Crashes
{
    public static class Crashes
    {
    }
}

namespace Microsoft.AppCenter.Analytics
{
    public static class Analytics
    {
        public static void TrackEvent(string name) => Log.Info(nameof(AppCenter), "event: " + name);
    }
}
