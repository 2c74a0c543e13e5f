/*
 * Lets the core library allow or prevent screen sleep by toggling the KeepScreenOn flag on the
 * current activity's window.
 */
using Xamarin.Essentials;
using RalvoTo.Xwc.Core.Infrastructure.ServiceInterface;
using Xamarin.Forms;

[assembly: Xamarin.Forms.Dependency(typeof(XwcPlugin.Services.SleepModeHandler))]

namespace XwcPlugin.Services
{
    public class SleepModeHandler : ISleepModeHandler
    {
        /// <summary>
        /// The meaning is inverted relative to the flag: true clears KeepScreenOn so the device may
        /// sleep, and false sets it. The change is posted to the main thread and affects only the
        /// activity that is current when it runs.
        /// </summary>
        public void SetSleepModeEnabled(bool enabled)
        {
            Device.BeginInvokeOnMainThread(() =>
            {
                var activity = Platform.CurrentActivity;
                if (enabled)
                {
                    activity.Window?.ClearFlags(Android.Views.WindowManagerFlags.KeepScreenOn);
                }
                else
                {
                    activity.Window?.AddFlags(Android.Views.WindowManagerFlags.KeepScreenOn);
                }
            });
        }
    }
}
