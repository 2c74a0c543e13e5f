// Stand-in for Xamarin.Forms: bindable objects, the pages and views the app shows, image sources and the
// attribute XamlG puts on a XAML page's class.
using System;
using System.Collections.Generic;
using System.IO;

namespace Xamarin.Forms
{
    public enum BindingMode
    {
        TwoWay
    }

    public sealed class BindableProperty
    {
        private BindableProperty(object defaultValue)
        {
            DefaultValue = defaultValue;
        }

        internal object DefaultValue { get; }

        /// <summary>
        /// Only the default value is kept; the name, types and binding mode, which real
        /// Xamarin.Forms stores and checks, are ignored, and SetValue raises no property-change
        /// events.
        /// </summary>
        public static BindableProperty Create(string propertyName, Type returnType, Type declaringType,
            object defaultValue = null, BindingMode defaultBindingMode = BindingMode.TwoWay) => new BindableProperty(defaultValue);
    }

    public class BindableObject
    {
        private readonly Dictionary<BindableProperty, object> _values = new Dictionary<BindableProperty, object>();

        public object GetValue(BindableProperty property) =>
            _values.TryGetValue(property, out var value) ? value : property.DefaultValue;

        public void SetValue(BindableProperty property, object value) => _values[property] = value;
    }

    public class View : BindableObject
    {
    }

    public class WebView : View
    {
    }

    public class Page : BindableObject
    {
    }

    public class ContentPage : Page
    {
        public View Content { get; set; }
    }

    public abstract class ImageSource
    {
        public static ImageSource FromStream(Func<Stream> stream) => new StreamImageSource { Stream = stream };
    }

    public sealed class StreamImageSource : ImageSource
    {
        internal Func<Stream> Stream { get; set; }
    }
}

namespace Xamarin.Forms.Xaml
{
    // XwcPage.xaml.cs uses this namespace; XamlG's attribute is what it holds
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class XamlFilePathAttribute : Attribute
    {
        public XamlFilePathAttribute(string filePath)
        {
        }
    }
}
