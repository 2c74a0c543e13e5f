/*
 * Event payload pairing a local file with its remote file; either one is left out of the JSON when
 * null.
 */
using Newtonsoft.Json;

namespace RalvoTo.Xwc.Core.Models.BridgeModules.Network
{
    public class FileAvailableEv
    {
        [JsonProperty("localFile", DefaultValueHandling = DefaultValueHandling.Ignore)]
        public string LocalFile { get; set; }

        [JsonProperty("remoteFile", DefaultValueHandling = DefaultValueHandling.Ignore)]
        public string RemoteFile { get; set; }
    }
}
