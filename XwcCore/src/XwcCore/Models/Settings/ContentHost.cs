/*
 * One cloud content source; its Version is what the update checks compare with the locally active
 * and pending versions.
 */
using Newtonsoft.Json;

namespace RalvoTo.Xwc.Core.Models.Settings
{
    public class ContentHost
    {

        [JsonProperty("enabled")]
        public bool Enabled { get; set; }


        [JsonProperty("location")]
        public CloudConfigUri Location { get; set; }

        [JsonProperty("route")]
        public string Route { get; set; }

        /// <summary>
        /// A missing "type" reads as the enum default, and a default value is left out when
        /// written.
        /// </summary>
        [JsonProperty("type", DefaultValueHandling = DefaultValueHandling.IgnoreAndPopulate)]
        public ContentHostType Type { get; set; }

        [JsonProperty("version")]
        public uint Version { get; set; }
    }
}
