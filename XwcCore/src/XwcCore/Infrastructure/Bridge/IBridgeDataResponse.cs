/*
 * Bridge response with optional payload, a status, and an optional app error code and message.
 */
namespace RalvoTo.Xwc.Core.Infrastructure.Bridge
{
    public interface IBridgeDataResponse : IBridgeResponse
    {
        long? AppErrorCode { get; }

        string? AppErrorMessage { get; }

        object? Data { get; }

        BridgeStatusCode Status { get; }
    }
}
