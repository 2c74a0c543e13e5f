/*
 * Progress states: negatives for failure and rejection, zero for unknown, positives through
 * Finished.
 */
namespace RalvoTo.Xwc.Core.Models.BridgeModules.Content
{
    public enum ProgressStatus
    {
        Failed = -2,
        Rejected = -1,
        Unknown = 0,
        Started = 1,
        Loading = 2,
        Cancelled = 3,
        Finished = 4
    }
}
