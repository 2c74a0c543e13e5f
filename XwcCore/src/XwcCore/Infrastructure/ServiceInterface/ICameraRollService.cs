/*
 * Platform hooks for saving image bytes or a video URL to the camera roll.
 */
using System.Threading.Tasks;

namespace RalvoTo.Xwc.Core.Infrastructure.ServiceInterface
{
    public interface ICameraRollService
    {
        Task<bool> SaveImageFromByte(byte[] bytes);

        Task<bool> SaveVideoFromUrl(string url);
    }
}
