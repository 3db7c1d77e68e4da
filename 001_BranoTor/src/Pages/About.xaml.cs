using System;
using SkiaSharp;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace BranoTor
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class About : ContentPage
	{
		public About()
		{
			InitializeComponent();

			// Shows the build number before the version number.
			lblVersion.Text = string.Format("Version: {0}.{1}", DependencyService.Get<IApp>().GetBuildNumber(), DependencyService.Get<IApp>().GetVersionNumber());

            // The end year follows the device clock.
            lblCopyright.Text = string.Format("Copyright © 2011-{0}", DateTime.Now.Year.ToString());
        }
	}
}
