// Stand-in for Mono.Android (Android.OS): bundles, the one main (UI) thread with its looper and handlers,
// and the public storage folders (below $EXTERNAL_STORAGE, as Android sets it).
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Threading;

namespace Android.OS
{
    public class Bundle
    {
        private readonly Dictionary<string, string> _values = new Dictionary<string, string>();

        public string GetString(string key) => _values.TryGetValue(key, out var value) ? value : null;

        internal void PutString(string key, string value) => _values[key] = value;
    }

    public sealed class Looper
    {
        private readonly BlockingCollection<Action> _queue = new BlockingCollection<Action>();
        private readonly Thread _thread;

        private Looper()
        {
            _thread = new Thread(Loop) { IsBackground = true, Name = "main" };
            _thread.Start();
        }

        public static Looper MainLooper { get; } = new Looper();

        public static Looper MyLooper() => Thread.CurrentThread == MainLooper._thread ? MainLooper : null;

        internal void Post(Action action) => _queue.Add(action);

        private void Loop()
        {
            foreach (var action in _queue.GetConsumingEnumerable())
            {
                try
                {
                    // In this stub an uncaught exception is only logged and the loop goes on,
                    // where on Android it ends the app.
                    action();
                }
                catch (Exception e)
                {
                    Android.Util.Log.Info("AndroidRuntime", "uncaught exception on main thread: " + e);
                }
            }
        }
    }

    public class Handler
    {
        private readonly Looper _looper;

        public Handler(Looper looper)
        {
            _looper = looper;
        }

        public bool Post(Action action)
        {
            _looper.Post(action);
            return true;
        }
    }

    public static class Environment
    {
        public static string DirectoryMovies => "Movies";

        public static string DirectoryPictures => "Pictures";

        public static Java.IO.File GetExternalStoragePublicDirectory(string type) =>
            new Java.IO.File(Path.Combine(System.Environment.GetEnvironmentVariable("EXTERNAL_STORAGE") ?? "/sdcard", type));
    }
}
