/*
 * Defines the compact JSON envelope, with short keys, that is written to platform secure storage.
 * It also provides helpers that build and store the envelope, either for a document or for a raw
 * key and text.
 */
using Newtonsoft.Json;
using System.Threading.Tasks;
using Xamarin.Essentials;

namespace RalvoTo.Xwc.Core.Models.BridgeModules.Storage
{
    public class SecureStorageItem : ISecureStoreAccess
    {
        public SecureStorageItem() { }

        public SecureStorageItem(DocStorage doc)
        {
            //v: value
            //s: store
            //b: use biometrics
            //p: use pin code

            TextValue = doc.Raw;
            // Only a true flag is kept; false or null becomes null and is left out of the JSON.
            UseBiometrics = doc.UseBiometrics == true ? true : null;
            // A blank pin code setting is dropped the same way.
            UsePinCode = string.IsNullOrWhiteSpace(doc.UsePinCode) ? null : doc.UsePinCode;
        }

        [JsonProperty("vd", DefaultValueHandling = DefaultValueHandling.Ignore)]
        public double? DoubleValue { get; set; }


        [JsonProperty("vt", DefaultValueHandling = DefaultValueHandling.Ignore)]
        public string TextValue { get; set; }

        [JsonProperty("sb", DefaultValueHandling = DefaultValueHandling.Ignore)]
        public bool? UseBiometrics { get; set; }

        [JsonProperty("sp", DefaultValueHandling = DefaultValueHandling.Ignore)]
        public string UsePinCode { get; set; }
    }

    public static class SecureStorageExt
    {
        public static async Task StoreSecureAsync(this DocStorage doc)
        {
            // The document id serves as the secure storage key.
            await SecureStorage.SetAsync(doc.Id, JsonConvert.SerializeObject(new SecureStorageItem(doc)));
        }

        public static async Task StoreSecureAsync(string key, string text, bool useBiometrics, string usePinCode)
        {
            // Here the flag is set directly, so false is written as "sb":false rather than
            // omitted.
            await SecureStorage.SetAsync(key, JsonConvert.SerializeObject(new SecureStorageItem { TextValue = text, UseBiometrics = useBiometrics, UsePinCode = usePinCode }));
        }
    }
}
