/*
 * Option telling whether media is also saved to the camera roll.
 */
using Newtonsoft.Json;

namespace RalvoTo.Xwc.Core.Models.BridgeModules.Media
{
    public class MediaOptions
    {
        [JsonProperty("saveToCameraRoll")]
        public bool SaveToCameraRoll { get; set; }
    }
}
