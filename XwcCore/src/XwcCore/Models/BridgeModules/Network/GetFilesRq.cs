/*
 * Request for a list of files, with the cache behaviour given as free text.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace RalvoTo.Xwc.Core.Models.BridgeModules.Network
{
    public class GetFilesRq
    {
        [JsonProperty("cacheBehaviour")]
        public string CacheBehaviour { get; set; }

        [JsonProperty("files")]
        public List<string> Files { get; set; }
    }
}
