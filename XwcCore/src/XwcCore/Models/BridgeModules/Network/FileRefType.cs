/*
 * File reference locations; the cache directory, at zero, is the only one.
 */
namespace RalvoTo.Xwc.Core.Models.BridgeModules.Network
{
    public enum FileRefType
    {
        CacheDirectory = 0
    }
}
