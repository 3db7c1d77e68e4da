/*
 * Stateless helpers that pages use for visual-tree lookup, inclusive date checks, turning byte
 * arrays into images and creating a barcode scanner page. Only the scanner factory touches shared
 * state: on Android it lazily fills in the shared camera reader and its selected camera before
 * building the tablet scan page.
 */
using BranoTor.Utilities.ExportImport;
using Xamarin.Forms;

namespace BranoTor.Helpers
{
    public class ValnebexHelpers
    {
        /// <summary>
        /// Recurses through Parent links until it meets a ContentPage, so a control nested at any
        /// depth finds its page. It returns null when the element is null or when the chain of
        /// parents ends without a ContentPage.
        /// </summary>
        public static ContentPage GetParentContentPage(Element current)
        {
            ContentPage result = null;
            if (current == null)
            {
                return result;
            }

            if (current is ContentPage currentPage)
            {
                result = currentPage;
            }
            else
            {
                result = GetParentContentPage(current.Parent);
            }

            return result;
        }

        public static bool DateIsInRange(System.DateTime checkDate, System.DateTime rangeStart, System.DateTime rangeEnd)
        {
            // Both ends are inclusive, so a check date exactly equal to rangeStart or rangeEnd
            // returns true.
            return checkDate >= rangeStart && checkDate <= rangeEnd;
        }

        public static ImageSource DecodeBitmap(byte[] data)
        {
            if (data == null || data.Length == 0)
            {
                return null;
            }

            // The stream factory can run later and more than once. Cloning means later writes to
            // the caller's array don't change the image, and each call gets a fresh MemoryStream
            // positioned at zero.
            byte[] copy = (byte[])data.Clone();
            return ImageSource.FromStream(() => new System.IO.MemoryStream(copy));
        }

        public static ZXing.Net.Mobile.Forms.ZXingScannerPage DefaultScannerPage()
        {
            // The shared camera reader and its camera are created only when missing, so a camera
            // chosen earlier is kept for later scans.
            if (Device.RuntimePlatform == Device.Android)
            {
                if (Utilities.Platforms.Android.Barcode.CameraReader == null)
                {
                    Utilities.Platforms.Android.Barcode.CameraReader = new Utilities.Platforms.Android.BarcodeCameraReader();
                }

                if (Utilities.Platforms.Android.Barcode.CameraReader.SelectedCamera == null)
                {
                    Utilities.Platforms.Android.Barcode.CameraReader.SelectedCamera = Utilities.Platforms.Android.Camera.DefaultCamera();
                }

                return new Androids.TabletScanPage();
            }
            else
            {
                return new ZXing.Net.Mobile.Forms.ZXingScannerPage(default);
            }
        }
    }
}
