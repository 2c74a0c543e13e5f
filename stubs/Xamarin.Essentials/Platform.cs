// Stand-in for Xamarin.Essentials: Platform (the current activity) and MainThread, the same one main
// thread that Xamarin.Forms' Device uses.
using System;
using System.Threading.Tasks;
using Android.App;
using Android.OS;

namespace Xamarin.Essentials
{
    public static class Platform
    {
        public static Activity CurrentActivity { get; private set; }

        /// <summary>
        /// Only the given activity is kept, while Xamarin.Essentials follows later activities
        /// through lifecycle callbacks, so here CurrentActivity stays this one.
        /// </summary>
        public static void Init(Activity activity, Bundle bundle) => CurrentActivity = activity;
    }

    public static class MainThread
    {
        public static bool IsMainThread => Looper.MyLooper() == Looper.MainLooper;

        public static void BeginInvokeOnMainThread(Action action)
        {
            if (IsMainThread)
                action();
            else
                new Handler(Looper.MainLooper).Post(action);
        }

        public static Task<T> InvokeOnMainThreadAsync<T>(Func<Task<T>> funcTask)
        {
            var promise = new TaskCompletionSource<T>();
            BeginInvokeOnMainThread(async () =>
            {
                try
                {
                    promise.SetResult(await funcTask());
                }
                catch (Exception e)
                {
                    promise.SetException(e);
                }
            });
            return promise.Task;
        }
    }
}
