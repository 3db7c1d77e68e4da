// Stand-in for ZXing.Net.Mobile (headless): no camera; the driver hands codes to the scanning page or a pending Scan().
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Headless;
using ZXing.Mobile;

namespace ZXing.Mobile
{
	public class MobileBarcodeScanningOptions
	{
		public List<BarcodeFormat> PossibleFormats { get; set; } = new List<BarcodeFormat>();
		public bool? TryHarder { get; set; }
	}

	public class MobileBarcodeScanner
	{
		public string TopText { get; set; }
		public string BottomText { get; set; }

		public Task<Result> Scan() => Scan(null);

		// Waits as a "scan" dialog: ZXingScannerPage.PresentCode (or Driver.Answer) gives the code, "Cancel" gives null.
		public Task<Result> Scan(MobileBarcodeScanningOptions options)
		{
			var d = new Dialog { Kind = "scan", Title = TopText ?? "Scanner", Message = BottomText, Buttons = { "Cancel" }, Cancel = "Cancel", FreeText = true };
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
		public ZXingScannerPage(MobileBarcodeScanningOptions options = null, View customOverlay = null)
		{
			Options = options ?? new MobileBarcodeScanningOptions();
			Content = customOverlay;
		}

		public MobileBarcodeScanningOptions Options { get; }
		public bool IsScanning { get; set; }
		public bool IsAnalyzing { get; set; } = true;
		public bool IsTorchOn { get; set; }
		public event ScanResultDelegate OnScanResult;

		public void ToggleTorch() => IsTorchOn = !IsTorchOn;

		// The camera sees a code: the scanning page on top gets it, else a pending MobileBarcodeScanner.Scan(). False if nothing scans.
		public static bool PresentCode(string text)
		{
			if (Driver.CurrentPage is ZXingScannerPage page && page.IsScanning && page.IsAnalyzing)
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
