/*
 * Request carrying one URI string under the JSON key Uri.
 */
namespace RalvoTo.Xwc.Core.Models.BridgeModules.Basics
{
    public class UriRq
    {
        public string Uri { get; set; }
    }
}
