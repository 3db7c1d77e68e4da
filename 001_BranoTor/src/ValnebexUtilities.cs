/*
 * Adds 4 to every side of a view's margin on iOS; other platforms keep the margin unchanged.
 */
using Xamarin.Forms;

namespace BranoTor
{
	public static class ValnebexUtilities
	{
		public static void AdjustMargin(this View control)
		{
			Thickness margin = control.Margin;

			if(Device.RuntimePlatform == Device.iOS)
			{
				margin.Left += 4;
				margin.Right += 4;
				margin.Top += 4;
				margin.Bottom += 4;
			}

			control.Margin = margin;
		}
	}
}
