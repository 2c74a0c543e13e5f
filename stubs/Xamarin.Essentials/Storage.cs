// Stand-in for Xamarin.Essentials: the app's folders (the cache is $TMPDIR and the app data the local
// application data folder, as Xamarin sets them on Android), Preferences and SecureStorage kept in files
// there, and the media picker, which returns the file the device (stubs/AndroidHost) was told the user
// picks, else null (cancelled).
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Android.Util;

namespace Xamarin.Essentials
{
    public static class FileSystem
    {
        public static string CacheDirectory => Path.GetTempPath().TrimEnd(Path.DirectorySeparatorChar);

        internal static string AppDataDirectory => System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData);
    }

    public static class Preferences
    {
        private static readonly StoreFile Store = new StoreFile("preferences.json");

        public static string Get(string key, string defaultValue) => Store.Get(key) ?? defaultValue;

        public static void Set(string key, string value) => Store.Set(key, value);
    }

    public static class SecureStorage
    {
        /// <summary>
        /// Values are written as plain JSON text, while Xamarin.Essentials encrypts them with a key
        /// held in the Android keystore.
        /// </summary>
        private static readonly StoreFile Store = new StoreFile("secure_storage.json");

        public static Task<string> GetAsync(string key) => Task.FromResult(Store.Get(key));

        public static Task SetAsync(string key, string value)
        {
            Store.Set(key, value);
            return Task.CompletedTask;
        }

        public static bool Remove(string key) => Store.Set(key, null);
    }

    internal sealed class StoreFile
    {
        private readonly string _name;

        public StoreFile(string name)
        {
            _name = name;
        }

        private string FilePath => Path.Combine(FileSystem.AppDataDirectory, _name);

        public string Get(string key)
        {
            lock (this)
                return Read().TryGetValue(key, out var value) ? value : null;
        }

        // returns whether the key was there before
        public bool Set(string key, string value)
        {
            lock (this)
            {
                var values = Read();
                var existed = values.Remove(key);
                if (value != null)
                    values[key] = value;
                File.WriteAllText(FilePath, JsonSerializer.Serialize(values));
                return existed;
            }
        }

        private Dictionary<string, string> Read() => File.Exists(FilePath)
            ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(FilePath))
            : new Dictionary<string, string>();
    }

    public class FileBase
    {
        internal FileBase(string fullPath)
        {
            FullPath = fullPath;
        }

        public string FileName => Path.GetFileName(FullPath);

        internal string FullPath { get; }

        public Task<Stream> OpenReadAsync() => Task.FromResult<Stream>(File.OpenRead(FullPath));
    }

    public class FileResult : FileBase
    {
        internal FileResult(string fullPath)
            : base(fullPath)
        {
        }
    }

    public static class MediaPicker
    {
        private static string _nextPick;

        // the file the user picks or takes next
        internal static string NextPick
        {
            set => _nextPick = value;
        }

        public static Task<FileResult> PickPhotoAsync() => Pick("pick photo");

        public static Task<FileResult> PickVideoAsync() => Pick("pick video");

        public static Task<FileResult> CapturePhotoAsync() => Pick("capture photo");

        public static Task<FileResult> CaptureVideoAsync() => Pick("capture video");

        private static Task<FileResult> Pick(string action)
        {
            var file = Interlocked.Exchange(ref _nextPick, null);
            Log.Info(nameof(MediaPicker), $"{action}: {file ?? "cancelled"}");
            return Task.FromResult(file == null ? null : new FileResult(file));
        }
    }
}
