// Stand-in for Xamarin.Forms: Device's main-thread calls (on Android's one main thread) and its platform,
// DependencyService with [assembly: Dependency] found in the loaded assemblies, and Internals.ForEach.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Android.OS;

namespace Xamarin.Forms
{
    public static class Device
    {
        public static string RuntimePlatform { get; internal set; }

        public static void BeginInvokeOnMainThread(Action action) => new Handler(Looper.MainLooper).Post(action);

        public static Task InvokeOnMainThreadAsync(Action action) => InvokeOnMainThreadAsync(() =>
        {
            action();
            return true;
        });

        public static Task<T> InvokeOnMainThreadAsync<T>(Func<T> func)
        {
            if (Looper.MyLooper() == Looper.MainLooper)
                return Task.FromResult(func());

            var promise = new TaskCompletionSource<T>();
            BeginInvokeOnMainThread(() =>
            {
                try
                {
                    promise.SetResult(func());
                }
                catch (Exception e)
                {
                    promise.SetException(e);
                }
            });
            return promise.Task;
        }
    }

    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
    public sealed class DependencyAttribute : Attribute
    {
        public DependencyAttribute(Type implementorType)
        {
            Implementor = implementorType;
        }

        internal Type Implementor { get; }
    }

    public static class DependencyService
    {
        private static readonly Dictionary<Type, object> Instances = new Dictionary<Type, object>();
        private static List<Type> _implementors;

        /// <summary>
        /// This stub's Get takes no DependencyFetchTarget and caches one instance per requested
        /// type, made from the first assembly-registered implementor that fits; Xamarin.Forms' Get
        /// also accepts DependencyFetchTarget.NewInstance for a fresh object per call.
        /// </summary>
        public static T Get<T>()
            where T : class
        {
            lock (Instances)
            {
                if (Instances.TryGetValue(typeof(T), out var instance))
                    return (T)instance;

                _implementors ??= AppDomain.CurrentDomain.GetAssemblies()
                    .SelectMany(a => a.GetCustomAttributes<DependencyAttribute>())
                    .Select(a => a.Implementor)
                    .ToList();
                var implementor = _implementors.FirstOrDefault(typeof(T).IsAssignableFrom);
                if (implementor == null)
                    return null;

                instance = Activator.CreateInstance(implementor, true);
                Instances[typeof(T)] = instance;
                return (T)instance;
            }
        }

        public static void RegisterSingleton<T>(T instance)
            where T : class
        {
            lock (Instances)
                Instances[typeof(T)] = instance;
        }
    }
}

namespace Xamarin.Forms.Internals
{
    public static class EnumerableExtensions
    {
        public static void ForEach<T>(this IEnumerable<T> enumeration, Action<T> action)
        {
            foreach (var item in enumeration)
                action(item);
        }
    }
}
