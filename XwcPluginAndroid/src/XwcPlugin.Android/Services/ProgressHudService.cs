/*
 * Shows and hides AndHUD progress, status and toast overlays against the application context of
 * the current activity. Each method wraps its call in a catch-all, so any failure is silently
 * ignored and never reaches the caller, including a missing current activity.
 */
using Android.Content;
using AndroidHUD;
using RalvoTo.Xwc.Core.Infrastructure.ServiceInterface;
using Xamarin.Essentials;

[assembly: Xamarin.Forms.Dependency(typeof(XwcPlugin.Services.ProgressHudService))]

namespace XwcPlugin.Services
{
    public class ProgressHudService : IProgressHudService
    {
        /// <summary>
        /// Resolved on every call rather than cached, so it follows whichever activity is current.
        /// It is read inside each try block, so a null activity is swallowed as well.
        /// </summary>
        Context AppCtx => Platform.CurrentActivity.ApplicationContext;
       
        public void Show()
        {
            try
            {
                AndHUD.Shared.Show(AppCtx);
            }
            catch
            {
            }
        }
        public void Show(string status)
        {
            try
            {
                AndHUD.Shared.Show(AppCtx, status);
            }
            catch
            {
            }
        }
        public void ShowSuccessWithStatus(string status)
        {
            try
            {
                AndHUD.Shared.ShowSuccess(AppCtx, status);
            }
            catch
            {
            }
        }
        public void ShowErrorWithStatus(string error)
        {
            try
            {
                AndHUD.Shared.ShowError(AppCtx, error);
            }
            catch
            {
            }
        }
        public void ShowInfoWithStatus(string info)
        {
            try
            {
                AndHUD.Shared.ShowSuccess(AppCtx, info);
            }
            catch
            {
            }
        }
        public void ShowToast(string text)
        {
            try
            {
                AndHUD.Shared.ShowToast(AppCtx, text, MaskType.Black, null, true);
            }
            catch
            {
            }
        }
        public void Dismiss()
        {
            try
            {
                AndHUD.Shared.Dismiss(AppCtx);
            }
            catch
            {
            }
        }
    }
}
