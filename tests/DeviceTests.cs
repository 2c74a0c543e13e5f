/*
 * Checks the device-facing bridge methods against the shared app: language and biometrics queries;
 * settings, vibration, haptics and browser calls seen in the device log; the document and secure
 * stores; connectivity; permissions; and picking or capturing photos and videos into the cache and
 * camera roll. The device is steered with Execute commands (biometrics, permissions, pick) whose
 * modes persist, so tests that change them set them back in finally. Most refusals arrive as
 * Success true with a negative status and null data, which Reply's record equality compares
 * directly.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using Xunit;

namespace Xwc.Tests
{
    [Collection("app")]
    public class DeviceTests
    {
        private readonly AppFixture _app;

        public DeviceTests(AppFixture app)
        {
            _app = app;
        }

        /// <summary>
        /// The app's cache folder; fileRef values such as frame.jpg and old.jpg name files inside
        /// it.
        /// </summary>
        private string Cache => Path.Combine(_app.Storage, "cache");

        [Fact]
        public void Basics_AnswerAndTheDeviceActs()
        {
            Assert.Equal(CultureInfo.CurrentUICulture.TwoLetterISOLanguageName, _app.Call("AppGetDeviceLanguage").Value.ToString());
            // False while the device's biometrics mode is none, which the secure store test
            // restores when it ends.
            Assert.False(_app.Call("HasBiometricFeature").Value.Value<bool>());

            var mark = _app.Mark();
            foreach (var method in new[] { "AppOpenNativeSettings", "VibrateClick", "VibrateLong", "HapticFeedbackClick", "HapticFeedbackLong" })
                Assert.Equal(new Reply(true, 1, null), _app.Call(method));
            Assert.Equal(new Reply(true, 1, null), _app.Call("AppOpenExternalBrowser", "{\"uri\":\"https://example.com/prices\"}"));

            // Lines are checked for presence only, so their order is not fixed.
            var log = _app.Lines.Skip(mark).ToList();
            Assert.Contains("log: AppInfo: show settings", log);
            Assert.Contains("log: Vibration: vibrate 500 ms", log);
            Assert.Contains("log: Vibration: vibrate 5000 ms", log);
            Assert.Contains("log: HapticFeedback: Click", log);
            Assert.Contains("log: HapticFeedback: LongPress", log);
            Assert.Contains("log: Browser: open https://example.com/prices (External)", log);
        }

        [Fact]
        public void DocStore_SavesUpdatesFindsLoadsAndDeletes()
        {
            // A fresh unique name keeps documents saved by other tests out of the counts below.
            var name = "order-" + Guid.NewGuid().ToString("N");
            var id = _app.Call("NsaDocStoreSave", $"{{\"uniqueName\":\"{name}\",\"displayName\":\"Order\",\"raw\":\"v1\"}}").Data.Value<string>("id");
            // Saving with an existing id updates that document; the reply keeps the same id.
            var updated = _app.Call("NsaDocStoreSave", $"{{\"id\":\"{id}\",\"uniqueName\":\"{name}\",\"raw\":\"v2\"}}").Data;
            // The same uniqueName without an id makes a second document, which is why LoadAll by
            // name finds 2.
            _app.Call("NsaDocStoreSave", $"{{\"uniqueName\":\"{name}\",\"raw\":\"other\"}}");

            Assert.Equal(id, updated.Value<string>("id"));
            // The timestamps stay strings because AppFixture.Parse turns off date parsing; they
            // must be UTC with three fraction digits.
            Assert.Matches(@"^\d{4}-\d\d-\d\dT\d\d:\d\d:\d\d\.\d{3}Z$", updated.Value<string>("created"));
            Assert.Matches(@"^\d{4}-\d\d-\d\dT\d\d:\d\d:\d\d\.\d{3}Z$", updated.Value<string>("modified"));
            Assert.Equal("v2", _app.Call("NsaDocStoreLoad", $"{{\"id\":\"{id}\"}}").Data.Value<string>("raw"));
            Assert.Equal(2, _app.Call("NsaDocStoreLoadAll", $"{{\"uniqueName\":\"{name}\"}}").Data.Count());
            // LoadAll by id returns only that document, holding the updated raw value.
            Assert.Equal("v2", _app.Call("NsaDocStoreLoadAll", $"{{\"id\":\"{id}\"}}").Data.Single().Value<string>("raw"));
            Assert.Contains(id, _app.Call("NasDocStoreFind", $"{{\"uniqueName\":\"{name}\"}}").Data.Select(d => d.Value<string>("id")));

            Assert.Equal(new Reply(true, 1, null), _app.Call("NsaDocStoreDelete", $"{{\"id\":\"{id}\"}}"));
            // After deletion a load still replies success, with status -8 as for any missing
            // document.
            Assert.Equal(new Reply(true, -8, null), _app.Call("NsaDocStoreLoad", $"{{\"id\":\"{id}\"}}"));
        }

        [Fact]
        public void DocStore_RefusesMalformedIdsIncompleteRequestsAndMissingDocuments()
        {
            Assert.Equal(new Reply(true, -102, null), _app.Call("NsaDocStoreSave", "{\"id\":\"not-a-guid\"}"));
            Assert.Equal(new Reply(true, -102, null), _app.Call("NsaDocStoreLoad", "{\"id\":\"not-a-guid\"}"));
            // Without id or uniqueName, LoadAll and Find give -10; a name with no documents gives
            // -8.
            Assert.Equal(new Reply(true, -10, null), _app.Call("NsaDocStoreLoadAll", "{}"));
            Assert.Equal(new Reply(true, -10, null), _app.Call("NasDocStoreFind", "{}"));
            Assert.Equal(new Reply(true, -8, null), _app.Call("NasDocStoreFind", "{\"uniqueName\":\"nothing\"}"));
            Assert.Equal(new Reply(true, -8, null), _app.Call("NsaDocStoreDelete", $"{{\"id\":\"{Guid.NewGuid()}\"}}"));
        }

        [Fact]
        public void SecureStore_KeepsAValueUntilItIsDeletedAndNeedsItsId()
        {
            Assert.Equal(new Reply(true, -10, null), _app.Call("NsaSecureStoreLoad", "{}"));
            Assert.Equal(new Reply(true, 1, null), _app.Call("NsaSecureStoreSave", "{\"id\":\"plain\",\"raw\":\"secret\"}"));
            Assert.Equal("secret", _app.Call("NsaSecureStoreLoad", "{\"id\":\"plain\",\"useBiometrics\":false}").Data.Value<string>("raw"));
            // Leaving out useBiometrics loads a value saved without biometrics, just as
            // useBiometrics false does.
            Assert.Equal("secret", _app.Call("NsaSecureStoreLoad", "{\"id\":\"plain\"}").Data.Value<string>("raw"));

            Assert.Equal(new Reply(true, 1, null), _app.Call("NsaSecureStoreDelete", "{\"id\":\"plain\"}"));
            Assert.Equal(new Reply(true, -8, null), _app.Call("NsaSecureStoreLoad", "{\"id\":\"plain\",\"useBiometrics\":false}"));
        }

        [Fact]
        public void SecureStore_LocksWithAPinCodeOrBiometrics()
        {
            _app.Call("NsaSecureStoreSave", "{\"id\":\"pin\",\"raw\":\"secret\",\"usePinCode\":\"1234\"}");
            // A wrong PIN gives -21 and no PIN -22; the right PIN loads even without useBiometrics
            // false.
            Assert.Equal(new Reply(true, -21, null), _app.Call("NsaSecureStoreLoad", "{\"id\":\"pin\",\"useBiometrics\":false,\"usePinCode\":\"0000\"}"));
            Assert.Equal(new Reply(true, -22, null), _app.Call("NsaSecureStoreLoad", "{\"id\":\"pin\",\"useBiometrics\":false}"));
            Assert.Equal("secret", _app.Call("NsaSecureStoreLoad", "{\"id\":\"pin\",\"usePinCode\":\"1234\"}").Data.Value<string>("raw"));

            const string bio = "{\"id\":\"bio\",\"raw\":\"secret\",\"useBiometrics\":true}";
            // With biometrics mode none, saving with biometrics gives -19; after biometrics ok it
            // succeeds, and biometrics fail makes the load give -19.
            Assert.Equal(new Reply(true, -19, null), _app.Call("NsaSecureStoreSave", bio));
            try
            {
                _app.Device.Execute("biometrics ok");
                Assert.Equal(new Reply(true, 1, null), _app.Call("NsaSecureStoreSave", bio));
                Assert.Equal("secret", _app.Call("NsaSecureStoreLoad", "{\"id\":\"bio\"}").Data.Value<string>("raw"));
                _app.Device.Execute("biometrics fail");
                Assert.Equal(new Reply(true, -19, null), _app.Call("NsaSecureStoreLoad", "{\"id\":\"bio\"}"));
            }
            finally
            {
                // Back to none, the mode the biometrics query in the basics test expects.
                _app.Device.Execute("biometrics none");
            }
        }

        [Fact]
        public void Connectivity_IsReportedAndItsChangesSent()
        {
            // The start-up drop and return must give exactly these two events in this order; any
            // other network event at start fails the sequence comparison.
            Assert.Equal(new[] { "offline", "lan" }, _app.StartLines.Where(l => l.Contains("PkNetworkStateChanged"))
                .Select(l => AppFixture.EventData(l)["__primitive"]!.ToString()));
            Assert.Equal("lan", _app.Call("PkGetInternetConnection").Value.ToString());
        }

        [Fact]
        public void Permissions_AreUnknownUntilRequestedAndARefusalStopsTheMedia()
        {
            // 0 before any request and 1 after; with permissions deny the photos request gives -1
            // and picking a photo gives -13.
            Assert.Equal(0, _app.Call("AppGetMediaPermissionState").Value.Value<int>());
            Assert.Equal(1, _app.Call("AppRequestMediaPermission").Value.Value<int>());

            _app.Device.Execute("permissions deny");
            try
            {
                Assert.Equal(-1, _app.Call("AppRequestPhotosPermission").Value.Value<int>());
                Assert.Equal(new Reply(true, -13, null), _app.Call("MediaPickPhoto"));
            }
            finally
            {
                // Granting and requesting again leaves the photos permission granted for the media
                // tests.
                _app.Device.Execute("permissions grant");
                _app.Call("AppRequestPhotosPermission");
            }
        }

        [Fact]
        public void Media_PhotosBecomeJpegsAndVideosAreCopiedToTheCacheAndTheCameraRoll()
        {
            var picture = Path.Combine(_app.Storage, "Frame.PNG");
            using (var image = new Image<Rgba32>(8, 8))
                image.SaveAsPng(picture);

            // The checks below would fail on these zero bytes, so the new JPEG must replace the
            // old file rather than sit beside or after it.
            File.WriteAllBytes(Path.Combine(Cache, "frame.jpg"), new byte[100000]); // an older, larger one
            _app.Device.Execute($"pick {picture}");
            // The picked Frame.PNG comes back as the lower-case frame.jpg in the cache.
            Assert.Equal("frame.jpg", _app.Call("MediaPickPhoto").Data.Value<string>("fileRef"));
            var jpeg = File.ReadAllBytes(Path.Combine(Cache, "frame.jpg"));
            Assert.Equal(new byte[] { 0xFF, 0xD8 }, jpeg.Take(2));
            Assert.Equal(new byte[] { 0xFF, 0xD9 }, jpeg.TakeLast(2));

            // Each pick or capture call gets its own pick command first.
            _app.Device.Execute($"pick {picture}");
            _app.Call("MediaCapturePhoto", "{\"saveToCameraRoll\":true}");
            // Assert.Single also requires the Pictures folder to hold just this one picture.
            var roll = Directory.GetFiles(Path.Combine(_app.Storage, "sdcard", "Pictures"));
            Assert.Equal(new byte[] { 0xFF, 0xD8 }, File.ReadAllBytes(Assert.Single(roll)).Take(2));

            var video = Path.Combine(_app.Storage, "clip.mp4");
            File.WriteAllText(video, "moving frames");
            _app.Device.Execute($"pick {video}");
            Assert.Equal("clip.mp4", _app.Call("MediaPickVideo").Data.Value<string>("fileRef"));
            Assert.Equal("moving frames", File.ReadAllText(Path.Combine(Cache, "clip.mp4")));
            _app.Device.Execute($"pick {video}");
            _app.Call("MediaCaptureVideo", "{\"saveToCameraRoll\":true}");
            Assert.Equal("moving frames", File.ReadAllText(Path.Combine(_app.Storage, "sdcard", "Movies", "clip.mp4")));
            // The shorter content picked again must overwrite the cached clip.mp4 completely,
            // leaving no bytes of "moving frames".
            File.WriteAllText(video, "frames");
            _app.Device.Execute($"pick {video}");
            _app.Call("MediaPickVideo");
            Assert.Equal("frames", File.ReadAllText(Path.Combine(Cache, "clip.mp4")));

            // With no pick command since the last one was used, picking a photo gives -14.
            Assert.Equal(new Reply(true, -14, null), _app.Call("MediaPickPhoto"));
        }

        [Fact]
        public void MediaDeleteCached_DeletesInTheCacheOnly()
        {
            var cached = Path.Combine(Cache, "old.jpg");
            var outside = Path.Combine(_app.Storage, "files", "keep.txt");
            File.WriteAllText(cached, "old");
            File.WriteAllText(outside, "keep");

            Assert.Equal(new Reply(true, 1, null), _app.Call("MediaDeleteCached", "{\"fileRef\":\"old.jpg\"}"));
            // A fileRef leading out of the cache still replies success but leaves keep.txt in
            // place.
            Assert.Equal(new Reply(true, 1, null), _app.Call("MediaDeleteCached", "{\"fileRef\":\"../files/keep.txt\"}"));
            Assert.False(File.Exists(cached));
            Assert.True(File.Exists(outside));
        }
    }
}
