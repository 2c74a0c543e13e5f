// Stand-in for Xamarin.Essentials: what the device does for the app (browser, settings, vibration, haptic
// feedback) is logged; its description, network connectivity (Internet over Ethernet until the device
// (stubs/AndroidHost) switches it) and permissions (unknown until requested; the device's user grants or
// refuses a request, as the device is told).
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading.Tasks;
using Android.Util;

namespace Xamarin.Essentials
{
    public enum BrowserLaunchMode
    {
        External = 1
    }

    public enum HapticFeedbackType
    {
        Click,
        LongPress
    }

    public enum NetworkAccess
    {
        Unknown = 0,
        None = 1,
        Local = 2,
        ConstrainedInternet = 3,
        Internet = 4
    }

    public enum ConnectionProfile
    {
        Unknown = 0,
        Bluetooth = 1,
        Cellular = 2,
        Ethernet = 3,
        WiFi = 4
    }

    public enum PermissionStatus
    {
        Unknown,
        Denied,
        Granted,
        Restricted
    }

    public class FeatureNotSupportedException : NotSupportedException
    {
    }

    public class PermissionException : UnauthorizedAccessException
    {
    }

    public static class Browser
    {
        public static Task<bool> OpenAsync(Uri uri, BrowserLaunchMode launchMode)
        {
            Log.Info(nameof(Browser), $"open {uri} ({launchMode})");
            return Task.FromResult(true);
        }
    }

    public static class AppInfo
    {
        public static void ShowSettingsUI() => Log.Info(nameof(AppInfo), "show settings");
    }

    public static class Vibration
    {
        public static void Vibrate() => Vibrate(TimeSpan.FromMilliseconds(500));

        public static void Vibrate(TimeSpan duration) => Log.Info(nameof(Vibration), $"vibrate {duration.TotalMilliseconds} ms");
    }

    public static class HapticFeedback
    {
        public static void Perform(HapticFeedbackType type) => Log.Info(nameof(HapticFeedback), type.ToString());
    }

    public static class DeviceInfo
    {
        /// <summary>
        /// Name and VersionString come from the host machine, and Manufacturer and Model are fixed,
        /// while Xamarin.Essentials reports the Android device's own values.
        /// </summary>
        public static string Name => Environment.MachineName;

        public static string Manufacturer => "XWC";

        public static string Model => "AndroidHost";

        public static string VersionString => Environment.OSVersion.VersionString;
    }

    public class ConnectivityChangedEventArgs : EventArgs
    {
    }

    public static class Connectivity
    {
        public static NetworkAccess NetworkAccess { get; private set; } = NetworkAccess.Internet;

        public static IEnumerable<ConnectionProfile> ConnectionProfiles { get; private set; } = new[] { ConnectionProfile.Ethernet };

        public static event EventHandler<ConnectivityChangedEventArgs> ConnectivityChanged;

        internal static void Set(NetworkAccess access, params ConnectionProfile[] profiles)
        {
            NetworkAccess = access;
            ConnectionProfiles = profiles;
            // The event is raised on every Set, even when nothing changed, while
            // Xamarin.Essentials raises it only when the access or the profiles differ from
            // before.
            ConnectivityChanged?.Invoke(null, new ConnectivityChangedEventArgs());
        }
    }

    public static class Permissions
    {
        private static readonly ConcurrentDictionary<Type, PermissionStatus> States = new ConcurrentDictionary<Type, PermissionStatus>();

        public static Task<PermissionStatus> CheckStatusAsync<T>()
            where T : BasePermission, new() => Task.FromResult(States.TryGetValue(typeof(T), out var state) ? state : PermissionStatus.Unknown);

        // the user's answer to the requests that follow
        internal static bool Grant { get; set; } = true;

        public static Task<PermissionStatus> RequestAsync<T>()
            where T : BasePermission, new()
        {
            var state = Grant ? PermissionStatus.Granted : PermissionStatus.Denied;
            Log.Info(nameof(Permissions), $"{typeof(T).Name} {state.ToString().ToLowerInvariant()}");
            return Task.FromResult(States[typeof(T)] = state);
        }

        public abstract class BasePermission
        {
        }

        public class Camera : BasePermission
        {
        }

        public class Media : BasePermission
        {
        }

        public class Microphone : BasePermission
        {
        }

        public class Photos : BasePermission
        {
        }
    }
}
