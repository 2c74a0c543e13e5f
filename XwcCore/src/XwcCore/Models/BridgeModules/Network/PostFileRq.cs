/*
 * Request to post a referenced file to a URI, with optional form fields and headers given as
 * string-to-string dictionaries.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace RalvoTo.Xwc.Core.Models.BridgeModules.Network
{
    public class PostFileRq
    {
        [JsonProperty("fileRef")]
        public string FileRef { get; set; }

        [JsonProperty("formData")]
        public Dictionary<string, string> FormData { get; set; }
        
        [JsonProperty("headers")]
        public Dictionary<string, string> Headers { get; set; }
        
        /// <summary>
        /// The JSON key fileRefType maps to the property RefType.
        /// </summary>
        [JsonProperty("fileRefType")]
        public FileRefType RefType { get; set; }

        [JsonProperty("uri")]
        public string Uri { get; set; }
    }
}
