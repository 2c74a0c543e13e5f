/*
 * Recognized environments; Custom sits apart at 254, outside the sequential values.
 */
namespace RalvoTo.Xwc.Core.Misc
{
    public enum KnownEnvironment
    {
        Unknown = 0,
        Development = 1,
        StagingDevelopment = 2,
        StagingCustomer = 3,
        Production = 4,
        Custom = 254
    }
}
