// Stand-in for XF.Material (Android): the splash activity that BranoTor's MainActivity derives from.
namespace XF.Material.Droid
{
	public class MaterialSplashActivity : global::Xamarin.Forms.Platform.Android.FormsAppCompatActivity
	{
	}
}
