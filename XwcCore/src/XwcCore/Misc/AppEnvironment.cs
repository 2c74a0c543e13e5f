/*
 * Supplies a readable device description and a per-installation id that is created on first read
 * and kept in app preferences.
 */
using RalvoTo.Xwc.Core.BridgeModules;
using Xamarin.Essentials;
using System;

namespace RalvoTo.Xwc.Core.Misc
{
    public static class AppEnvironment
    {
        public static string DeviceInfoText => $"{DeviceInfo.Name ?? "Unknown device"}" +
                                               $" ({DeviceInfo.Manufacturer ?? "Unknown manufacturer"}" +
                                               $" - {DeviceInfo.Model ?? "Unknown model "}" +
                                               $", {DeviceInfo.VersionString})";

        public static string InstallationId
        {
            get
            {
                string key = $"{nameof(AppEnvironment)}_$InstallationId";

                string installId = Preferences.Get(key, string.Empty);
                // A missing or blank stored value triggers a new GUID. The change event fires with
                // the new id as sender before the id is saved, and later reads return the saved
                // id.
                if (string.IsNullOrWhiteSpace(installId))
                {
                    installId = Guid.NewGuid().ToString();
                    InstallationIdChanged?.Invoke(installId, EventArgs.Empty);
                    Preferences.Set(key, installId);

                }
                return installId; 
            }
        }

        public static event EventHandler InstallationIdChanged;
    }
}
