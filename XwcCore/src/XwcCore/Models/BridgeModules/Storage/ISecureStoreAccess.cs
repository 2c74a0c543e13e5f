/*
 * Lock settings a request supplies; an unset UseBiometrics defers to the item's flag.
 */
namespace RalvoTo.Xwc.Core.Models.BridgeModules.Storage
{
    public interface ISecureStoreAccess
    {
        bool? UseBiometrics { get; set; }

        string UsePinCode { get; set; }
    }
}
