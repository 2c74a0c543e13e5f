// Stand-in for Plugin.Fingerprint: a device without a biometric sensor, unless the device
// (stubs/AndroidHost) says there is one and whether it accepts the user.
using System.Threading.Tasks;
using Android.Util;
using Plugin.Fingerprint.Abstractions;

namespace Plugin.Fingerprint.Abstractions
{
    public class AuthenticationRequestConfiguration
    {
        public AuthenticationRequestConfiguration(string title, string reason)
        {
            Title = title;
            Reason = reason;
        }

        public string Title { get; }

        public string Reason { get; }
    }

    public class FingerprintAuthenticationResult
    {
        public bool Authenticated { get; internal set; }
    }

    public interface IFingerprint
    {
        Task<bool> IsAvailableAsync(bool allowAlternativeAuthentication = false);

        Task<FingerprintAuthenticationResult> AuthenticateAsync(AuthenticationRequestConfiguration authRequestConfig);
    }
}

namespace Plugin.Fingerprint
{
    public static class CrossFingerprint
    {
        public static IFingerprint Current { get; } = new DeviceFingerprint();
    }

    internal sealed class DeviceFingerprint : IFingerprint
    {
        // null: no sensor; else whether the sensor accepts the user
        internal static bool? Sensor { get; set; }

        /// <summary>
        /// allowAlternativeAuthentication is ignored, while the plugin also reports the sensor as
        /// available when this is true and the device has a PIN, pattern or password.
        /// </summary>
        public Task<bool> IsAvailableAsync(bool allowAlternativeAuthentication = false) => Task.FromResult(Sensor.HasValue);

        public Task<FingerprintAuthenticationResult> AuthenticateAsync(AuthenticationRequestConfiguration authRequestConfig)
        {
            var accepted = Sensor == true;
            Log.Info("Fingerprint", $"{authRequestConfig.Title}: {authRequestConfig.Reason} → {(accepted ? "accepted" : "rejected")}");
            return Task.FromResult(new FingerprintAuthenticationResult { Authenticated = accepted });
        }
    }
}
