/*
 * Starts the Xamarin.Forms app with a new XwcPage as its main page.
 */
using RalvoTo.Xwc.Core;

namespace Bildpreisliste.Droid
{
    public class App : XwcApplication
    {
        public App()
        {
            MainPage = new XwcPage();
        }
    }
}
