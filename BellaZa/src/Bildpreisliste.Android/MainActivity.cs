/*
 * Boots the Android app when its launcher activity is created. After the base call, OnCreate
 * initializes Xamarin.Essentials, Xamarin.Forms and the Xwc platform, and registers the platform
 * instance with DependencyService. It then copies the Telmeno client credentials and proxy address
 * from the manifest's application metadata into static settings and maps the platform's parsed
 * environment to a runtime environment. Next it initializes XwcContext with that environment and
 * its settings, and loads App last.
 */
using Android.App;
using Android.Content.PM;
using Android.OS;
using RalvoTo.Xwc.Core;
using RalvoTo.Xwc.Core.Infrastructure.Telmeno;
using RalvoTo.Xwc.Core.Misc;
using RalvoTo.Xwc.Integration;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;
using XwcPlugin;

namespace Bildpreisliste.Droid
{
    [Activity(Label = "Bildpreisliste", MainLauncher = true)]
    public class MainActivity : FormsAppCompatActivity
    {
        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);

            Xamarin.Essentials.Platform.Init(this, savedInstanceState);
            Forms.Init(this, savedInstanceState);
            XwcLoader.Init(typeof(XwcPlatform));
            var platform = XwcPlatform.Init(PackageManager, PackageName);
            DependencyService.RegisterSingleton(platform);

            // These are the application's manifest meta-data entries. The settings callback passed
            // to XwcContext.Initialize below also captures this bundle.
            var metaData = PackageManager.GetApplicationInfo(PackageName, PackageInfoFlags.MetaData).MetaData;
            TelmenoEnvironment.ClientApiKey = metaData.GetString("TELMENO-CLIENT-KEY");
            TelmenoEnvironment.ClientApiSecret = metaData.GetString("TELMENO-CLIENT-SECRET");
            TelmenoProxy.BaseAddress = metaData.GetString("TELMENO-ADDRESS");

            // Any other value falls back to Development. For example, StagingDevelopment maps to
            // StagingInternal, and an unrecognized environment maps to Development.
            var environment = platform.ParsedEnvironment switch
            {
                KnownEnvironment.Production => RuntimeEnvironment.AppStore,
                KnownEnvironment.StagingCustomer => RuntimeEnvironment.StagingCustomer,
                KnownEnvironment.StagingDevelopment => RuntimeEnvironment.StagingInternal,
                _ => RuntimeEnvironment.Development
            };
            XwcContext.Initialize(typeof(App), environment, settings =>
            {
                settings.AppName = "Bildpreisliste";
                settings.CloudConfigUrl = metaData.GetString("XWC-CLOUD-CONFIG-URL");
                settings.WebServerAddTelmenoProxy = true;
                settings.WebServerAddPackSupport = true;
            });

            LoadApplication(new App());
        }
    }
}
