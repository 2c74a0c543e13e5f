/*
 * Page that records its one instance in Singleton for XwcContext and refuses a second
 * construction.
 */
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace RalvoTo.Xwc.Core
{
    public partial class XwcPage : ContentPage
    {
        internal static XwcPage Singleton { get; private set; }

        public XwcPage()
        {
            // The first instance always stays the singleton.
            if (Singleton != null)
                throw new Exception("XwcPage created twice");
            Singleton = this;
            InitializeComponent();
        }
    }
}
