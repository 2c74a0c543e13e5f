/*
 * Kinds of source the web host serves content from; Dev is zero.
 */
namespace RalvoTo.Xwc.Core.Infrastructure.WebHost
{
    public enum ServedContentType
    {
        Dev = 0,
        Boot = 1,
        EmbeddedBoot = 2,
        Cloud = 3,
        LocalZip = 4,
        BundledContent = 5
    }
}
