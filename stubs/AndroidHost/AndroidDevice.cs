// Stand-in for the Android device: the host's part and no more. It gives the app its folders, launches the
// app's MainLauncher activity on the main thread, and takes typed commands, one a line:
//   call <id> <method> [json]     the page's JS calling bridgeInvoke (data encoded as AppBridge does)
//   pause | resume                the activity's lifecycle
//   network none|internet         switches the connectivity
//   pick <file>                   the file the user picks or takes next
//   biometrics none|ok|fail       no sensor, a sensor accepting the user, a sensor rejecting the user
//   permissions grant|deny        the user's answer to the permission requests that follow (grant at the start)
//   quit
// It prints each script the web view evaluates ("js: ", AppBridge data decoded), each page load ("load: ")
// and the device log ("log: ").
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Android.App;
using Android.OS;
using Android.Util;
using Java.Interop;
using Plugin.Fingerprint;
using Xamarin.Essentials;
using AWebView = Android.Webkit.WebView;

namespace AndroidHost
{
    public sealed class AndroidDevice
    {
        private const string AppAssembly = "Bildpreisliste.Android";
        private static readonly Regex AppBridgeData = new Regex("'([A-Za-z0-9+/]+=*)'");
        private readonly Action<string> _print;
        private Activity _activity;
        private AWebView _webView;

        public AndroidDevice(string storage, Action<string> print)
        {
            _print = print;

            // the app's folders, as Android with Xamarin's runtime gives them
            foreach (var (variable, folder) in new[] { ("XDG_DATA_HOME", "files"), ("TMPDIR", "cache"), ("EXTERNAL_STORAGE", "sdcard") })
            {
                var path = Path.GetFullPath(Path.Combine(storage, folder));
                Directory.CreateDirectory(path);
                System.Environment.SetEnvironmentVariable(variable, path + (variable == "TMPDIR" ? "/" : ""));
            }

            Log.Writer = (tag, message) => Print($"log: {tag}: {message}");
            AWebView.Created += webView => _webView = webView;
            AWebView.ScriptEvaluated += script => Print("js: " + AppBridgeData.Replace(script, m => Decode(m.Groups[1].Value)));
            AWebView.PageLoaded += (url, result) => Print($"load: {url} {result}");
        }

        public void Launch()
        {
            var launcher = Assembly.Load(AppAssembly).GetTypes()
                .Single(t => t.GetCustomAttribute<ActivityAttribute>()?.MainLauncher == true);
            OnMainThread(() =>
            {
                _activity = (Activity)Activator.CreateInstance(launcher);
                _activity.PerformCreate(null);
                _activity.PerformResume();
            });
        }

        // runs one command; false once it is quit
        public bool Execute(string line)
        {
            var words = line.Trim().Split(' ', 4, StringSplitOptions.RemoveEmptyEntries);
            switch (words.FirstOrDefault())
            {
                case null:
                    break;
                case "call" when words.Length >= 3:
                    var data = words.Length > 3
                        ? Convert.ToBase64String(Encoding.UTF8.GetBytes(Uri.EscapeDataString(words[3]))).Replace('=', '~')
                        : null;
                    BridgeInvoke(words[1], words[2], data);
                    break;
                case "pause":
                    OnMainThread(() => _activity.PerformPause());
                    break;
                case "resume":
                    OnMainThread(() => _activity.PerformResume());
                    break;
                case "network" when words.Length == 2:
                    if (words[1] == "none")
                        Connectivity.Set(NetworkAccess.None);
                    else
                        Connectivity.Set(NetworkAccess.Internet, ConnectionProfile.Ethernet);
                    break;
                case "pick" when words.Length == 2:
                    MediaPicker.NextPick = Path.GetFullPath(words[1]);
                    break;
                case "biometrics" when words.Length == 2:
                    DeviceFingerprint.Sensor = words[1] == "none" ? null : words[1] == "ok";
                    break;
                case "permissions" when words.Length == 2:
                    Permissions.Grant = words[1] == "grant";
                    break;
                case "quit":
                    return false;
                default:
                    Print("unknown command: " + line);
                    break;
            }

            return true;
        }

        // the page's JS calling bridgeInvoke on the interface the app added to the web view
        public void BridgeInvoke(string id, string fn, string data)
        {
            foreach (var bridge in _webView?.JavascriptInterfaces.Values ?? Enumerable.Empty<Java.Lang.Object>())
            {
                var method = bridge.GetType().GetMethods()
                    .FirstOrDefault(m => m.GetCustomAttribute<ExportAttribute>()?.Name == "bridgeInvoke");
                method?.Invoke(bridge, new object[] { id, fn, data });
            }
        }

        private static string Decode(string base64)
        {
            try
            {
                return WebUtility.UrlDecode(Encoding.UTF8.GetString(Convert.FromBase64String(base64)));
            }
            catch (FormatException)
            {
                return base64;
            }
        }

        private static void OnMainThread(Action action)
        {
            var done = new TaskCompletionSource();
            new Handler(Looper.MainLooper).Post(() =>
            {
                try
                {
                    action();
                    done.SetResult();
                }
                catch (Exception e)
                {
                    done.SetException(e);
                }
            });
            done.Task.Wait();
        }

        private void Print(string line)
        {
            lock (_print)
                _print(line);
        }
    }
}
