/*
 * Converts a stored KeyValueDocStore entity into a JSON document for the bridge, and writes edited
 * documents back into the entity. The entity constructor fills every field and formats the
 * timestamps. UpdateStored copies the editable fields back and stamps the modification time on
 * both sides.
 */
using Newtonsoft.Json;
using RalvoTo.Xwc.Core.BridgeModules;
using System;
using RalvoTo.Xwc.Core.Models.Entity;

namespace RalvoTo.Xwc.Core.Models.BridgeModules.Storage
{
    public class DocStorage : ISecureStoreAccess
    {
        /// <summary>
        /// Lets JSON deserialization create an empty document.
        /// </summary>
        public DocStorage() { }

        public DocStorage(KeyValueDocStore kv)
        {
            // The key is exposed as text, and every document built by this constructor is typed
            // DocStore.
            Id               = kv.Key.ToString();
            UniqueName       = kv.UniqueName;
            DisplayName      = kv.DisplayName;
            Raw              = kv.Raw;
            Type             = DocType.DocStore;
            // Written in UTC with milliseconds and a Z suffix, so a time of 14:05:09.123 UTC
            // appears as ...T14:05:09.123Z.
            Created          = $"{kv.CreateDate.ToUniversalTime():yyyy-MM-ddTHH:mm:ss.fff}Z";
            Metadata         = kv.Metadata;
            DataType         = kv.DataType;
            UseBiometrics    = kv.UseBiometrics;
            UsePinCode       = kv.UsePinCode;

            // Left null, and therefore out of the JSON, for entries that were never modified.
            if (kv.ModifiedDate.HasValue)
                Modified = $"{kv.ModifiedDate.Value.ToUniversalTime():yyyy-MM-ddTHH:mm:ss.fff}Z";
        }

        [JsonProperty("created", DefaultValueHandling = DefaultValueHandling.Ignore)] public string Created { get; set; }
        [JsonProperty("dataType", DefaultValueHandling = DefaultValueHandling.Ignore)] public string DataType { get; set; }
        [JsonProperty("displayName", DefaultValueHandling = DefaultValueHandling.Ignore)] public string DisplayName { get; set; }
        [JsonProperty("id")] public string Id { get; set; }
        [JsonProperty("metadata", DefaultValueHandling = DefaultValueHandling.Ignore)] public string Metadata { get; set; }
        [JsonProperty("modified", DefaultValueHandling = DefaultValueHandling.Ignore)] public string Modified { get; set; }
        [JsonProperty("raw", DefaultValueHandling = DefaultValueHandling.Ignore)] public string Raw { get; set; }
        [JsonProperty("type", DefaultValueHandling = DefaultValueHandling.Ignore)] public DocType? Type { get; set; }
        [JsonProperty("uniqueName", DefaultValueHandling = DefaultValueHandling.Ignore)] public string UniqueName { get; set; }
        [JsonProperty("useBiometrics", DefaultValueHandling = DefaultValueHandling.Ignore)] public bool? UseBiometrics { get; set; }
        [JsonProperty("usePinCode", DefaultValueHandling = DefaultValueHandling.Ignore)] public string UsePinCode { get; set; }

        public void UpdateStored(KeyValueDocStore kv)
        {
            // The same UTC instant is stored on the entity and mirrored into Modified, so both
            // sides agree.
            kv.ModifiedDate     = DateTime.UtcNow;
            Modified            = $"{kv.ModifiedDate.Value.ToUniversalTime():yyyy-MM-ddTHH:mm:ss.fff}Z";

            // Id, Created and Type are not copied back, so the key and creation date stay as
            // stored.
            kv.UniqueName       = UniqueName;
            kv.DisplayName      = DisplayName;
            kv.Raw              = Raw;
            kv.Metadata         = Metadata;
            kv.DataType         = DataType;
            // A missing biometrics flag is stored as false.
            kv.UseBiometrics    = UseBiometrics ?? false;
            kv.UsePinCode       = UsePinCode;
        }
    }
}
