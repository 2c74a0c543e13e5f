/*
 * Declares IBridgeResponse, an interface with no members.
 */
namespace RalvoTo.Xwc.Core.Infrastructure.Bridge
{
    public interface IBridgeResponse
    {
    }
}
