/*
 * Hosts the Forms app as the Android launcher activity. It also turns Enter key presses into
 * application-wide barcode scan events, which reach the same handlers as other scans through
 * Globals.
 */
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using Android.Runtime;
using Android.Views;
using BranoTor.Utilities.EventParameters;
using XF.Material.Droid;

namespace BranoTor.Droid
{
    /// <summary>
    /// Because these configuration changes are declared, Android hands rotation, resize and UI mode
    /// changes to the running activity instead of recreating it, so the loaded Forms app and its
    /// page stack survive them.
    /// </summary>
    [Activity(Label = "BranoTor", Icon = "@drawable/icon", Theme = "@style/MainTheme", MainLauncher = true, ConfigurationChanges = ConfigChanges.ScreenSize | ConfigChanges.Orientation | ConfigChanges.UiMode | ConfigChanges.ScreenLayout | ConfigChanges.SmallestScreenSize)]
    public class MainActivity : MaterialSplashActivity
    {
        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
            // Forms must be initialised before App is constructed, because the App constructor
            // builds Forms pages and registers services.
            Xamarin.Forms.Forms.Init(this, savedInstanceState);
            LoadApplication(new App());
        }

        public override bool OnKeyDown(Keycode keyCode, KeyEvent e)
        {
            // Other keys, and Enter while Globals says reader events are being ignored, fall
            // through to normal Android key handling.
            if (Globals.ignoringReaderEvents || keyCode != Keycode.Enter)
            {
                return base.OnKeyDown(keyCode, e);
            }

            // Raise a barcode scan event with Enter Key
            Globals.RaiseBarcodeScanEvent(this, new ScannedItemEventParameters("KeyEvent", null));

            return true; // This was our event so we don't want other handlers to take it
        }
    }
}
