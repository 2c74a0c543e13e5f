// Stand-in for Mono.Android (Android.Graphics): bitmaps decoded and compressed to JPEG with ImageSharp.
using System.IO;
using System.Threading.Tasks;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Formats.Jpeg;

namespace Android.Graphics
{
    public class Bitmap
    {
        private readonly Image _image;

        internal Bitmap(Image image)
        {
            _image = image;
        }

        public enum CompressFormat
        {
            Jpeg
        }

        public async Task<bool> CompressAsync(CompressFormat format, int quality, Stream stream)
        {
            await _image.SaveAsJpegAsync(stream, new JpegEncoder { Quality = quality });
            return true;
        }
    }

    public static class BitmapFactory
    {
        public static async Task<Bitmap> DecodeStreamAsync(Stream stream) => new Bitmap(await Image.LoadAsync(stream));
    }
}
