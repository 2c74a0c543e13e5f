/*
 * Pack host types; TelmenoV1, at one, is the only value.
 */
namespace RalvoTo.Xwc.Core.Models.Settings
{
    public enum PackHostType
    {
        TelmenoV1 = 1
    }
}
