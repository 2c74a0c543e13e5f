// Stand-in for Mono.Android (Java.*, Xamarin.Android.Net): the Java base objects, the export attribute,
// files, and the HTTP handler, which logs each request it sends.
using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace Java.Lang
{
    public class Object : IDisposable
    {
        public void Dispose() => Dispose(true);

        protected virtual void Dispose(bool disposing)
        {
        }
    }

    public sealed class String : Object
    {
        private readonly string _value;

        public String(string value)
        {
            _value = value;
        }

        public override string ToString() => _value;
    }
}

namespace Java.Interop
{
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class ExportAttribute : Attribute
    {
        public ExportAttribute(string name)
        {
            Name = name;
        }

        public string Name { get; }
    }
}

namespace Java.IO
{
    public class File : Java.Lang.Object
    {
        public File(string path)
        {
            AbsolutePath = System.IO.Path.GetFullPath(path);
        }

        public string AbsolutePath { get; }
    }
}

namespace Xamarin.Android.Net
{
    public class AndroidMessageHandler : HttpClientHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            global::Android.Util.Log.Info(nameof(AndroidMessageHandler), $"{request.Method} {request.RequestUri}");
            // The request goes through .NET's managed HttpClientHandler, while
            // AndroidMessageHandler sends it through Android's native Java HTTP stack.
            return base.SendAsync(request, cancellationToken);
        }
    }
}
