/*
 * Media payload exposing its file reference as a public field.
 */
using Newtonsoft.Json;

namespace RalvoTo.Xwc.Core.Models.BridgeModules.Media
{
    public class MediaInfo
    {
        [JsonProperty("fileRef")]
        public string FileRef;
    }
}
