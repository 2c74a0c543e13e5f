/*
 * Saves media to the device's public Pictures and Movies folders, creating a folder when it is
 * missing. Images are written from bytes under a timestamped name, and videos are copied from a
 * local path under their own file name.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using RalvoTo.Xwc.Core.Infrastructure.ServiceInterface;
using Xamarin.Forms;
using XwcPlugin.Services;

[assembly: Dependency(typeof(CameraRollService))]

namespace XwcPlugin.Services
{
    public class CameraRollService : ICameraRollService
    {
        public async Task<bool> SaveImageFromByte(byte[] bytes)
        {
            // The name uses local time down to milliseconds, so two saves within the same
            // millisecond write the same file.
            var path = Path.Combine(PublicDirectory(Android.OS.Environment.DirectoryPictures), $"IMG_{DateTime.Now:yyyyMMdd_HHmmssfff}.jpg");
            await File.WriteAllBytesAsync(path, bytes);
            return true;
        }

        public Task<bool> SaveVideoFromUrl(string url)
        {
            File.Copy(url, Path.Combine(PublicDirectory(Android.OS.Environment.DirectoryMovies), Path.GetFileName(url)), true);
            return Task.FromResult(true);
        }

        private static string PublicDirectory(string type)
        {
            var directory = Android.OS.Environment.GetExternalStoragePublicDirectory(type).AbsolutePath;
            Directory.CreateDirectory(directory);
            return directory;
        }
    }
}
