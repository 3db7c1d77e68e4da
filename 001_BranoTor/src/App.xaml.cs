/*
 * Sets up the Forms app. It starts App Center analytics and crash reporting, applies the shared
 * styles and registers the navigation service, then loads the XAML and shows the loading page
 * inside a navigation stack.
 */
using Microsoft.AppCenter;
using Microsoft.AppCenter.Analytics;
using Microsoft.AppCenter.Crashes;
using BranoTor.Interfaces;
using BranoTor.Utilities;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace BranoTor
{
    public partial class App : Application
    {
        public App()
        {
            // Init AppCenter
            AppCenter.Start("APPCENTER_APP_SECRET_PLACEHOLDER", typeof(Analytics), typeof(Crashes));

            // Apply Styles
            Styles.ApplyStyles();

            DependencyService.Register<INavigationService, NavigationService>();

            InitializeComponent();

            MainPage = new NavigationPage(new LoadingPage());
        }
    }
}
