using Xamarin.Forms;

namespace BranoTor
{
    // First page: shows the splash, then puts MainMenu in its place as the navigation root.
    public class LoadingPage : ContentPage
    {
        bool _done;

        public LoadingPage()
        {
            Content = new Image { Source = ImageSource.FromResource("BranoTor.Images.splashscreen.png") };
        }

        protected override async void OnAppearing()
        {
            base.OnAppearing();
            // OnAppearing can fire again, so MainMenu is pushed only once.
            if (_done) { return; }
            _done = true;
            await Navigation.PushAsync(new MainMenu());
            // Removing the page after the push makes MainMenu the root, so Back can't return to
            // the splash.
            Navigation.RemovePage(this);
        }
    }
}
