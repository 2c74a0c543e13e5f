// Stand-in for AndHUD: the progress HUD draws nothing; what it shows is logged.
using System;
using Android.Content;
using Android.Util;

namespace AndroidHUD
{
    public enum MaskType
    {
        Black
    }

    public class AndHUD
    {
        public static AndHUD Shared { get; } = new AndHUD();

        /// <summary>
        /// Only the status is logged: nothing is drawn and no spinner appears, unlike AndHUD.
        /// </summary>
        public void Show(Context context, string status = null) => Log.Info(nameof(AndHUD), $"show {status}".TrimEnd());

        public void ShowSuccess(Context context, string status) => Log.Info(nameof(AndHUD), "success " + status);

        public void ShowError(Context context, string status) => Log.Info(nameof(AndHUD), "error " + status);

        /// <summary>
        /// maskType, timeout and centered are ignored here, while AndHUD uses them to dim the
        /// screen, dismiss the toast after the timeout and place it.
        /// </summary>
        public void ShowToast(Context context, string status, MaskType maskType, TimeSpan? timeout, bool centered) =>
            Log.Info(nameof(AndHUD), "toast " + status);

        public void Dismiss(Context context) => Log.Info(nameof(AndHUD), "dismiss");
    }
}
