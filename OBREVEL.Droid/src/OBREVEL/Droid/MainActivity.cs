/*
 * Starts the app as its landscape launcher activity. It sets the layout resource ids, initialises
 * Xamarin.Essentials, Xamarin.Forms and the popup plugin, then loads the shared App. Screen-size
 * and orientation changes are declared as handled, so they do not recreate the activity.
 * Permission results are logged and passed to Xamarin.Essentials before the base handling.
 */
using Android;
using Android.App;
using Android.Content.PM;
using Android.OS;
using Android.Util;
using Android.Runtime;
using Rg.Plugins.Popup;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;
using static Android.Content.PM.Permission;

namespace OBREVEL.Droid
{
    [Activity(
        Label = "AT-66BL"
        , Icon = "@mipmap/ic_launcher"
        , Theme = "@style/MyTheme"
        , MainLauncher = true
        , ConfigurationChanges = ConfigChanges.ScreenSize | ConfigChanges.Orientation
        , ScreenOrientation = ScreenOrientation.Landscape
    )]
    public class MainActivity : FormsAppCompatActivity
    {
        protected override void OnCreate(Bundle bundle) {
            TabLayoutResource = 2131427494;
            ToolbarResource = 2131427494;

            base.OnCreate(bundle);

            // These Init calls run after base.OnCreate and before LoadApplication, so the
            // libraries are ready before the App is built.
            Xamarin.Essentials.Platform.Init(this, bundle);
            Forms.Init(this, bundle);
            Popup.Init(this);
            
            LoadApplication(new App());
        }

        public override void OnRequestPermissionsResult(
            // ReSharper disable once InconsistentNaming
            int requestCode
            , string[] permissions
            , Permission[] grantResults
        ) {
            Log.Error("MainActivity", "===> OnRequestPermissionsResult");
            // Xamarin.Essentials needs the result passed on to finish its own permission requests.
            Xamarin.Essentials.Platform.OnRequestPermissionsResult(requestCode, permissions, grantResults);
            base.OnRequestPermissionsResult(requestCode, permissions, grantResults);
        }
    }
}
