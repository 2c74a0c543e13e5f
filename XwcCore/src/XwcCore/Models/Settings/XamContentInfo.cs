/*
 * State of one content pack: the local hash and date, plus the latest TelmenoPackInfo seen.
 * Available and UpdateAvailable are computed from these on each read rather than stored.
 */
using RalvoTo.Xwc.Core.Models.BridgeModules.ContentPack;
using Newtonsoft.Json;
using System;

namespace RalvoTo.Xwc.Core.Models.Settings
{
    public class XamContentInfo
    {
        public XamContentInfo()
        {
        }

        /// <summary>
        /// Records a fresh check with local time. Hash stays unset, so Available is false until a
        /// hash is assigned.
        /// </summary>
        public XamContentInfo(TelmenoPackInfo packInfo)
        {
            this.LastChecked = DateTime.Now;
            this.UpdateInfo = packInfo;
        }

        [JsonProperty("available")]
        public bool Available
        {
            get => !string.IsNullOrEmpty(Hash);
        }

        [JsonProperty("contentDate", DefaultValueHandling = DefaultValueHandling.Ignore)]
        public DateTime ContentDate { get; set; }

        [JsonProperty("hash", DefaultValueHandling = DefaultValueHandling.Ignore)]
        public string Hash { get; set; }

        [JsonProperty("infoText", DefaultValueHandling = DefaultValueHandling.Ignore)]
        public string InfoText { get; set; }

        [JsonProperty("lastChecked", DefaultValueHandling = DefaultValueHandling.Ignore)]
        public DateTime LastChecked { get; set; }

        [JsonProperty("updateAvailable")]
        public bool UpdateAvailable
        {
            // Any difference between the latest info's hash and the local one counts. With no
            // local hash, any UpdateInfo with a non-null hash qualifies, while two null hashes do
            // not.
            get => UpdateInfo != null && UpdateInfo.Hash != Hash;
        }

        [JsonProperty("updateInfo", DefaultValueHandling = DefaultValueHandling.Ignore)]
        public TelmenoPackInfo UpdateInfo { get; set; }

        [JsonProperty("zipRoute", DefaultValueHandling = DefaultValueHandling.Ignore)]
        public string ZipRoute { get; set; }
    }
}
