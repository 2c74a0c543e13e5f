/*
 * Request for a biometrics prompt, carrying optional title and reason texts plus the biometrics
 * and pin code settings.
 */
using RalvoTo.Xwc.Core.BridgeModules;
using RalvoTo.Xwc.Core.Models.BridgeModules.Storage;
using Newtonsoft.Json;

namespace RalvoTo.Xwc.Core.Models.BridgeModules.ClientAuth
{
    public class BiometricsRq : ISecureStoreAccess
    {
        [JsonProperty("reason")]
        public string Reason { get; set; }

        [JsonProperty("title")]
        public string Title { get; set; }
        
        [JsonProperty("usePinCode")]
        public string UsePinCode { get;set; }

        /// <summary>
        /// Nullable, so an absent flag stays distinct from false.
        /// </summary>
        [JsonProperty("useBiometrics")]
        public bool? UseBiometrics { get; set; }
    }
}
