/*
 * Runs camera and gallery capture for the bridge: each entry point asks for the needed
 * permissions, then GetMediaAsync runs the picker and reports the result or an error code. Picked
 * or captured media is written into the app cache directory, either re-encoded as JPEG or copied
 * as is. It can also be saved to the camera roll. The reply's FileRef is the cache-relative file
 * name. MediaDeleteCached later resolves that same name against the cache directory and deletes it
 * only if it stays inside that directory.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using RalvoTo.Xwc.Core.Infrastructure.Bridge;
using RalvoTo.Xwc.Core.Infrastructure.ServiceInterface;
using RalvoTo.Xwc.Core.Models.BridgeModules.Media;
using RalvoTo.Xwc.Core.Models.Internals;
using Swan.Logging;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace RalvoTo.Xwc.Core.BridgeModules
{
    public class ModMedia
    {
        private const string LogSource = "ModMedia";

        [BridgeMethod(BridgeMethodType.AsyncTask)]
        public async Task MediaCapturePhoto(MediaOptions options, InvocationContext context)
        {
            var hasPermission = await ModPermissions.RequirePermission<Permissions.Camera>(context);
            // `??` binds tighter than `?:`, so null options or a null SaveToCameraRoll choose
            // CameraRollSaveType.None.
            await GetMediaAsync(context, hasPermission, "capture photo", () => MediaPicker.CapturePhotoAsync(),
                true,
                options?.SaveToCameraRoll ?? false ? CameraRollSaveType.Photo : CameraRollSaveType.None);
        }

        [BridgeMethod(BridgeMethodType.AsyncTask)]
        public async Task MediaCaptureVideo(MediaOptions options, InvocationContext context)
        {
            // Because of `&&`, the microphone permission is requested only after the camera
            // permission is granted.
            var hasPermission = await ModPermissions.RequirePermission<Permissions.Camera>(context) &&
                                await ModPermissions.RequirePermission<Permissions.Microphone>(context);
            await GetMediaAsync(context, hasPermission, "capture video", () => MediaPicker.CaptureVideoAsync(), false,
                options?.SaveToCameraRoll ?? false ? CameraRollSaveType.Video : CameraRollSaveType.None);
        }

        public BridgeVoidResponse MediaDeleteCached(MediaInfo media)
        {
            var cacheDir = Path.GetFullPath(FileSystem.CacheDirectory);
            // Path.Combine returns FileRef unchanged when it is rooted, and GetFullPath resolves
            // "..", so both absolute and relative escapes are caught by the prefix check below.
            var file = Path.GetFullPath(Path.Combine(cacheDir, media.FileRef));
            // The trailing separator stops a sibling folder from passing the check; with cache
            // "/c", the file "/c2/x" does not start with "/c/".
            var cachePrefix = cacheDir.EndsWith(Path.DirectorySeparatorChar.ToString())
                ? cacheDir
                : cacheDir + Path.DirectorySeparatorChar;
            if (!file.StartsWith(cachePrefix, StringComparison.Ordinal))
            {
                // Refused and missing files both return Ack, so the caller cannot tell them apart
                // from a real deletion.
                Logger.Warn($@"refusing to delete outside of cache: {media.FileRef}", LogSource);
                return BridgeVoidResponse.Ack();
            }

            if (File.Exists(file))
                File.Delete(file);
            return BridgeVoidResponse.Ack();
        }

        [BridgeMethod(BridgeMethodType.AsyncTask)]
        public async Task MediaPickPhoto(InvocationContext context)
        {
            var hasPermission = await ModPermissions.RequirePermission<Permissions.Photos>(context);
            await GetMediaAsync(context, hasPermission, "pick photo", () => MediaPicker.PickPhotoAsync(), true,
                CameraRollSaveType.None);
        }

        [BridgeMethod(BridgeMethodType.AsyncTask)]
        public async Task MediaPickVideo(InvocationContext context)
        {
            var hasPermission = await ModPermissions.RequirePermission<Permissions.Photos>(context);
            await GetMediaAsync(context, hasPermission, "pick video", () => MediaPicker.PickVideoAsync(), false,
                CameraRollSaveType.None);
        }

        private async Task GetMediaAsync(InvocationContext context, bool hasPermission, string actionTitle,
            Func<Task<FileResult>> action, bool compressImage, CameraRollSaveType saveType)
        {
            if (!hasPermission)
            {
                Logger.Warn($@"missing permissions to {actionTitle}", LogSource);
                context.SendError(BridgeStatusCode.MissingNativePermission);
                return;
            }

            var mediaFileName = string.Empty;
            FileResult media;
            try
            {
                // A null result means the user dismissed the picker; that case is handled after
                // the try block.
                media = await action();
                if (media != null)
                    mediaFileName = await CopyOrCompressMedia(media, compressImage, saveType);
            }
            catch (Exception e)
            {
                // With a debugger attached on a device or emulator without this feature, the call
                // replies with a random GUID FileRef that has no file behind it.
                if (e is FeatureNotSupportedException && Debugger.IsAttached)
                {
                    context.SendOk(new MediaInfo { FileRef = Guid.NewGuid().ToString() });
                    return;
                }

                context.SendError(BridgeStatusCode.FeatureUnavailable);
                return;
            }

            if (media == null)
            {
                context.SendError(BridgeStatusCode.OperationCancelledByUser);
                return;
            }

            Logger.Info($@"media taken as {media.FileName} in {FileSystem.CacheDirectory}", LogSource);
            context.SendOk(new MediaInfo
            {
                FileRef = mediaFileName
            });
        }

        private static async Task<string> CopyOrCompressMedia(FileBase media, bool compressImage,
            CameraRollSaveType saveType)
        {
            // The service is fetched only when a save is requested, so saveService is null exactly
            // when saveType is None.
            var saveService = saveType != CameraRollSaveType.None ? DependencyService.Get<ICameraRollService>() : null;

            if (compressImage)
            {
                var converter = DependencyService.Get<IImageConverter>();
                var imageBytes = await converter.ImageToJpgBytes(media, new ImageOptions());
                // Only ".png" is renamed after lowercasing: "IMG_1.PNG" becomes "img_1.jpg", but
                // "A.HEIC" becomes "a.heic" even though its content is JPEG.
                var filename = media.FileName.ToLower().Replace(".png", ".jpg");

                await using var fileStream = File.Create(Path.Combine(FileSystem.CacheDirectory, filename));
                fileStream.Write(imageBytes);
                fileStream.Close();

                if (saveType == CameraRollSaveType.Photo)
                    await saveService.SaveImageFromByte(imageBytes);
                // The returned name is relative to the cache directory and becomes the FileRef
                // that MediaDeleteCached resolves.
                return filename;
            }

            var destPath = Path.Combine(FileSystem.CacheDirectory, media.FileName);
            await using var readStream = await media.OpenReadAsync();
            await using var writeStream = File.Create(destPath);

            await readStream.CopyToAsync(writeStream);
            // The file is closed before the switch, so SaveVideoFromUrl reads a complete file at
            // destPath.
            writeStream.Close();
            switch (saveType)
            {
                case CameraRollSaveType.Photo:
                {
                    // The first copy left the read stream at its end, so it is rewound before
                    // being read again into memory.
                    readStream.Seek(0, SeekOrigin.Begin);
                    using var memoryStream = new MemoryStream();
                    await readStream.CopyToAsync(memoryStream);
                    await saveService.SaveImageFromByte(memoryStream.ToArray());
                    break;
                }
                case CameraRollSaveType.Video:
                    await saveService.SaveVideoFromUrl(destPath);
                    break;
            }

            return media.FileName;
        }
    }
}
