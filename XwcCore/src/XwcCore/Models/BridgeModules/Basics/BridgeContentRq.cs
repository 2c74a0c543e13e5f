/*
 * Request naming the kind of served content, read from the JSON key content.
 */
using RalvoTo.Xwc.Core.Infrastructure.WebHost;
using Newtonsoft.Json;

namespace RalvoTo.Xwc.Core.Models.BridgeModules.Basics
{
    public class BridgeContentRq
    {
        [JsonProperty("content")]
        public ServedContentType Content { get; set; }
    }
}
