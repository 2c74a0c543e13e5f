/*
 * Exposes camera, media, microphone and photos permission checks and requests to the bridge, plus
 * a helper other modules use to gate native work on a permission. The App methods start the
 * Xamarin.Essentials call, return an async marker at once, and later deliver an integer state
 * through the invocation context.
 */
using System;
using System.Threading.Tasks;
using RalvoTo.Xwc.Core.Infrastructure.Bridge;
using RalvoTo.Xwc.Core.Models.Internals;
using Swan.Logging;
using Xamarin.Essentials;
using Permissions = Xamarin.Essentials.Permissions;

namespace RalvoTo.Xwc.Core.BridgeModules
{
    public class ModPermissions
    {
        /// <summary>
        /// Returns true when already granted and false without prompting when already denied;
        /// otherwise it asks the user. Only a refused request sends MissingNativePermission; an
        /// already-denied check returns false without sending any error.
        /// </summary>
        internal static async Task<bool> RequirePermission<T>(InvocationContext context) where T : Permissions.BasePermission, new()
        {
            switch (await Permissions.CheckStatusAsync<T>())
            {
                case PermissionStatus.Granted:
                    return true;
                case PermissionStatus.Denied:
                    return false;
                default:
                    break;
            }

            var state = await Permissions.RequestAsync<T>();
            if (state == PermissionStatus.Granted)
            {
                return true;
            }

            context.SendError(BridgeStatusCode.MissingNativePermission);
            return false;
        }
        
        // APP --------------------------------------------------------------------------------
        public IBridgeResponse AppGetCameraPermissionState(InvocationContext context)
        {
            // The status task is created here, at argument evaluation, before the helper awaits
            // it.
            return GetBooleanPermissionState(context, Permissions.CheckStatusAsync<Permissions.Camera>());
        }

        public IBridgeResponse AppGetMediaPermissionState(InvocationContext context)
        {
            return GetBooleanPermissionState(context, Permissions.CheckStatusAsync<Permissions.Media>());
        }

        public IBridgeResponse AppGetMicrophonePermissionState(InvocationContext context)
        {
            return GetBooleanPermissionState(context, Permissions.CheckStatusAsync<Permissions.Microphone>());
        }

        public IBridgeResponse AppGetPhotosPermissionState(InvocationContext context)
        {
            return GetBooleanPermissionState(context, Permissions.CheckStatusAsync<Permissions.Photos>());
        }

        public IBridgeResponse AppRequestCameraPermission(InvocationContext context)
        {
            return GetBooleanPermissionState(context, Permissions.RequestAsync<Permissions.Camera>());
        }

        public IBridgeResponse AppRequestMediaPermission(InvocationContext context)
        {
            return GetBooleanPermissionState(context, Permissions.RequestAsync<Permissions.Media>());
        }

        public IBridgeResponse AppRequestMicrophonePermission(InvocationContext context)
        {
            return GetBooleanPermissionState(context, Permissions.RequestAsync<Permissions.Microphone>());
        }

        public IBridgeResponse AppRequestPhotosPermission(InvocationContext context)
        {
            return GetBooleanPermissionState(context, Permissions.RequestAsync<Permissions.Photos>());
        }


        /// <summary>
        /// Awaits the task on the thread pool and replies 1 for Granted or Restricted, 0 for
        /// Unknown, and -1 for anything else, such as Denied. Returning BridgeAsyncResponse tells
        /// the bridge that the reply comes later through SendOk or SendError.
        /// </summary>
        private static IBridgeResponse GetBooleanPermissionState(InvocationContext context, Task<PermissionStatus> task)
        {
            _ = Task.Run(async () =>
            {
                PermissionStatus state;
                try
                {
                    state = await task;
                }
                catch (Exception e)
                {
                    // A PermissionException is logged and answered as FeatureUnavailable. Other
                    // exceptions get the same answer but are then rethrown inside the background
                    // task, whose result is discarded.
                    if (e is PermissionException)
                    {
                        $"permission exception occurred: {e.Message}".Error(LogSource);
                        context.SendError(BridgeStatusCode.FeatureUnavailable);
                        return;
                    }

                    context.SendError(BridgeStatusCode.FeatureUnavailable);
                    throw;
                }

                switch (state)
                {
                    case PermissionStatus.Granted:
                    case PermissionStatus.Restricted:
                        context.SendOk(1);
                        break;
                    case PermissionStatus.Unknown:
                        context.SendOk(0);
                        break;
                    default:
                        context.SendOk(-1);
                        break;
                }
            });
            return BridgeAsyncResponse.Instance;
        }

        private const string LogSource = "ModPermissions";
    }
}
