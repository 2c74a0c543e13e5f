/*
 * Queue entry holding a path, a SHA-1 string and a URL, serialized under their property names.
 */
using RalvoTo.Xwc.Core.Misc;
using Newtonsoft.Json;

namespace RalvoTo.Xwc.Core.Models.BridgeModules.Network
{
    public class GetFilesQueueItem
    {
        public string Path { get; set; }

        public string Sha1 { get; set; }

        public string Url { get; set; }
    }
}
