/*
 * Response with a client key, a device id and a device description string, under camel-case JSON
 * keys.
 */
using Newtonsoft.Json;

namespace RalvoTo.Xwc.Core.Models.BridgeModules.ClientAuth
{
    public class AuthKeysRp
    {
        [JsonProperty("clientKey")]
        public string ClientKey { get; set; }

        [JsonProperty("deviceId")]
        public string DeviceId { get; set; }

        [JsonProperty("deviceInfo")]
        public string DeviceInfo { get; set; }
    }
}
