// Stand-in for Mono.Android (Android.Views): the activity's window and its flags; a change of flags is logged.
using System;
using Android.Util;

namespace Android.Views
{
    [Flags]
    public enum WindowManagerFlags
    {
        KeepScreenOn = 128
    }

    public enum OverScrollMode
    {
        Always = 0,
        Never = 2
    }

    public class Window
    {
        private WindowManagerFlags _flags;

        public void AddFlags(WindowManagerFlags flags) => SetFlags(_flags | flags);

        public void ClearFlags(WindowManagerFlags flags) => SetFlags(_flags & ~flags);

        private void SetFlags(WindowManagerFlags flags)
        {
            _flags = flags;
            Log.Info("Window", $"flags: {flags}");
        }
    }
}
