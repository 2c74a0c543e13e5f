/*
 * Content host kinds: Static at zero, Angular at one.
 */
namespace RalvoTo.Xwc.Core.Models.Settings
{
    public enum ContentHostType
    {
        Static = 0,
        Angular = 1
    }
}
