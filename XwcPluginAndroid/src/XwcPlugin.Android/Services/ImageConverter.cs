/*
 * Re-encodes an image file as JPEG bytes: it loads the file into an Android bitmap through the
 * Xamarin.Forms stream image handler, then compresses the bitmap into memory.
 */
using System.IO;
using System.Threading.Tasks;
using Android.Graphics;
using RalvoTo.Xwc.Core.Infrastructure.ServiceInterface;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;

[assembly: Xamarin.Forms.Dependency(typeof(XwcPlugin.Services.ImageConverter))]

namespace XwcPlugin.Services
{
    public class ImageConverter : IImageConverter
    {
        public async Task<byte[]> ImageToJpgBytes(FileBase source, ImageOptions options)
        {
            var handler = new StreamImagesourceHandler();
            // The stream factory blocks on OpenReadAsync, and the current activity serves as the
            // Android context for decoding.
            using var bitmap = await handler.LoadImageAsync(ImageSource.FromStream(() => source.OpenReadAsync().Result), Platform.CurrentActivity);
            await using var outputStream = new MemoryStream();
            // Quality is a fraction scaled to Android's 0 to 100 range with truncation: 0.5 gives
            // 50, and 0.759 gives 75.9, which becomes 75.
            await bitmap.CompressAsync(Bitmap.CompressFormat.Jpeg, (int)(options.Quality * 100), outputStream);
            return outputStream.ToArray();
        }
    }
}
