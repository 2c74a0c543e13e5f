/*
 * Ping/pong payload with optional integer ping and pong values; a null value is left out of the
 * JSON.
 */
using Newtonsoft.Json;

namespace RalvoTo.Xwc.Core.Models.BridgeModules.Basics
{
    public class PingPongRqRp
    {
        [JsonProperty("pingValue", DefaultValueHandling = DefaultValueHandling.Ignore)]
        public int? PingValue { get; set; }

        [JsonProperty("pongValue", DefaultValueHandling = DefaultValueHandling.Ignore)]
        public int? PongValue { get; set; }
    }
}
