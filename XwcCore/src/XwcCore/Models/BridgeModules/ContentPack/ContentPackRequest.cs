/*
 * Request naming a content pack and a media item by string ids.
 */
using Newtonsoft.Json;

namespace RalvoTo.Xwc.Core.Models.BridgeModules.ContentPack
{
    public class ContentPackRequest
    {
        [JsonProperty("mediaId")]
        public string MediaId { get; set; }

        [JsonProperty("packId")]
        public string PackId { get; set; }
    }
}
