/*
 * Invocation modes a bridge method declares; ModStorage marks its async load AsyncTask.
 */
namespace RalvoTo.Xwc.Core.Infrastructure.Bridge
{
    public enum BridgeMethodType
    {
        Ack = 1,
        AckOnMain = 2,
        AsyncMain = 3,
        AsyncTask = 4
    }
}
