/*
 * Exposes the raw bundle environment string alongside its parsed KnownEnvironment value.
 */
using RalvoTo.Xwc.Core.Misc;

namespace RalvoTo.Xwc.Core
{
    public interface IXwcPlatform
    {
        string BundleEnvironment { get; }

        KnownEnvironment ParsedEnvironment { get; }
    }
}
