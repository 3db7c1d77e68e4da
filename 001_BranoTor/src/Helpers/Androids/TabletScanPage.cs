using ZXing.Net.Mobile.Forms;

namespace BranoTor.Helpers.Androids
{
	// The Android camera scanner page.
	public class TabletScanPage : ZXingScannerPage
	{
		/// <summary>
		/// DefaultScannerPage prepares the Android camera reader before creating this page.
		/// </summary>
		public TabletScanPage() : base(default)
		{
			Title = "Scan";
		}
	}
}
