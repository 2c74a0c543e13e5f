/*
 * Names the media kinds a camera-roll save can target; None is zero.
 */
namespace RalvoTo.Xwc.Core.BridgeModules
{
    public enum CameraRollSaveType
    {
        None = 0,
        Photo = 1,
        Video = 2
    }
}
