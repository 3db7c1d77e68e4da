using Android.App;
using Android.Content;
using Android.Gms.Common;
using Android.OS;
using Android.Runtime;
using Android.Support.Design.Widget;
using Android.Views;
using Android.Widget;
using Plugin.CurrentActivity;
using BranoTor.Utilities.EventParameters;
using XF.Material.Droid;

namespace BranoTor.Droid
{
    [Activity(Label = "BranoTor", Icon = "@drawable/icon", Theme = "@style/MainTheme", MainLauncher = true, ConfigurationChanges = ConfigChanges.ScreenSize | ConfigChanges.Orientation | ConfigChanges.UiMode | ConfigChanges.ScreenLayout | ConfigChanges.SmallestScreenSize)]
    public class MainActivity : MaterialSplashActivity
    {
        public override bool OnKeyDown(Keycode keyCode, KeyEvent e)
        {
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
