/*
 * Runtime environment tiers, numbered from Development at zero to AppStore.
 */
namespace RalvoTo.Xwc.Core.Misc
{
    public enum RuntimeEnvironment
    {
        Development = 0,
        StagingInternal = 1,
        StagingCustomer = 2,
        AppStore = 3
    }
}
