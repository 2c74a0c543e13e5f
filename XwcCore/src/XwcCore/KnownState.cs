/*
 * Lifecycle states of the core, from Stopped at zero through Paused.
 */
namespace RalvoTo.Xwc.Core
{
    public enum KnownState
    {
        Stopped = 0,
        Starting = 1,
        Resuming = 2,
        WebServerActive = 3,
        ContentActive = 4,
        BridgeActive = 5,
        Paused = 6
    }
}
