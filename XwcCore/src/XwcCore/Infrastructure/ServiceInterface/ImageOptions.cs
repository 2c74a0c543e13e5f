/*
 * Holds image options; Quality defaults to 0.8 when not set.
 */
namespace RalvoTo.Xwc.Core.Infrastructure.ServiceInterface
{
    public class ImageOptions
    {
        public float Quality { get; set; } = 0.8f;
    }
}
