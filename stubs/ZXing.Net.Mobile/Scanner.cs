// Stand-in for ZXing.Net.Mobile (headless): no camera; the driver hands codes to the scanning page or a pending Scan().
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Headless;
using ZXing.Mobile;

namespace ZXing.Mobile
{
	public class MobileBarcodeScanningOptions { }

	public class MobileBarcodeScanner
	{
		// Waits as a "scan" dialog: ZXingScannerPage.PresentCode (or Driver.Answer) gives the code, "Cancel" gives null.
		public Task<Result> Scan()
		{
			var d = new Dialog { Kind = "scan", Title = "Scanner", Buttons = { "Cancel" }, Cancel = "Cancel", FreeText = true };
			return Driver.Open(d).ContinueWith(t => t.Result == "Cancel" ? null : new Result(t.Result, null, null, BarcodeFormat.QR_CODE),
				TaskContinuationOptions.ExecuteSynchronously);
		}
	}
}

namespace ZXing.Net.Mobile.Forms
{
	public delegate void ScanResultDelegate(Result result);

	public class ZXingScannerPage : ContentPage
	{
		public ZXingScannerPage(MobileBarcodeScanningOptions options = null) { }

		public bool IsScanning { get; set; }
		public bool IsTorchOn { get; set; }
		public event ScanResultDelegate OnScanResult;

		// The camera sees a code: the scanning page on top gets it, else a pending MobileBarcodeScanner.Scan(). False if nothing scans.
		public static bool PresentCode(string text)
		{
			if (Driver.CurrentPage is ZXingScannerPage page && page.IsScanning)
			{
				Driver.Run(() => page.OnScanResult?.Invoke(new Result(text, null, null, BarcodeFormat.QR_CODE)));
				return true;
			}
			var pending = Driver.Dialogs.LastOrDefault(d => d.Kind == "scan");
			if (pending == null) return false;
			Driver.Answer(pending, text);
			return true;
		}
	}
}
