/*
 * Location of cloud content as read from JSON; when IsAbsolute is false, XamCloudConfig prepends
 * its UrlPrefix to Url.
 */
using Newtonsoft.Json;

namespace RalvoTo.Xwc.Core.Models.Settings
{
    public class CloudConfigUri
    {
        [JsonProperty("isAbsolute")]
        public bool IsAbsolute { get; set; }

        [JsonProperty("url")]
        public string Url { get; set; }
    }
}
