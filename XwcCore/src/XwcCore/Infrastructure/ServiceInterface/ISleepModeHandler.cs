/*
 * Single switch for turning the device sleep mode on or off.
 */
namespace RalvoTo.Xwc.Core.Infrastructure.ServiceInterface
{
    public interface ISleepModeHandler
    {
        void SetSleepModeEnabled(bool enabled);
    }
}
