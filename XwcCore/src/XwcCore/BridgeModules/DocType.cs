/*
 * Tags which store a document belongs to; ModStorage marks secure-store replies SecureStore.
 */
namespace RalvoTo.Xwc.Core.BridgeModules
{
    public enum DocType
    {
        Unspecified = 0,
        SecureStore = 1,
        DocStore = 2
    }
}
