/*
 * JSON entry for one optional or required content pack, with its id, title, media id, host type
 * and info route.
 */
using Newtonsoft.Json;

namespace RalvoTo.Xwc.Core.Models.Settings
{
    public class ContentPackage
    {
        [JsonProperty("infoRoute")]
        public string InfoRoute { get; set; }


        [JsonProperty("isOptional")]
        public bool IsOptional { get; set; }

        /// <summary>
        /// Read and written under "__loaded", this keeps the pack's XamContentInfo beside the
        /// cloud-supplied fields.
        /// </summary>
        [JsonProperty("__loaded")]

        public XamContentInfo LoadedInfo { get; set; }

        [JsonProperty("mediaId")]
        public string MediaId { get; set; }


        [JsonProperty("packId")]
        public string PackId { get; set; }

        [JsonProperty("title")]
        public string Title { get; set; }

        [JsonProperty("type")]
        public PackHostType Type { get; set; }
    }
}
