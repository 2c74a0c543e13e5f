/*
 * Platform progress overlay: show it with or without a status, dismiss it, or show success, info,
 * error and toast messages.
 */
namespace RalvoTo.Xwc.Core.Infrastructure.ServiceInterface
{
    public interface IProgressHudService
    {
        void Dismiss();

        void Show();

        void Show(string status);

        void ShowErrorWithStatus(string error);

        void ShowInfoWithStatus(string info);

        void ShowSuccessWithStatus(string status);

        void ShowToast(string text);
    }
}
