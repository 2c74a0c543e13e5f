/*
 * Converts a Xamarin.Essentials FileBase to JPEG bytes using the given ImageOptions.
 */
using System.Threading.Tasks;
using Xamarin.Essentials;

namespace RalvoTo.Xwc.Core.Infrastructure.ServiceInterface
{
    public interface IImageConverter
    {
        Task<byte[]> ImageToJpgBytes(FileBase media, ImageOptions options);
    }
}
