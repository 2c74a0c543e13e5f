/*
 * Progress report for a task identified by its token. The current file index and status are always
 * written, while progress, size, total files and total size are left out of the JSON when null.
 */
using Newtonsoft.Json;

namespace RalvoTo.Xwc.Core.Models.BridgeModules.Content
{
    public class ProgressInfo
    {
        [JsonProperty("fileIdx")]
        public int FileIdx { get; set; }

        [JsonProperty("progress", DefaultValueHandling = DefaultValueHandling.Ignore)]
        public double? Progress { get; set; }

        [JsonProperty("size", DefaultValueHandling = DefaultValueHandling.Ignore)]
        public double? Size { get; set; }

        [JsonProperty("status")]
        public ProgressStatus Status { get; set; }

        [JsonProperty("taskToken")]
        public string TaskToken { get; set; }

        [JsonProperty("totalFiles", DefaultValueHandling = DefaultValueHandling.Ignore)]
        public int? TotalFiles { get; set; }

        [JsonProperty("totalSize", DefaultValueHandling = DefaultValueHandling.Ignore)]
        public double? TotalSize { get; set; }
    }
}
