/*
 * Request to use a session token, with a flag saying whether to store it and optional biometrics
 * and pin code settings.
 */
using Newtonsoft.Json;

namespace RalvoTo.Xwc.Core.Models.BridgeModules.ClientAuth
{
    public class UseTokenRq
    {
        [JsonProperty("sessionToken")]
        public string SessionToken { get; set; }

        [JsonProperty("store")]
        public bool Store { get; set; }

        [JsonProperty("useBiometrics")]
        public bool? UseBiometrics { get; set; }

        [JsonProperty("usePinCode")]
        public string UsePinCode { get; set; }
    }
}
