/*
 * Checks whether the device can authenticate with biometrics and runs the prompt, reporting
 * failures to the bridge caller through the invocation context.
 */
using RalvoTo.Xwc.Core.Infrastructure.Bridge;
using RalvoTo.Xwc.Core.Models.BridgeModules.ClientAuth;
using RalvoTo.Xwc.Core.Models.Internals;
using Plugin.Fingerprint;
using Plugin.Fingerprint.Abstractions;
using System.Threading.Tasks;
using Xamarin.Essentials;

namespace RalvoTo.Xwc.Core.Misc
{
    public static class Biometrics
    {
        public static async Task<bool> CanUseBiometrics()
        {
            return await CrossFingerprint.Current.IsAvailableAsync(true);
        }

        public static async Task<(bool Prompted, bool Granted)> UseBiometrics(BiometricsRq request, InvocationContext context, bool mandatory)
        {
            bool fingerPrintAvailable = await CanUseBiometrics();

            // If biometrics are unavailable, the result is (false, false); the error is sent only
            // when biometrics are mandatory.
            if(!fingerPrintAvailable) 
            {
                if (mandatory)
                    context.SendError(BridgeStatusCode.BiometricsRequired);

                return (false, false);
            }

            // An empty title or reason falls back to the built-in texts.
            AuthenticationRequestConfiguration conf = new AuthenticationRequestConfiguration(string.IsNullOrEmpty(request.Title) ? "Login" : request.Title,
                                                                                             string.IsNullOrEmpty(request.Reason) ? "Automatically login using stored credentials" : request.Reason);
            FingerprintAuthenticationResult result;
            // The prompt is started on the main thread, marshalling there when called from another
            // thread.
            if (MainThread.IsMainThread)
                result = await CrossFingerprint.Current.AuthenticateAsync(conf);
            else
                result = await MainThread.InvokeOnMainThreadAsync(async () => await CrossFingerprint.Current.AuthenticateAsync(conf));

            // A failed prompt sends BiometricsFailed whether or not biometrics are mandatory. On
            // success nothing is sent, so the caller must answer the request.
            if (!result.Authenticated)
            {
                context.SendError(BridgeStatusCode.BiometricsFailed);
                return (true, false);
            }

            return (true, true);
        }
    }
}
