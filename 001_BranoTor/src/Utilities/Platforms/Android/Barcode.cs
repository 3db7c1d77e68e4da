namespace BranoTor.Utilities.Platforms.Android
{
	// The camera reader that the Android scan page uses (ValnebexHelpers.DefaultScannerPage).
	public static class Barcode
	{
		public static BarcodeCameraReader CameraReader { get; set; }
	}

	public class BarcodeCameraReader
	{
		public string SelectedCamera { get; set; }
	}

	public static class Camera
	{
		public static string DefaultCamera() => "Back";
	}
}
