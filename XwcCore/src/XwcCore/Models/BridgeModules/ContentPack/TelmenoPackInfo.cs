/*
 * Pack description with a content timestamp, a hash string and a zip route, mapped to camel-case
 * JSON keys.
 */
using Newtonsoft.Json;
using System;

namespace RalvoTo.Xwc.Core.Models.BridgeModules.ContentPack
{
    public class TelmenoPackInfo
    {
        [JsonProperty("contentDate")]
        public DateTime ContentDate { get; set; }

        [JsonProperty("hash")]
        public string Hash { get; set; }

        [JsonProperty("zipRoute")]
        public string ZipRoute { get; set; }
    }
}
