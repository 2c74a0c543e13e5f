// Stand-in for Mono.Android (Android.Util, Android.Runtime): the log, written where the device
// (stubs/AndroidHost) shows it, else to stderr; the resource id manager.
using System;

namespace Android.Util
{
    public static class Log
    {
        internal static Action<string, string> Writer { get; set; } = (tag, message) => Console.Error.WriteLine($"{tag}: {message}");

        public static int Info(string tag, string msg)
        {
            Writer(tag, msg);
            return 0;
        }
    }
}

namespace Android.Runtime
{
    public static class ResourceIdManager
    {
        // The ids in the app's Resource.Designer.cs files are final: there are no library ids to remap here.
        public static void UpdateIdValues()
        {
        }
    }
}
