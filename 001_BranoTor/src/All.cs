/*
 * Holds app-wide colour constants, a key/value holder whose text is its key, and an empty
 * ProgressForm class.
 */
using Acr.UserDialogs;
using Microsoft.AppCenter.Analytics;
using Plugin.LocalNotification;
using SkiaSharp;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;


namespace BranoTor
{
	public static class Hue
	{
			/// <summary>
			/// These fields are static but not readonly, so assigning one changes that colour for
			/// every later reader.
			/// </summary>
			public static Color Background = Color.FromHex ("#FFFFFF");
			public static Color FrameBackground = Color.FromHex ("#AABFBFBF");
	        public static Color DarkTan = Color.FromHex("#D6C9A1");
	        public static Color LightTan = Color.FromHex("#F9F1D6");
	        public static Color LightGreen = Color.FromHex("#2d5445");
	        public static Color DarkGreen = Color.FromHex("#0B3525");
	        public static Color ValnebexRed = Color.FromHex("#d21242");
    }

	public class Pair 
	{
		public object Key;
		public object Value;

		public Pair(object key, object value) {
			Key = key;
			Value = value;
		}

		/// <summary>
		/// Only Key supplies the text, so anything showing a Pair through ToString shows the key
		/// and never Value; a null Key throws here.
		/// </summary>
		public override string ToString()
		{
			return Key.ToString();
		}
	}

	class ProgressForm {
	    public ProgressForm ()
		{
            
		}
    }
}
